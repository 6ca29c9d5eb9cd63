using System;
using System.IO;

namespace RockLib.Pss
{
	/// <summary>
	/// Walks the packets of a PSS file (a PS2 MPEG-2 program stream); the audio is in the
	/// payloads of its private stream 1 packets.
	/// </summary>
	public class PssReader
	{
		public enum PacketType
		{
			Pack,
			SystemHeader,
			Padding,
			Video,
			Audio,
			End,
			Other
		}

		private readonly string _path;
		private readonly byte[] _data;
		private int _position;

		public string Name
		{
			get { return Path.GetFileName(_path); }
		}

		public PssReader(string path)
		{
			_path = path;
			_data = File.ReadAllBytes(path);
		}

		/// <summary>
		/// Reads the next packet; false at the end of the file.
		/// </summary>
		public bool Read(out PacketType type, out int physPacketSize)
		{
			type = PacketType.Other;
			physPacketSize = 0;
			if (_position >= _data.Length) return false;
			int payloadStart;
			physPacketSize = GetPacket(_position, out type, out payloadStart);
			_position += physPacketSize;
			return true;
		}

		public long GetAudioLength()
		{
			long length = 0;
			ForEachAudioPayload((start, end) => length += end - start);
			return length;
		}

		/// <summary>
		/// Writes the input into the audio payloads in file order, zeroing what is left of them.
		/// </summary>
		public void InjectAudioFromStream(Stream input)
		{
			using (FileStream file = new FileStream(_path, FileMode.Open, FileAccess.Write))
			{
				ForEachAudioPayload((start, end) =>
				{
					int read = 0, count;
					while (read < end - start && (count = input.Read(_data, start + read, end - start - read)) > 0) read += count;
					Array.Clear(_data, start + read, end - start - read);
					file.Seek(start, SeekOrigin.Begin);
					file.Write(_data, start, end - start);
				});
			}
		}

		private void ForEachAudioPayload(Action<int, int> action)
		{
			PacketType type;
			int payloadStart, size;
			for (int position = 0; position < _data.Length; position += size)
			{
				size = GetPacket(position, out type, out payloadStart);
				if (type == PacketType.Audio) action(payloadStart, position + size);
			}
		}

		private int GetPacket(int position, out PacketType type, out int payloadStart)
		{
			if (position + 4 > _data.Length || _data[position] != 0 || _data[position + 1] != 0 || _data[position + 2] != 1)
				throw new InvalidDataException($"No packet start code at offset {position} of {Name}");
			byte id = _data[position + 3];
			payloadStart = position + 6;
			switch (id)
			{
				case 0xBA:
					type = PacketType.Pack;
					return 14 + (_data[position + 13] & 7);
				case 0xB9:
					type = PacketType.End;
					return 4;
				case 0xBB:
					type = PacketType.SystemHeader;
					break;
				case 0xBE:
					type = PacketType.Padding;
					break;
				case 0xBD:
					type = PacketType.Audio;
					payloadStart = position + 9 + _data[position + 8] + 1;
					break;
				default:
					type = id >= 0xE0 && id <= 0xEF ? PacketType.Video : PacketType.Other;
					break;
			}
			return 6 + (_data[position + 4] << 8 | _data[position + 5]);
		}
	}
}
