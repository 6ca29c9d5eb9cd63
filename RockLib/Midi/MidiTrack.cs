/*
 * Converts a track chunk body to events and back. Parsing sums delta times into absolute ticks
 * with running status, takes the first track name as Name, and joins each note on with the next
 * matching note off into one NoteEvent. It stops at end of track. ToBytes splits notes again,
 * sorts by tick and rewrites the deltas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RockLib.Midi
{
	/// <summary>
	/// A track: its name (from its track name event) and its other events by start tick. A note
	/// on and its note off are one NoteEvent.
	/// </summary>
	public class MidiTrack
	{
		public string Name = "";
		public int TicksPerQuarterNote;
		public List<AbstractMidiEvent> MidiEvents = new List<AbstractMidiEvent>();

		public MidiTrack(string name, int ticksPerQuarterNote)
		{
			Name = name;
			TicksPerQuarterNote = ticksPerQuarterNote;
		}

		internal MidiTrack(byte[] data, int position, int end, int ticksPerQuarterNote)
		{
			TicksPerQuarterNote = ticksPerQuarterNote;
			Dictionary<int, NoteEvent> openNotes = new Dictionary<int, NoteEvent>();
			long tick = 0;
			int status = 0;
			while (position < end)
			{
				tick += ReadVariableLength(data, ref position);
				// A byte below 0x80 is data, so the previous status byte is reused (running
				// status).
				if (data[position] >= 0x80) status = data[position++];
				int metaType = status == 0xFF ? data[position++] : 0;
				// Meta and system exclusive events carry a variable-length count; program change
				// and channel pressure (0xC0-0xDF) take one data byte, and other channel events
				// take two.
				int length = status >= 0xF0 ? (int)ReadVariableLength(data, ref position) : (status & 0xE0) == 0xC0 ? 1 : 2;
				byte[] bytes = new byte[length];
				Array.Copy(data, position, bytes, 0, length);
				position += length;
				if (status == 0xFF && metaType == 0x2F) break;
				if (status == 0xFF && metaType == 3 && Name == "")
				{
					Name = Encoding.Latin1.GetString(bytes);
					continue;
				}
				// Open notes are keyed by channel and note number, so channel 2 note 60 gives
				// 0x23C. A second note on for the same key replaces the open one, which leaves the
				// first with length 0.
				int key = status < 0xF0 ? (status & 0x0F) << 8 | bytes[0] : -1;
				NoteEvent note;
				if ((status & 0xF0) == 0x90 && bytes[1] > 0)
				{
					openNotes[key] = note = new NoteEvent(tick, status & 0x0F, bytes[0], bytes[1], 0);
					MidiEvents.Add(note);
				}
				else if ((status & 0xE0) == 0x80 && openNotes.TryGetValue(key, out note))
				{
					note.Length = tick - note.Start;
					openNotes.Remove(key);
				}
				else
				{
					MidiEvents.Add(new MidiEvent(tick, status, metaType, bytes));
				}
			}
		}

		public bool IsNoteTrack()
		{
			return Name == "T1 GEMS" || Name.StartsWith("PART ");
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// The track chunk's body: the name, the events (notes split into on and off) by tick,
		/// note offs first on a tick, then the end of track.
		/// </summary>
		internal byte[] ToBytes()
		{
			List<Tuple<long, int, byte[]>> raw = new List<Tuple<long, int, byte[]>>();
			if (Name != "") raw.Add(Tuple.Create(0L, -1, new MidiEvent(0, 0xFF, 3, Encoding.Latin1.GetBytes(Name)).ToBytes()));
			foreach (AbstractMidiEvent e in MidiEvents)
			{
				NoteEvent note = e as NoteEvent;
				if (note == null)
				{
					raw.Add(Tuple.Create(e.Start, 1, ((MidiEvent)e).ToBytes()));
					continue;
				}
				raw.Add(Tuple.Create(note.Start, 1, new byte[] { (byte)(0x90 | note.Channel), (byte)note.Note, (byte)note.Velocity }));
				// Sort ranks: offs (0) come before ons and other events (1) on the same tick, so a
				// note ending where the next one starts is closed first. A zero-length note's off
				// gets 2 so that it follows its own on.
				raw.Add(Tuple.Create(note.Start + note.Length, note.Length == 0 ? 2 : 0, new byte[] { (byte)(0x80 | note.Channel), (byte)note.Note, 0 }));
			}
			List<byte> bytes = new List<byte>();
			long tick = 0;
			foreach (Tuple<long, int, byte[]> e in raw.OrderBy(e => e.Item1).ThenBy(e => e.Item2))
			{
				bytes.AddRange(WriteVariableLength(e.Item1 - tick));
				bytes.AddRange(e.Item3);
				tick = e.Item1;
			}
			bytes.AddRange(new byte[] { 0, 0xFF, 0x2F, 0 });
			return bytes.ToArray();
		}

		private static long ReadVariableLength(byte[] data, ref int position)
		{
			long value = 0;
			byte b;
			do
			{
				b = data[position++];
				value = value << 7 | (b & 0x7FL);
			} while (b >= 0x80);
			return value;
		}

		internal static List<byte> WriteVariableLength(long value)
		{
			// Big-endian groups of 7 bits, with the continuation bit set on all but the last: 200
			// gives 0x81 0x48.
			List<byte> bytes = new List<byte> { (byte)(value & 0x7F) };
			while ((value >>= 7) > 0) bytes.Insert(0, (byte)(value & 0x7F | 0x80));
			return bytes;
		}
	}
}
