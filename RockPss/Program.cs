/*
 * Command-line tool that either lists the packets of a PSS file or injects an input file's bytes
 * into its audio data, both through PssReader. Main picks the command from the first argument,
 * parses the remaining arguments with Util.ParseCommandLine, and reports through
 * Global.EventHandler. Any exception that reaches Main is logged and sets exit code 1.
 */
using System;
using System.Text;
using RockLib;
using RockLib.Pss;
using System.IO;
using System.Collections.Generic;

namespace RockPss {
	internal class Program {
		private static void Main(string[] args) {
			try {
				if (args.Length == 1 && args[0] == "version") {
					Global.EventHandler.Info(Global.VersionText());
					return;
				}

				// Every command needs at least two arguments. PrintUsageAndQuit terminates the
				// process, so bad input never falls through to the switch.
				if(args.Length < 2)
					PrintUsageAndQuit();

				switch(args[0]) {
					case "list":
						List<string> parts;
						Dictionary<string, string> opts;
						// Parsing starts after the command name. A failed parse ends the process
						// with the usage text.
						if(!Util.ParseCommandLine(args, 1, new string[0], 1, 1, out parts, out opts)) PrintUsageAndQuit();

						PssReader reader = new PssReader(parts[0]);
						Global.EventHandler.Info(reader.Name);
						PssReader.PacketType type;
						int physPacketSize;
						// Read reports each packet's type and physical size until it returns
						// false.
						while(reader.Read(out type, out physPacketSize))
							Global.EventHandler.Info(string.Format("\t{0}: {1}", type, physPacketSize));
						Global.EventHandler.Info(string.Format("\nTotal audio length: {0} bytes", reader.GetAudioLength()));
						break;

					case "inject":
						if(!Util.ParseCommandLine(args, 1, new string[] { "nowarn" }, 2, 2, out parts, out opts)) PrintUsageAndQuit();

						reader = new PssReader(parts[0]);
						FileInfo audioFile = new FileInfo(parts[1]);

						// The size check only warns. For example, a 5000-byte input against 4000
						// bytes of audio capacity logs a warning, and InjectAudioFromStream is
						// still called.
						if(!opts.ContainsKey("nowarn")) {
							long maxAudioLength = reader.GetAudioLength();
							if (maxAudioLength < audioFile.Length)
								Global.EventHandler.Warn(string.Format("Audio file {0} has a length of {1}, more than will fit in the PSS file ({2} maximum)", audioFile.Name, audioFile.Length, maxAudioLength));
						}

						using(Stream audioStream = File.OpenRead(parts[1])) reader.InjectAudioFromStream(audioStream);
						break;

					default:
						Global.EventHandler.Info(string.Format("Unrecognized command: {0}", args[0]));
						PrintUsageAndQuit();
						return;
				}

				Global.EventHandler.Info("Done.");

			} catch(Exception ex) {
				Global.EventHandler.Error("Unhandled error", ex);
				Environment.ExitCode = 1;
			}
		}

		public static void PrintUsageAndQuit() {
			StringBuilder sb = new StringBuilder(Global.VersionText());
			sb.AppendLine();
			sb.AppendLine("Usage:");
			sb.AppendLine(Environment.GetCommandLineArgs()[0] + " list <PSS file>");
			sb.AppendLine("\tLists the PSS packets and sizes.");
			sb.AppendLine(Environment.GetCommandLineArgs()[0] + " inject <PSS file> <input file>");
			sb.AppendLine("\tInjects the input file into the audio data for a PSS.  The input file should probably be VGS data.");
			sb.AppendLine();
			sb.AppendLine("Extraction of audio data from a PSS file is not supported by this tool.");
			Global.EventHandler.Info(sb.ToString());
			// Exit code 1 marks misuse, matching the exception path in Main.
			Environment.Exit(1);
		}
	}
}
