/*
 * Reads and writes standard MIDI files. The stream constructor loads everything into memory and
 * reads the division from the header chunk. It then walks as many track chunks as the header
 * declares, checking each MTrk tag and length before MidiTrack parses the body. WriteToStream
 * emits a format 1 header, then each track's serialized body behind its own MTrk tag and
 * big-endian length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RockLib.Midi
{
	public enum ParserVersion
	{
		GH1,
		GH2
	}

	public enum Difficulty
	{
		Easy,
		Medium,
		Hard,
		Expert
	}

	/// <summary>
	/// A standard MIDI file: its ticks per quarter note and its tracks.
	/// </summary>
	public class MidiFile
	{
		public int TicksPerQuarterNote;
		public List<MidiTrack> Tracks = new List<MidiTrack>();

		public MidiFile(int ticksPerQuarterNote)
		{
			TicksPerQuarterNote = ticksPerQuarterNote;
		}

		public MidiFile(Stream stream)
		{
			MemoryStream ms = new MemoryStream();
			stream.CopyTo(ms);
			byte[] data = ms.ToArray();
			if (data.Length < 14 || Encoding.ASCII.GetString(data, 0, 4) != "MThd")
				throw new InvalidDataException("Not a MIDI file");
			TicksPerQuarterNote = data[12] << 8 | data[13];
			// Tracks begin after the header chunk as its own length field gives it, so a header
			// longer than 6 bytes is skipped over.
			int position = 8 + ReadInt32(data, 4);
			for (int i = data[10] << 8 | data[11]; i > 0; i--)
			{
				// A chunk with no room for its 8-byte tag and length gets length -1 so the check
				// below rejects it; a length with the top bit set reads as negative and is
				// rejected too, as is one running past the data.
				int length = position + 8 <= data.Length ? ReadInt32(data, position + 4) : -1;
				if (length < 0 || Encoding.ASCII.GetString(data, position, 4) != "MTrk" || position + 8 + length > data.Length)
					throw new InvalidDataException($"Bad track chunk at offset {position}");
				Tracks.Add(new MidiTrack(data, position + 8, position + 8 + length, TicksPerQuarterNote));
				position += 8 + length;
			}
		}

		public static MidiFile ReadFromFile(string path)
		{
			using (FileStream stream = File.OpenRead(path))
			{
				return new MidiFile(stream);
			}
		}

		public MidiTrack GetTrackByName(string name)
		{
			return Tracks.Find(track => string.Equals(track.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public ParserVersion GetParserVersion()
		{
			// The version is chosen only by whether a PART GUITAR track exists, matched in any
			// case.
			return GetTrackByName("PART GUITAR") != null ? ParserVersion.GH2 : ParserVersion.GH1;
		}

		/// <summary>
		/// Writes a format 1 file.
		/// </summary>
		public void WriteToStream(Stream stream)
		{
			stream.Write(Encoding.ASCII.GetBytes("MThd"));
			stream.Write(new byte[] { 0, 0, 0, 6, 0, 1, (byte)(Tracks.Count >> 8), (byte)Tracks.Count, (byte)(TicksPerQuarterNote >> 8), (byte)TicksPerQuarterNote });
			foreach (MidiTrack track in Tracks)
			{
				byte[] body = track.ToBytes();
				stream.Write(Encoding.ASCII.GetBytes("MTrk"));
				stream.Write(new byte[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length });
				stream.Write(body);
			}
		}

		private static int ReadInt32(byte[] data, int position)
		{
			return data[position] << 24 | data[position + 1] << 16 | data[position + 2] << 8 | data[position + 3];
		}
	}
}
