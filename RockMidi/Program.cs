/*
 * Reads one or two MIDI files and, depending on the first argument, compares their events,
 * converts a file to GH2 form, lists events, prints per-difficulty note statistics, or prints MIDI
 * events beside the merged Guitar Hero events of the second track. Main picks a command by the
 * first argument, parses the remaining arguments through Util.ParseCommandLine, and resolves an
 * optional -track option with GetTracks. All output goes through Global.EventHandler. Bad usage
 * ends the process through PrintUsageAndQuit with exit code 1, and an exception thrown while a
 * command runs is caught in Main, reported, and also gives exit code 1.
 */
using System;
using System.Collections.Generic;
using RockLib;
using RockLib.Midi;
using RockLib.Midi.Parsers;
using System.IO;
using System.Text;

namespace RockMidi
{
    class Program
    {
        /// <summary>
        /// Each command reads its own input files, so the cases share nothing except eventCount; a
        /// case that breaks reaches the final "Done." line, while the default case returns before
        /// it.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Check options
                if (args.Length == 1 && args[0] == "version")
                {
                    Global.EventHandler.Info(Global.VersionText());
                    return;
                }
                // Only an exact single "version" argument is handled above; any other call with
                // fewer than two arguments, including none at all, prints usage and exits, so
                // args[0] is safe to read in the switch below.
                if (args.Length < 2) PrintUsageAndQuit();

                // Only the list command increments this, accumulating across all selected tracks.
                int eventCount = 0;
                
                // Done with options
                switch (args[0])
                {
                    case "compare":
                        {
                            List<string> argsOut = null;
                            Dictionary<string, string> optsOut = null;
                            // PrintUsageAndQuit ends the process through Environment.Exit, so when
                            // parsing fails execution never reaches the argsOut indexing below.
                            if (!Util.ParseCommandLine(args, 1, new[] { "track" }, 2, 2, out argsOut, out optsOut)) PrintUsageAndQuit();

                            MidiFile leftFile = MidiFile.ReadFromFile(argsOut[0]);
                            MidiFile rightFile = MidiFile.ReadFromFile(argsOut[1]);
                            List<MidiTrack> leftTracks, rightTracks;
                            // The same -track value is applied to both files, so a name or number
                            // must resolve in each; if it resolves in neither, both lists are
                            // empty, the counts match at zero, and the loop compares nothing.
                            if (optsOut.ContainsKey("track"))
                            {
                                leftTracks = GetTracks(leftFile, optsOut["track"]);
                                rightTracks = GetTracks(rightFile, optsOut["track"]);
                            }
                            else
                            {
                                leftTracks = leftFile.Tracks;
                                rightTracks = rightFile.Tracks;
                            }
                            // Tracks are paired by position, not by name, so both sides must hold
                            // the same number of tracks.
                            if (leftTracks.Count != rightTracks.Count)
                            {
                                Global.EventHandler.Info(string.Format("Cannot compare; MIDI file 1 has {0} tracks, but MIDI file 2 has {1}", leftTracks.Count, rightTracks.Count));
                                break;
                            }
                            for (int i = 0; i < leftTracks.Count; i++)
                            {
                                Global.EventHandler.Info(string.Format("Comparing {0} to {1}", leftTracks[i].Name, rightTracks[i].Name));
                                // Events are keyed by their ToString text, so two events count as
                                // equal when their text matches, and repeated identical events on
                                // the left collapse into one key.
                                Dictionary<string, AbstractMidiEvent> leftEvents = new Dictionary<string, AbstractMidiEvent>();
                                Dictionary<string, AbstractMidiEvent> rightEvents = new Dictionary<string, AbstractMidiEvent>();
                                foreach (AbstractMidiEvent e in leftTracks[i].MidiEvents)
                                {
                                    leftEvents[e.ToString()] = e;
                                }
                                // Each right event whose text is still in leftEvents cancels that
                                // entry; otherwise it is recorded as right-only. Example: left has
                                // event A twice and right has A twice; the left collapses to one
                                // A, the first right A removes it, and the second right A is no
                                // longer found, so A is reported as existing only in file 2.
                                foreach (AbstractMidiEvent e in rightTracks[i].MidiEvents)
                                {
                                    string key = e.ToString();
                                    if (leftEvents.ContainsKey(key))
                                    {
                                        leftEvents.Remove(key);
                                    }
                                    else
                                    {
                                        rightEvents[e.ToString()] = e;
                                    }
                                }
                                // Identical tracks skip both difference headers and move on to the
                                // next pair.
                                if (leftEvents.Count == 0 && rightEvents.Count == 0)
                                {
                                    Global.EventHandler.Info("\tNo differences.");
                                    continue;
                                }
                                Global.EventHandler.Info("The following events exist in MIDI file 1, but not in MIDI file2:");
                                foreach (AbstractMidiEvent e in leftEvents.Values)
                                {
                                    Global.EventHandler.Info(string.Format("\t{0}", e));
                                }
                                Global.EventHandler.Info("The following events exist in MIDI file 2, but not in MIDI file1:");
                                foreach (AbstractMidiEvent e in rightEvents.Values)
                                {
                                    Global.EventHandler.Info(string.Format("\t{0}", e));
                                }
                            }
                            break;
                        }
                    case ("convert"):
                        {
                            List<string> argsOut = null;
                            Dictionary<string, string> optsOut = null;
                            if (!Util.ParseCommandLine(args, 1, new string[0], 2, 2, out argsOut, out optsOut)) PrintUsageAndQuit();

                            MidiFile midiFile = MidiFile.ReadFromFile(argsOut[0]);
                            // A file already recognized as GH2 is left alone and no output file is
                            // created.
                            if (midiFile.GetParserVersion() == ParserVersion.GH2)
                            {
                                Global.EventHandler.Info(string.Format("File {0} is already in GH2 format.", argsOut[0]));
                                break;
                            }
                            
                            // Conversion passes through two stages: the parsed MIDI is wrapped as
                            // GH1 data, that is turned into GH2 data, and the result is written
                            // back out as MIDI.
                            GH1MidiFile gh1Midi = new GH1MidiFile(midiFile);
                            GH2MidiFile gh2Midi = new GH2MidiFile(gh1Midi);
                            // FileMode.Create creates the output file or overwrites it if it
                            // already exists.
                            using (FileStream fs = new FileStream(argsOut[1], FileMode.Create, FileAccess.Write))
                            {
                                gh2Midi.ToMidiFile().WriteToStream(fs);
                            }

                            break;
                        }
                    case ("list"):
                        {
                            List<string> argsOut = null;
                            Dictionary<string, string> optsOut = null;
                            if (!Util.ParseCommandLine(args, 1, new[] { "track" }, 1, 1, out argsOut, out optsOut)) PrintUsageAndQuit();

                            MidiFile midiFile = MidiFile.ReadFromFile(argsOut[0]);
                            List<MidiTrack> tracks;
                            if (optsOut.ContainsKey("track"))
                            {
                                tracks = GetTracks(midiFile, optsOut["track"]);
                            }
                            else
                            {
                                tracks = midiFile.Tracks;
                            }
                            foreach (MidiTrack track in tracks)
                            {
                                Global.EventHandler.Info("START:" + track);
                                foreach (AbstractMidiEvent e in track.MidiEvents)
                                {
                                    // Each event line is prefixed with its track so output from
                                    // several tracks stays distinguishable.
                                    Global.EventHandler.Info("\t" + track + ": " + e);
                                    eventCount++;
                                }
                            }

                            // The track total counts the selected tracks, which is zero when
                            // -track named a missing track.
                            Global.EventHandler.Info(
                                string.Format("{0} events in {1} tracks total.",
                                eventCount,
                                tracks.Count));
                            break;
                        }
                    case ("stats"):
                        {
                            List<string> argsOut = null;
                            Dictionary<string, string> optsOut = null;
                            if (!Util.ParseCommandLine(args, 1, new[] { "track" }, 1, 1, out argsOut, out optsOut)) PrintUsageAndQuit();

                            MidiFile midiFile = MidiFile.ReadFromFile(argsOut[0]);
                            List<MidiTrack> tracks;
                            if (optsOut.ContainsKey("track"))
                            {
                                tracks = GetTracks(midiFile, optsOut["track"]);
                            }
                            else
                            {
                                tracks = midiFile.Tracks;
                            }
                            foreach (MidiTrack track in tracks)
                            {
                                // Only note tracks are wrapped in RockNoteTrack; any other track
                                // gets a one-line message and is skipped.
                                if (!track.IsNoteTrack())
                                {
                                    Global.EventHandler.Info(string.Format("{0}: Not a note track", track));
                                    continue;
                                }
                                RockNoteTrack noteTrack = new RockNoteTrack(track);
                                // The loop casts 0 through 3 to Difficulty, so it reports the
                                // first four values of that enum for every note track.
                                for (int i = 0; i < 4; i++)
                                {
                                    Difficulty difficulty = (Difficulty)i;
                                    Global.EventHandler.Info(string.Format("{0}: {1}", track, difficulty));
                                    Global.EventHandler.Info(string.Format("\tBase score: {0}", noteTrack.GetBaseScore(difficulty)));
                                    Global.EventHandler.Info(string.Format("\tNotes: {0}", noteTrack.GetNoteCount(difficulty)));
                                    Global.EventHandler.Info(string.Format("\tChords: {0}", noteTrack.GetChordCount(difficulty)));
                                    Global.EventHandler.Info(string.Format("\tSustains: {0}", noteTrack.GetSustainCount(difficulty)));
                                }
                            }
                            break;
                        }
                    case ("translatedebug"):
                        {
                            List<string> argsOut = null;
                            Dictionary<string, string> optsOut = null;
                            if (!Util.ParseCommandLine(args, 1, new string[0], 1, 1, out argsOut, out optsOut)) PrintUsageAndQuit();

                            MidiFile midiFile = MidiFile.ReadFromFile(argsOut[0]);
                            // Index 1 is the second track; a file with fewer than two tracks makes
                            // this indexer throw, and the exception reaches the catch in Main.
                            MidiTrack track = midiFile.Tracks[1];
                            List<AbstractMidiEvent> midiEvents = track.MidiEvents;
                            // Only Expert difficulty is merged and shown here.
                            List<AbstractMidiEvent> ghEvents = new RockNoteTrack(track).MergeEvents(Difficulty.Expert);
                            Global.EventHandler.Info("START:" + track.Name);
                            int midiIndex = 0;
                            int ghIndex = 0;
                            // Walks both lists like the merge step of a merge sort, relying on
                            // each being ordered by Start: the side with the earlier Start prints
                            // alone, and equal starts print side by side. Example: MIDI starts 0
                            // and 10, GH starts 10; the MIDI event at 0 prints alone, then the two
                            // events at 10 share a line.
                            while (true)
                            {
                                bool hasMidi = midiIndex < midiEvents.Count;
                                bool hasGh = ghIndex < ghEvents.Count;
                                if (!hasMidi && !hasGh) break;
                                if (hasMidi && hasGh)
                                {
                                    // When one side is ahead, the other is marked absent for this
                                    // step only, so the earlier event prints alone and only its
                                    // index advances.
                                    if (midiEvents[midiIndex].Start < ghEvents[ghIndex].Start)
                                    {
                                        hasGh = false;
                                    }
                                    else if (midiEvents[midiIndex].Start > ghEvents[ghIndex].Start)
                                    {
                                        hasMidi = false;
                                    }
                                }
                                if (hasMidi && hasGh)
                                {
                                    // PadRight(30) keeps the GH column aligned; MIDI text longer
                                    // than 30 characters is not cut and pushes that line's GH
                                    // column further right.
                                    Global.EventHandler.Info("\t" + midiEvents[midiIndex++].ToString().PadRight(30) + "\t\t" + ghEvents[ghIndex++]);
                                }
                                else if (hasMidi)
                                {
                                    Global.EventHandler.Info("\t" + midiEvents[midiIndex++]);
                                }
                                else if (hasGh)
                                {
                                    // An empty padded cell keeps GH-only events in the right-hand
                                    // column.
                                    Global.EventHandler.Info("\t" + "".PadRight(30) + "\t\t" + ghEvents[ghIndex++]);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            Global.EventHandler.Info(string.Format("{0} events, {1} gh events", midiEvents.Count, ghEvents.Count));
                            break;
                        }
                    // The return skips the "Done." line for an unknown command.
                    default:
                        Global.EventHandler.Info(string.Format("Unrecognized command: {0}", args[0]));
                        PrintUsageAndQuit();
                        return;
                }
                Global.EventHandler.Info("Done.");
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file or a bad MIDI file, is reported here instead
                // of crashing. The exit code is 1 in that case, as for a usage error.
                Global.EventHandler.Error("Unhandled error", ex);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Builds the whole help text into one string so it is emitted as a single Info call, then
        /// exits with code 1. Environment.Exit does not return to the caller, so no code after a
        /// call to this method runs.
        /// </summary>
        public static void PrintUsageAndQuit()
        {
            StringBuilder sb = new StringBuilder(Global.VersionText());
            sb.AppendLine();
            sb.AppendLine("Usage:");
            // Environment.GetCommandLineArgs()[0] is the program name, so the help shows the
            // command as it was invoked.
            sb.AppendLine(string.Format("{0} compare [-track=<track>] <MIDI file 1> <MIDI file 2>", Environment.GetCommandLineArgs()[0]));
            sb.AppendLine("\tCompares the contents of two MIDI files and outputs the differences.");
            sb.AppendLine(string.Format("{0} convert <input MIDI file> <output MIDI file>", Environment.GetCommandLineArgs()[0]));
            sb.AppendLine("\tConverts the input file to GH2 format.");
            sb.AppendLine(string.Format("{0} list [-track=<track>] <MIDI file>", Environment.GetCommandLineArgs()[0]));
            sb.AppendLine("\tLists events in the MIDI.");
            sb.AppendLine(string.Format("{0} stats [-track=<track>] <MIDI file>", Environment.GetCommandLineArgs()[0]));
            sb.AppendLine("\tGives stats (number of notes, score, etc).");
            sb.AppendLine(string.Format("{0} translatedebug <MIDI file>", Environment.GetCommandLineArgs()[0]));
            sb.AppendLine("\tShows the second track of the MIDI file (that is, lead guitar) as both MIDI and Guitar Hero representation.");
            sb.AppendLine(string.Format("{0} version", Environment.GetCommandLineArgs()[0]));
            sb.AppendLine("\tPrints version information.");
            sb.AppendLine("");
            sb.AppendLine("\t-track=<track>: If specified, only that track is used.  <track> may be a number ('1' for the first track), or a name ('PART GUITAR').  Underscores may be used for spaces.");
            Global.EventHandler.Info(sb.ToString());
            Environment.Exit(1);
        }

        /// <summary>
        /// Resolves a -track value to a list of at most one track, or to every track when the value
        /// is null or empty. A value that parses as an integer is a one-based position, so "1" maps
        /// to Tracks[0]; any other value is a name with underscores turned into spaces, so
        /// PART_GUITAR looks up PART GUITAR. An out-of-range number or unknown name logs a message
        /// and returns an empty list rather than throwing.
        /// </summary>
        private static List<MidiTrack> GetTracks(MidiFile midiFile, string trackId)
        {
            if (string.IsNullOrEmpty(trackId))
            {
                return midiFile.Tracks;
            }
            List<MidiTrack> tracks = new List<MidiTrack>();
            int trackNumber;
            // A value such as "2" is always taken as a position, so a track whose name is a number
            // cannot be selected by that name.
            if (int.TryParse(trackId, out trackNumber))
            {
                if (trackNumber < 1 || trackNumber > midiFile.Tracks.Count)
                {
                    Global.EventHandler.Info(string.Format("Can not load requested trackId {0}: file only contains {1} tracks", trackNumber, midiFile.Tracks.Count));
                }
                else
                {
                    tracks.Add(midiFile.Tracks[trackNumber - 1]);
                }
            }
            else
            {
                trackId = trackId.Replace("_", " ");
                MidiTrack track = midiFile.GetTrackByName(trackId);
                if (track == null)
                {
                    Global.EventHandler.Info(string.Format("Can not load requested trackId {0}: no such track", trackId));
                }
                else
                {
                    tracks.Add(track);
                }
            }
            return tracks;
        }
    }
}
