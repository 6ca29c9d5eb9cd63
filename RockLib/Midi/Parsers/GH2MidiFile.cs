using System;

namespace RockLib.Midi.Parsers
{
	/// <summary>
	/// A GH2 chart made from a GH1 chart: "T1 GEMS" becomes "PART GUITAR" (expert star power
	/// moves from 103 to 116, the other star power and face-off notes go), followed by copies
	/// of it as "PART GUITAR COOP" and "PART BASS"; every other track stays as it is.
	/// </summary>
	public class GH2MidiFile
	{
		private static readonly int[] DroppedNotes = { 67, 69, 70, 79, 81, 82, 91, 93, 94 };

		private readonly MidiFile _midi;

		public GH2MidiFile(GH1MidiFile gh1)
		{
			int ticks = gh1.Midi.TicksPerQuarterNote;
			_midi = new MidiFile(ticks);
			foreach (MidiTrack track in gh1.Midi.Tracks)
			{
				if (track != gh1.Guitar)
				{
					_midi.Tracks.Add(track);
					continue;
				}
				MidiTrack guitar = new MidiTrack("PART GUITAR", ticks);
				foreach (AbstractMidiEvent e in track.MidiEvents)
				{
					NoteEvent note = e as NoteEvent;
					if (note != null && Array.IndexOf(DroppedNotes, note.Note) >= 0) continue;
					guitar.MidiEvents.Add(note != null && note.Note == 103 ? new NoteEvent(note.Start, note.Channel, 116, note.Velocity, note.Length) : e);
				}
				_midi.Tracks.Add(guitar);
				foreach (string name in new[] { "PART GUITAR COOP", "PART BASS" })
				{
					MidiTrack copy = new MidiTrack(name, ticks);
					copy.MidiEvents.AddRange(guitar.MidiEvents);
					_midi.Tracks.Add(copy);
				}
			}
		}

		public MidiFile ToMidiFile()
		{
			return _midi;
		}
	}
}
