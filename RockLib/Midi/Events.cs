using System;
using System.Collections.Generic;
using System.Text;

namespace RockLib.Midi
{
	public abstract class AbstractMidiEvent
	{
		public long Start;
	}

	public class NoteEvent : AbstractMidiEvent
	{
		public int Channel, Note, Velocity;
		public long Length;

		public NoteEvent(long start, int channel, int note, int velocity, long length)
		{
			Start = start;
			Channel = channel;
			Note = note;
			Velocity = velocity;
			Length = length;
		}

		public override string ToString()
		{
			return $"{Start}: Note {Note}, channel {Channel}, velocity {Velocity}, length {Length}";
		}
	}

	/// <summary>
	/// Any event other than a note: a meta event (Status 0xFF and its MetaType), a system
	/// exclusive event or a channel event, with its data bytes.
	/// </summary>
	public class MidiEvent : AbstractMidiEvent
	{
		public int Status, MetaType;
		public byte[] Data;

		public MidiEvent(long start, int status, int metaType, byte[] data)
		{
			Start = start;
			Status = status;
			MetaType = metaType;
			Data = data;
		}

		public override string ToString()
		{
			if (Status == 0xFF)
				return $"{Start}: Meta {MetaType:X2} " + (MetaType < 0x10 ? $"\"{Encoding.Latin1.GetString(Data)}\"" : BitConverter.ToString(Data));
			return $"{Start}: Event {Status:X2} {BitConverter.ToString(Data)}";
		}

		internal byte[] ToBytes()
		{
			List<byte> bytes = new List<byte> { (byte)Status };
			if (Status == 0xFF) bytes.Add((byte)MetaType);
			if (Status >= 0xF0) bytes.AddRange(MidiTrack.WriteVariableLength(Data.Length));
			bytes.AddRange(Data);
			return bytes.ToArray();
		}
	}

	/// <summary>
	/// The notes of one difficulty that start on one tick: Frets holds a bit per fret, green
	/// first; Length is the longest note's.
	/// </summary>
	public class GemEvent : AbstractMidiEvent
	{
		public int Frets;
		public long Length;

		public int FretCount
		{
			get { return System.Numerics.BitOperations.PopCount((uint)Frets); }
		}

		public override string ToString()
		{
			char[] frets = "-----".ToCharArray();
			for (int i = 0; i < 5; i++)
				if ((Frets >> i & 1) != 0) frets[i] = "GRYBO"[i];
			return $"{Start}: Gem {new string(frets)}, length {Length}";
		}
	}
}
