using System;
using System.Collections.Generic;
using System.Linq;

namespace RockLib.Midi
{
	/// <summary>
	/// A note track's gems per difficulty and the counts and score made of them.
	/// </summary>
	public class RockNoteTrack
	{
		private readonly MidiTrack _track;

		public RockNoteTrack(MidiTrack track)
		{
			_track = track;
		}

		/// <summary>
		/// The difficulty's gems, by start: the notes of its five frets that start on one tick.
		/// </summary>
		public List<AbstractMidiEvent> MergeEvents(Difficulty difficulty)
		{
			return new List<AbstractMidiEvent>(GetGems(difficulty));
		}

		public int GetNoteCount(Difficulty difficulty)
		{
			return GetGems(difficulty).Count();
		}

		public int GetChordCount(Difficulty difficulty)
		{
			return GetGems(difficulty).Count(gem => gem.FretCount > 1);
		}

		public int GetSustainCount(Difficulty difficulty)
		{
			return GetGems(difficulty).Count(IsSustain);
		}

		public long GetBaseScore(Difficulty difficulty)
		{
			return GetGems(difficulty).Sum(gem => 50 * gem.FretCount + (IsSustain(gem) ? 25 * gem.FretCount * gem.Length / _track.TicksPerQuarterNote : 0));
		}

		private bool IsSustain(GemEvent gem)
		{
			return gem.Length > _track.TicksPerQuarterNote / 2;
		}

		private IEnumerable<GemEvent> GetGems(Difficulty difficulty)
		{
			int lowest = 60 + 12 * (int)difficulty;
			SortedDictionary<long, GemEvent> gems = new SortedDictionary<long, GemEvent>();
			foreach (NoteEvent note in _track.MidiEvents.OfType<NoteEvent>())
			{
				if (note.Note < lowest || note.Note > lowest + 4) continue;
				GemEvent gem;
				if (!gems.TryGetValue(note.Start, out gem)) gems[note.Start] = gem = new GemEvent { Start = note.Start };
				gem.Frets |= 1 << (note.Note - lowest);
				gem.Length = Math.Max(gem.Length, note.Length);
			}
			return gems.Values;
		}
	}
}
