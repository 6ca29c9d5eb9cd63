using System;
using System.IO;
using System.Text;

namespace RockLib.Audio.ImplNative
{
	/// <summary>
	/// Decodes a whole VGS stream: "VgS!", the version, 15 slots of (sample rate, block count)
	/// and, from 0x80 on, PS-ADPCM blocks, each routed to the channel its second byte names.
	/// </summary>
	public class VgsReader : IDisposable
	{
		private readonly Stream _stream;

		public AudioChannel[] Channels;

		public VgsReader(Stream stream)
		{
			_stream = stream;
			MemoryStream ms = new MemoryStream();
			stream.CopyTo(ms);
			byte[] data = ms.ToArray();
			if (data.Length < 0x80 || Encoding.ASCII.GetString(data, 0, 4) != "VgS!") throw new InvalidDataException("Not a VGS file");
			int count = 0;
			while (count < 15 && BitConverter.ToInt32(data, 8 + 8 * count) != 0) count++;
			Channels = new AudioChannel[count];
			int[][] states = new int[count][];
			int[] lengths = new int[count];
			for (int i = 0; i < count; i++)
			{
				Channels[i] = new AudioChannel { SampleRate = BitConverter.ToInt32(data, 8 + 8 * i), Samples = new short[28 * BitConverter.ToInt32(data, 12 + 8 * i)] };
				states[i] = new int[2];
			}
			for (int offset = 0x80; offset + 16 <= data.Length; offset += 16)
			{
				int channel = data[offset + 1];
				if (channel >= count || lengths[channel] >= Channels[channel].Samples.Length)
					throw new InvalidDataException($"The VGS block at offset {offset} does not fit channel {channel}");
				PsAdpcm.DecodeBlock(data, offset, states[channel], Channels[channel].Samples, lengths[channel]);
				lengths[channel] += 28;
			}
		}

		public void Dispose()
		{
			_stream.Dispose();
		}
	}
}
