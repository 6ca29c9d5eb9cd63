/*
 * Command-line tool that reads an ARK through its header file, runs the one command named by the
 * first argument, and then either writes the ARK back or prints information about it. Main parses
 * the remaining arguments with Util.ParseCommandLine and queues additions, replacements or
 * deletions in the archive's PreparedChanges. It then applies the whole queue with a single Write
 * call. The gh1togh2 command instead queues DelegateEntry items whose contents come from
 * GetConvertedMidStream and GetConvertedVgsStream, with TranslateGH1ToGH2 picking the target song
 * name. Any unusable argument list goes to PrintUsageAndQuit, which ends the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using RockLib;
using RockLib.Ark;
using RockLib.Audio.ImplNative;
using RockLib.Midi;
using RockLib.Midi.Parsers;

namespace RockArk
{
	internal class Program
	{
		static void Main(string[] args)
		{
			try
			{
				// "version" is honoured only as the sole argument, and it returns before the
				// "Done." line is printed.
				if (args.Length == 1 && args[0] == "version")
				{
					Global.EventHandler.Info(Global.VersionText());
					return;
				}

				// Every other command needs a name plus at least one more argument, and
				// PrintUsageAndQuit exits the process, so later code can index args[0] and
				// parameters safely.
				if (args.Length < 2)
					PrintUsageAndQuit();

				List<string> parameters;
				Dictionary<string, string> switches;
				ArkFile arkFile;

				switch (args[0])
				{
					case "add":
					case "replace":
					case "update":
						// add, replace and update share the same input handling and differ only in
						// which PreparedChanges method is called below.
						if (!Util.ParseCommandLine(args, 1, new[] {"filter", "inplace", "squish"}, 2, int.MaxValue, out parameters, out switches)) PrintUsageAndQuit();
						arkFile = ArkFile.ReadFromHeaderFile(parameters[0]);

						List<FileEntry> fileEntries = new List<FileEntry>();
						for (int i = 1; i < parameters.Count; i++)
						{
							string directoryPrefix, sourcePath;
							// Each input follows the usage form <ARK name>=<input name>, for
							// example songs/arterialblack=c:/temp/arterialblack, which gives the
							// prefix songs/arterialblack and the source c:/temp/arterialblack.
							Util.GetKeyValue(parameters[i], out directoryPrefix, out sourcePath);
							// When no value part comes back, the whole parameter serves as both
							// the ARK name and the local path.
							if (String.IsNullOrEmpty(sourcePath)) sourcePath = directoryPrefix;
							if (File.Exists(sourcePath))
							{
								fileEntries.Add(new FileEntry(directoryPrefix, new FileInfo(sourcePath)));
							}
							else if (Directory.Exists(sourcePath))
							{
								// When the prefix is just the local path repeated, an empty prefix
								// is passed so the local directory path is not reused as an ARK
								// name. The filter is applied only here, to files found inside
								// directories.
								fileEntries.AddRange(FileEntry.ProcessDirectory(directoryPrefix == sourcePath ? "" : directoryPrefix, new DirectoryInfo(sourcePath), switches.ContainsKey("filter") ? switches["filter"] : ""));
							}
							else
							{
								// A missing input is only reported, and the remaining inputs are
								// still processed.
								Global.EventHandler.Info($"Item {sourcePath} does not exist");
							}
						}

						switch (args[0])
						{
							case "add":
								foreach (FileEntry fileEntry in fileEntries) arkFile.PreparedChanges.Add(fileEntry);
								break;
							case "replace":
								foreach (FileEntry fileEntry in fileEntries) arkFile.PreparedChanges.Replace(fileEntry);
								break;
							default:
								foreach (FileEntry fileEntry in fileEntries) arkFile.PreparedChanges.Update(fileEntry);
								break;
						}

						// Writes all queued changes at once, taking the inplace and squish flags
						// as switches and reusing the options read from the existing ARK.
						arkFile.Write(switches.ContainsKey("inplace"), switches.ContainsKey("squish"), arkFile.Options);
						break;
					case "create":
						if (!Util.ParseCommandLine(args, 1, new[] { "filter" }, 2, 2, out parameters, out switches)) PrintUsageAndQuit();

						// The header path is the first parameter and the input directory the
						// second, so they are passed to Create in reverse order. New ARKs always
						// use the V3 options.
						ArkFile.Create(parameters[1], parameters[0], switches.ContainsKey("filter") ? switches["filter"] : "", ArkOptions.V3());
						break;
					case "delete":
						if (!Util.ParseCommandLine(args, 1, new[] { "filter", "inplace", "squish" }, 2, int.MaxValue, out parameters, out switches)) PrintUsageAndQuit();
						arkFile = ArkFile.ReadFromHeaderFile(parameters[0]);
						for (int i = 1; i < parameters.Count; i++)
						{
							// Each mask selects entries through Filter, and every match is queued
							// for deletion by name. An entry matched by several masks is queued
							// once for each mask.
							foreach (ArkFileEntry arkFileEntry in arkFile.Entries.Filter(parameters[i]))
							{
								arkFile.PreparedChanges.Delete(arkFileEntry.Name);
							}
						}

						arkFile.Write(switches.ContainsKey("inplace"), switches.ContainsKey("squish"), arkFile.Options);
						break;
					case "extract":
						if (!Util.ParseCommandLine(args, 1, new[] { "filter" }, 2, 2, out parameters, out switches)) PrintUsageAndQuit();
						arkFile = ArkFile.ReadFromHeaderFile(parameters[0]);

						// With no filter switch an empty mask is passed on, and the filtered
						// entries are written into the output directory given as the second
						// parameter.
						arkFile.Entries.Filter(switches.ContainsKey("filter") ? switches["filter"] : "").Write(parameters[1]);
						break;
					case "gh1togh2":
						if (!Util.ParseCommandLine(args, 1, new[] { "inplace" }, 2, 3, out parameters, out switches)) PrintUsageAndQuit();

						// The first header is the source of songs, and the second is the ARK that
						// receives the converted files.
						ArkFile getArkFile = ArkFile.ReadFromHeaderFile(parameters[0]),
							saveArkFile = ArkFile.ReadFromHeaderFile(parameters[1]);

						foreach (ArkFileEntry songEntry in getArkFile.Entries.Filter("songs/"))
						{
							string gh2Song = TranslateGH1ToGH2(Path.GetFileNameWithoutExtension(songEntry.FileName));
							// Songs that TranslateGH1ToGH2 does not know map to an empty string
							// and are skipped.
							if (String.IsNullOrEmpty(gh2Song)) continue;

							// Swaps the source song name for the target name inside the directory
							// path, ignoring case. For example, songs/ironman/ironman.mid becomes
							// directory songs/strutter with file name strutter.mid.
							string directoryName = Regex.Replace(songEntry.DirectoryName, Path.GetFileNameWithoutExtension(songEntry.FileName), gh2Song, RegexOptions.IgnoreCase);
							string fileName = gh2Song + Path.GetExtension(songEntry.FileName);

							// Only the exact lowercase extensions .mid and .vgs are converted, and
							// any other file under songs/ is ignored.
							switch (Path.GetExtension(songEntry.Name))
							{
								case ".mid":
									{
										// The source entry is handed to DelegateEntry as user
										// data, and that is how the converter callback later finds
										// the data to read.
										DelegateEntry delegateEntry = new DelegateEntry(directoryName, fileName, GetConvertedMidStream, songEntry);
										Global.EventHandler.Info($"Replacing {delegateEntry.Name} with {songEntry.Name}");
										saveArkFile.PreparedChanges.Replace(delegateEntry);
										break;
									}
								case ".vgs":
									{
										// After mapping, the song named arterialblack is stored
										// under arterialblack_sp.vgs instead of its plain name.
										if (fileName.ToLower() == "arterialblack.vgs") fileName = "arterialblack_sp.vgs";

										DelegateEntry delegateEntry = new DelegateEntry(directoryName, fileName, GetConvertedVgsStream, songEntry);
										Global.EventHandler.Info($"Replacing {delegateEntry.Name} with {songEntry.Name}");
										saveArkFile.PreparedChanges.Replace(delegateEntry);
										break;
									}
							}
						}

						Global.EventHandler.Info($"{saveArkFile.PreparedChanges.Count} changed files to be written.");

						if (switches.ContainsKey("inplace"))
						{
							saveArkFile.Write(true, false, ArkOptions.V3());
						}
						else
						{
							// The missing output header is checked only after every replacement
							// has been queued, and this path returns without writing anything or
							// printing "Done.".
							if (parameters.Count < 3)
							{
								Global.EventHandler.Info("When inplace is not specified, an output ARK header must be given.");
								return;
							}
							// Without inplace, the result goes to a new ArkFile at the third path.
							// Both branches write with V3 options and without squish.
							saveArkFile.Write(new ArkFile(parameters[2]), false, ArkOptions.V3());
						}
						break;
					case "info":
						if (!Util.ParseCommandLine(args, 1, new string[0], 1, 1, out parameters, out switches)) PrintUsageAndQuit();
						arkFile = ArkFile.ReadFromHeaderFile(parameters[0]);

						StringBuilder sb = new StringBuilder();
						sb.AppendFormat("ARK: {0}\n", arkFile.HeaderPath);
						sb.AppendFormat("Version: {0}\n", arkFile.Options.Version);
						// The key is printed only when the options carry one, and "No" is printed
						// otherwise.
						sb.AppendFormat("Encrypted?: {0}\n", arkFile.Options.EncryptionKey.HasValue ? $"Yes, key: {arkFile.Options.EncryptionKey.Value}" : "No");
						sb.AppendFormat("Parts: {0}\n", arkFile.PartCount);

						Global.EventHandler.Info(sb.ToString());
						break;
					case "list":
						if (!Util.ParseCommandLine(args, 1, new[] { "filter" }, 1, 1, out parameters, out switches)) PrintUsageAndQuit();
						arkFile = ArkFile.ReadFromHeaderFile(parameters[0]);

						ArkFileEntries entries = arkFile.Entries.Filter(switches.ContainsKey("filter") ? switches["filter"] : "");
						foreach (ArkFileEntry entry in entries)
						{
							Global.EventHandler.Info($"{entry.Name}: Offset {entry.Offset}, Length {entry.Length} (Part {entry.Part}, PartOffset {entry.PartFileOffset})");
						}

						Global.EventHandler.Info($"{entries.Count} entries total.");
						break;
					default:
						Global.EventHandler.Info($"Unrecognized command: {args[0]}");
						PrintUsageAndQuit();
						return;
				}

				Global.EventHandler.Info("Done.");
			}
			catch (Exception ex)
			{
				// Every failure ends up here and is reported through the event handler, and the
				// process exits with code 1 so that callers can see it failed.
				Global.EventHandler.Error("Unhandled error", ex);
				Environment.ExitCode = 1;
			}
		}

		/// <summary>
		/// Conversion buffer kept between calls of GetConvertedVgsStream. It is reallocated only
		/// when a larger block is needed, so it only grows.
		/// </summary>
		static short[] _buffer = null;

		/// <summary>
		/// Reads the whole source MIDI from the entry passed as userData and converts it through
		/// GH1MidiFile and then GH2MidiFile. The result is serialized into memory, so the length is
		/// known before the stream is returned.
		/// </summary>
		public static void GetConvertedMidStream(DelegateEntry entry, object userData, out Stream stream, out long length)
		{
			MidiFile file = new MidiFile(((AbstractEntry)userData).OpenReadStream());
			GH2MidiFile gh2File = new GH2MidiFile(new GH1MidiFile(file));
			file = gh2File.ToMidiFile();

			MemoryStream ms = new MemoryStream();
			file.WriteToStream(ms);
			// Rewinds to the start so whoever reads the returned stream begins at byte 0 rather
			// than at the end of the written data.
			ms.Seek(0, SeekOrigin.Begin);
			length = ms.Length;
			stream = ms;
		}
		/// <summary>
		/// Decodes the source VGS, resamples it into six output channels and re-encodes it into a
		/// memory stream, which is returned rewound along with its full length.
		/// </summary>
		public static void GetConvertedVgsStream(DelegateEntry entry, object userData, out Stream stream, out long length)
		{
			MemoryStream ms = new MemoryStream();

			using (VgsReader input = new VgsReader(((AbstractEntry)userData).OpenReadStream()))
			{
				// Input channels 0 to 3 become outputs 0 to 3, and input channels 2 and 3 are used
				// a second time as outputs 4 and 5. This requires the source to have at least four
				// channels.
				ResampleOptions[] resampleOptions = 
				{
					new ResampleOptions(input.Channels[0]), 
					new ResampleOptions(input.Channels[1]), 
					new ResampleOptions(input.Channels[2]),
					new ResampleOptions(input.Channels[3]), 
					new ResampleOptions(input.Channels[2]), 
					new ResampleOptions(input.Channels[3])
				}; 

				using (ResampleReader reader = new ResampleReader(resampleOptions))
				{
					using (VgsWriter writer = new VgsWriter(ms, reader.Channels))
					{
						// For example, a RecommendedBlockFactor of 2 gives blocks of 131072
						// samples.
						int blockSize = 65536 * reader.RecommendedBlockFactor;

						if (_buffer == null || _buffer.Length < blockSize)
							_buffer = Global.AllocateShortArray(blockSize);

						int result;
						// Copies block by block until Read returns zero. Only the count actually
						// read is written, so a short last block does not write stale buffer
						// contents.
						while ((result = reader.Read(_buffer, 0, blockSize)) > 0)
						{
							writer.Write(_buffer, 0, result);
						}
					}
				}
			}

			// The length is taken only after every using block has ended, so it covers all the
			// data written.
			ms.Seek(0, SeekOrigin.Begin);
			length = ms.Length;
			stream = ms; 
		}

		/// <summary>
		/// Maps a song name to its replacement name. Any extension is stripped and the name is
		/// lowercased first, so "IronMan.mid" and "ironman" both give "strutter". Unknown names
		/// return an empty string, which the caller treats as "skip".
		/// </summary>
		public static string TranslateGH1ToGH2(string name)
		{
			switch (Path.GetFileNameWithoutExtension(name).ToLower())
			{
				case "iloverockandroll":
					return "shoutatthedevil";
				case "iwannabesedated":
					return "mother";
				case "thunderkiss65":
					return "surrender";
				case "smokeonthewater":
					return "woman";
				case "infected":
					return "tonightimgonna";
				case "ironman":
					return "strutter";
				case "morethanafeeling":
					return "heartshapedbox";
				case "yougotanotherthingcomin":
					return "messageinabottle";
				case "takemeout":
					return "youreallygotme";
				case "sharpdressedman":
					return "carryonwayward";
				case "killerqueen":
					return "monkeywrench";
				case "heyyou":
					return "thembones";
				case "stellar":
					return "searchanddestroy";
				case "heartfullofblack":
					return "tattooedloveboys";
				case "symphofdestruction":
					return "warpigs";
				case "ziggystardust":
					return "cherrypie";
				case "fatlip":
					return "whowasinmyroom";
				case "cochise":
					return "girlfriend";
				case "takeitoff":
					return "cantyouhearme";
				case "unsung":
					return "sweetchild";
				case "spanishcastlemagic":
					return "killinginthenameof";
				case "higherground":
					return "johnthefisherman";
				case "nooneknows":
					return "freya";
				case "aceofspades":
					return "badreputation";
				case "crossroads":
					return "lastchild";
				case "godzilla":
					return "crazyonyou";
				case "texasflood":
					return "trippinonahole";
				case "frankenstein":
					return "rockthistown";
				case "cowboysfromhell":
					return "jessica";
				case "barkatthemoon":
					return "stop";
				case "fireitup":
					return "madhouse";
				case "cheatonthechurch":
					return "carrymehome";
				case "cavemanrejoice":
					return "laidtorest";
				case "eureka":
					return "psychobilly";
				case "allofthis":
					return "yyz";
				case "behindthemask":
					return "beastandtheharlot";
				case "breakingwheel":
					return "institutionalized";
				case "callout":
					return "misirlou";
				case "decontrol":
					return "hangar18";
				case "evenrats":
					return "freebird";
				case "farewellmyth":
					return "rawdog";
				case "flyonthewall":
					return "arterialblack";
				case "getready2rokk":
					return "collide";
				case "guitarhero":
					return "elephantbones";
				case "hey":
					return "fallofpangea";
				case "sailyourshipby":
					return "ftk";
				case "storyofmylove":
					return "gemini";
				case "trippolette":
					return "laughtrack";
				case "graveyardshift":
					return "lesstalkmorerokk";
				default:
					return "";
			}
		}

		/// <summary>
		/// Prints the full command reference and ends the process with exit code 1.
		/// Environment.Exit does not return, so no caller code after a failed argument check ever
		/// runs.
		/// </summary>
		public static void PrintUsageAndQuit()
		{
			StringBuilder sb = new StringBuilder(Global.VersionText());
			sb.AppendLine();
			sb.AppendLine("Usage:");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} add [-inplace] [-filter=<mask>] [-squish] <ARK header> <input1>[,<input2>,...]");
			sb.AppendLine("\tAdds files to an existing ARK.  Inputs may be files or directories.  If a directory is specified, all files in it and subdirectories are added.  Otherwise, only the specified file(s) are added.");
			sb.AppendLine("\tThe filter, if set, is only applied to files within directories.");
			sb.AppendLine("\t'add' only adds on new files that do not already exist in the ARK.  To replace files, use 'replace'.  To add and replace, use 'update'.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} create <ARK header> <input directory>");
			sb.AppendLine("\tCreates a new ARK from the files in the input directory (all files in it and subdirectories are added).");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} delete [-inplace]  [-squish] <ARK header> <mask1>[,<mask2>,...]");
			sb.AppendLine("\tDelets all files from the ARK that match any of the specified masks.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} extract [-filter=<mask>] <ARK header> <output directory>");
			sb.AppendLine("\tExtracts files from the ARK to the output directory.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} gh1togh2 [-inplace] <GH1 ARK header> <GH2 ARK header> [<output GH2 ARK header>]");
			sb.AppendLine("\tConverts the GH1 song information into GH2 format, and puts it into the ARK, writing the output to the specified file.  If -inplace is not specified, an output ARK header  must be.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} info <ARK header>");
			sb.AppendLine("\tInformation about the ARK.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} list [-filter=<mask>] <ARK header>");
			sb.AppendLine("\tLists files in the ARK.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} replace [-inplace] [-filter=<mask>]  [-squish] <ARK header> <input1>[,<input2>,...]");
			sb.AppendLine("\tAs 'add', but only replaces files that already exist within the ARK.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} update [-inplace] [-filter=<mask>]  [-squish] <ARK header> <input1>[,<input2>,...]");
			sb.AppendLine("\tAs 'add', but will add new files and replace existing ones.");
			sb.AppendLine($"{Environment.GetCommandLineArgs()[0]} version");
			sb.AppendLine("\tPrints version information.");
			sb.AppendLine();
			sb.AppendLine("\t-filter=<mask>: If specified, only files whose name contains <mask> will be affected.");
			sb.AppendLine("\t-inplace: If specified, the ARK files are rewritten in place.  This uses less disk resources and is faster, but may corrupt the ARK files if an error occurs during the process.");
			sb.AppendLine("\t-squish: If specified, the number of ARK part files output will be minimzed.");
			sb.AppendLine();
			sb.AppendLine("Inputs may be files or directories.  They should follow the form <ARK name>=<input name>, eg:");
			sb.AppendLine($"\t{Environment.GetCommandLineArgs()[0]} replace c:/temp/gh/gh2/gen/main.hdr songs/arterialblack/arterialblack_sp.vgs=myvgs.vgs");
			sb.AppendLine($"\t{Environment.GetCommandLineArgs()[0]} replace c:/temp/gh/gh2/gen/main.hdr songs/arterialblack=c:/temp/arterialblack");

			Global.EventHandler.Info(sb.ToString());
			Environment.Exit(1);
		}
	}
}
