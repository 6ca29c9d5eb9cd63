/*
 * Runs the RockMidi tool's list, convert, compare, stats and translatedebug commands against one
 * small GH1 chart built from hex. It checks their text output and the GH2 file that convert
 * writes. ArkTests also uses Gh1Chart, packing it into an archive as a GH1 song.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RockLib.Midi;
using Xunit;

namespace Tests
{
	public class MidiTests
	{
		/// <summary>
		/// Wraps a hex body in an MTrk chunk: spaces are stripped, and the length goes big-endian
		/// into the last two of four length bytes, whose first two are zero.
		/// </summary>
		static byte[] Track(string hex)
		{
			byte[] body = Convert.FromHexString(hex.Replace(" ", ""));
			return Encoding.ASCII.GetBytes("MTrk").Concat(new byte[] { 0, 0, (byte)(body.Length >> 8), (byte)body.Length }).Concat(body).ToArray();
		}

		// 480 ticks a beat. T1 GEMS: expert green and yellow chord at 0 (240 long), with easy
		// green, easy star power (67), face-off 105 and expert star power (103, 960 long); expert
		// red at 480, 480 long, ended by a note on with velocity 0. Running status throughout.
		public static byte[] Gh1Chart()
		{
			return Convert.FromHexString("4D546864000000060001000301E0")
				.Concat(Track("00 FF51 03 07A120 00 FF2F00"))
				.Concat(Track("00 FF03 07 5431204745 4D53 00 906064 006264 006764 004364 006964 003C64 8170 806000 006200 004300 006900 003C00 8170 906164 8360 6100 006700 00FF2F00"))
				.Concat(Track("00 FF03 06 4556454E5453 00 FF01 0F 5B73656374696F6E20696E74726F5D 00FF2F00"))
				.ToArray();
		}

		public static string WriteChart(string name)
		{
			string path = Path.Combine(Runner.TempDirectory(), name);
			File.WriteAllBytes(path, Gh1Chart());
			return path;
		}

		[Fact]
		public void ListPairsNotesThroughRunningStatus()
		{
			string chart = WriteChart("song.mid"), output;
			Assert.Equal(0, Runner.Run("RockMidi", out output, "list", chart));
			Assert.Contains("\tT1 GEMS: 480: Note 97, channel 0, velocity 100, length 480\n", output);
			Assert.Contains("\tT1 GEMS: 0: Note 103, channel 0, velocity 100, length 960\n", output);
			Assert.Contains("\tEVENTS: 0: Meta 01 \"[section intro]\"", output);
			// Nine is the seven notes of T1 GEMS plus one event in each of the other two tracks.
			Assert.Contains("9 events in 3 tracks total.", output);
			// Track numbers count from 1, so track 2 is T1 GEMS.
			Runner.Run("RockMidi", out output, "list", "-track=2", chart);
			Assert.Contains("7 events in 1 tracks total.", output);
			// A name also selects a track, and t1_gems matches T1 GEMS despite the case and the
			// underscore.
			Runner.Run("RockMidi", out output, "list", "-track=t1_gems", chart);
			Assert.Contains("START:T1 GEMS\n", output);
			Assert.Contains("7 events in 1 tracks total.", output);
			Runner.Run("RockMidi", out output, "list", "-track=4", chart);
			Assert.Contains("file only contains 3 tracks", output);
		}

		[Fact]
		public void ConvertWritesGh2ChartOnce()
		{
			string chart = WriteChart("song.mid"), converted = chart + ".gh2.mid", output;
			Assert.Equal(0, Runner.Run("RockMidi", out output, "convert", chart, converted));
			MidiFile midi = MidiFile.ReadFromFile(converted);
			Assert.Equal(480, midi.TicksPerQuarterNote);
			Assert.Equal(new[] { "", "PART GUITAR", "PART GUITAR COOP", "PART BASS", "EVENTS" }, midi.Tracks.Select(t => t.Name));
			foreach (MidiTrack track in midi.Tracks.Skip(1).Take(3))
				Assert.Equal(new[] { 96, 98, 116, 105, 60, 97 }, track.MidiEvents.OfType<NoteEvent>().Select(n => n.Note));
			// The renumbered note keeps its 960-tick length.
			Assert.Equal(960, midi.Tracks[1].MidiEvents.OfType<NoteEvent>().Single(n => n.Note == 116).Length);
			Assert.Equal("0: Meta 01 \"[section intro]\"", midi.Tracks[4].MidiEvents.Single().ToString());

			// A file that already parses as GH2 is refused, and no output file is written.
			Runner.Run("RockMidi", out output, "convert", converted, chart + ".again.mid");
			Assert.Contains("is already in GH2 format", output);
			Assert.False(File.Exists(chart + ".again.mid"));

			Runner.Run("RockMidi", out output, "compare", "-track=2", chart, converted);
			Assert.Contains("Comparing T1 GEMS to PART GUITAR\nThe following events exist in MIDI file 1, but not in MIDI file2:\n\t0: Note 103, channel 0, velocity 100, length 960\n\t0: Note 67, channel 0, velocity 100, length 240\nThe following events exist in MIDI file 2, but not in MIDI file1:\n\t0: Note 116, channel 0, velocity 100, length 960\n", output);
			Runner.Run("RockMidi", out output, "compare", chart, chart);
			// Comparing a file with itself reports no differences once per track, so three times.
			Assert.Equal(3, output.Split("\tNo differences.").Length - 1);
		}

		[Fact]
		public void ConvertRefusesChartWithoutGuitarTrack()
		{
			string chart = Path.Combine(Runner.TempDirectory(), "empty.mid"), output;
			// A one-track file with no T1 GEMS makes the GH1MidiFile constructor throw, and its
			// message reaches the output as an unhandled error.
			File.WriteAllBytes(chart, Convert.FromHexString("4D546864000000060001000101E0").Concat(Track("00FF2F00")).ToArray());
			Runner.Run("RockMidi", out output, "convert", chart, chart + ".out");
			Assert.Contains("Unhandled error: The MIDI file has no T1 GEMS track", output);
		}

		[Fact]
		public void StatsCountsGemsChordsSustainsAndScore()
		{
			string output;
			Assert.Equal(0, Runner.Run("RockMidi", out output, "stats", WriteChart("song.mid")));
			Assert.Contains(": Not a note track\n", output);
			Assert.Contains("EVENTS: Not a note track", output);
			// Easy's frets are notes 60 to 64, so only the easy green counts and star power 67
			// falls outside, giving one gem worth 50.
			Assert.Contains("T1 GEMS: Easy\n\tBase score: 50\n\tNotes: 1\n\tChords: 0\n\tSustains: 0\n", output);
			Assert.Contains("T1 GEMS: Medium\n\tBase score: 0\n\tNotes: 0\n", output);
			// Expert's frets are 96 to 100. The 96+98 chord at 0 scores 2 × 50 = 100 with no
			// sustain bonus, because 240 ticks is not more than half of 480. The red at 480 is a
			// sustain worth 50 + 25 × 1 × 480 / 480 = 75, so 175 in all.
			Assert.Contains("T1 GEMS: Expert\n\tBase score: 175\n\tNotes: 2\n\tChords: 1\n\tSustains: 1\n", output);
		}

		[Fact]
		public void TranslateDebugLinesUpGemsWithNotes()
		{
			string output;
			Assert.Equal(0, Runner.Run("RockMidi", out output, "translatedebug", WriteChart("song.mid")));
			// The gem's five fret columns mark green and yellow for notes 96 and 98, and the note
			// text is padded to 30 columns.
			Assert.Contains("\t" + "0: Note 96, channel 0, velocity 100, length 240".PadRight(30) + "\t\t0: Gem G-Y--, length 240\n\t0: Note 98", output);
			Assert.Contains("\t" + "480: Note 97, channel 0, velocity 100, length 480".PadRight(30) + "\t\t480: Gem -R---, length 480\n", output);
			// Seven notes become two expert gems.
			Assert.Contains("7 events, 2 gh events", output);
		}
	}
}
