using System.IO;

namespace RockLib.Midi.Parsers
{
	/// <summary>
	/// A GH1 chart: its guitar track is "T1 GEMS".
	/// </summary>
	public class GH1MidiFile
	{
		public MidiFile Midi;
		public MidiTrack Guitar;

		public GH1MidiFile(MidiFile midi)
		{
			Midi = midi;
			Guitar = midi.GetTrackByName("T1 GEMS");
			if (Guitar == null) throw new InvalidDataException("The MIDI file has no T1 GEMS track, so it is not a GH1 chart");
		}
	}
}
