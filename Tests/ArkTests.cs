/*
 * Drives the RockArk tool end to end through Runner. The tests build input directories and ARK
 * headers on disk, then check the tool's text output and the bytes it writes. Each test runs its
 * commands in sequence against one header, so later assertions depend on the offsets and part
 * files that earlier commands left behind. One test builds an encrypted two-part archive by hand,
 * and another feeds a GH1 chart and its VGS audio into gh1togh2 and checks the converted files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RockLib.Audio.ImplNative;
using RockLib.Midi;
using Xunit;

namespace Tests
{
	public class ArkTests
	{
		static string Ark(params string[] args)
		{
			string output;
			// Every call through this helper must exit with 0 and print no unhandled error, so a
			// command that only refuses with a message, such as gh1togh2 without an output header,
			// still counts as a successful run.
			Assert.Equal(0, Runner.Run("RockArk", out output, args));
			Assert.DoesNotContain("Unhandled error", output);
			return output;
		}

		static string MakeDirectory(params string[] namesAndTexts)
		{
			string directory = Runner.TempDirectory();
			// Arguments come as name/text pairs, and nested names such as songs/a/a.mid get their
			// directories created first.
			for (int i = 0; i < namesAndTexts.Length; i += 2)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, namesAndTexts[i])));
				File.WriteAllText(Path.Combine(directory, namesAndTexts[i]), namesAndTexts[i + 1]);
			}
			return directory;
		}

		// Two parts, "abc" (dir/a.txt) in part 0 and "defgh" (b.txt) in part 1, the header
		// encrypted with the key 12345.
		static string MakeEncryptedTwoPartArk()
		{
			string directory = MakeDirectory("main_0.ark", "abc", "main_1.ark", "defgh");
			MemoryStream ms = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(ms);
			byte[] table = Encoding.ASCII.GetBytes("a.txt\0dir\0b.txt\0\0");
			writer.Write(table.Length);
			writer.Write(table);
			foreach (int value in new[] { 4, 0, 6, 10, 16, 2, 0, 0, 1, 3, 0, 3, 2, 3, 5, 0 }) writer.Write(value);
			byte[] data = new byte[] { 3, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0, 5, 0, 0, 0 }.Concat(ms.ToArray()).ToArray();
			int key = 12345;
			for (int i = 0; i < data.Length; i++)
			{
				// This is a Park–Miller step using Schrage's split, so 16807 × key never overflows
				// an int, and a non-positive result is raised by int.MaxValue. The key advances
				// before the first byte, so byte 0 is XORed with the low byte of the first new
				// state, not with 12345 itself.
				key = 16807 * (key % 127773) - 2836 * (key / 127773);
				if (key <= 0) key += int.MaxValue;
				data[i] ^= (byte)key;
			}
			// The key stays in the clear as the first four bytes, ahead of the encrypted body.
			File.WriteAllBytes(Path.Combine(directory, "main.hdr"), BitConverter.GetBytes(12345).Concat(data).ToArray());
			return Path.Combine(directory, "main.hdr");
		}

		[Fact]
		public void CreateInfoListAndExtractGiveBackTheFiles()
		{
			string input = MakeDirectory("songs/a/a.mid", "midi", "top.dta", "top"), header = Path.Combine(Runner.TempDirectory(), "MAIN.HDR");
			Ark("create", header, input);
			// The part file takes the header's name without its extension plus _0.ARK, so MAIN.HDR
			// gives MAIN_0.ARK.
			Assert.True(File.Exists(Path.ChangeExtension(header, null) + "_0.ARK"));
			Assert.Contains("Version: 3\nEncrypted?: No\nParts: 1\n", Ark("info", header));
			// Offsets follow entry order: the 4-byte "midi" at 0, then the 3-byte "top" at 4.
			Assert.Contains("songs/a/a.mid: Offset 0, Length 4 (Part 0, PartOffset 0)\ntop.dta: Offset 4, Length 3 (Part 0, PartOffset 4)\n2 entries total.", Ark("list", header));
			// The upper-case filter still matches songs/a/a.mid, which leaves one of the two
			// entries.
			Assert.Contains("\n1 entries total.", Ark("list", "-filter=SONGS/", header));
			string output = Runner.TempDirectory();
			Ark("extract", header, output);
			Assert.Equal("midi", File.ReadAllText(Path.Combine(output, "songs/a/a.mid")));
			Assert.Equal("top", File.ReadAllText(Path.Combine(output, "top.dta")));
		}

		[Fact]
		public void EncryptedTwoPartArkIsReadRewrittenAndSquished()
		{
			string header = MakeEncryptedTwoPartArk(), directory = Path.GetDirectoryName(header), extracted = Runner.TempDirectory();
			Assert.Contains("Encrypted?: Yes, key: 12345\nParts: 2\n", Ark("info", header));
			Assert.Contains("dir/a.txt: Offset 0, Length 3 (Part 0, PartOffset 0)\nb.txt: Offset 3, Length 5 (Part 1, PartOffset 0)\n", Ark("list", header));

			// c.txt gets the three bytes of main_0.ark and is appended to the last part after
			// "defgh", so its archive offset is 3 + 5 = 8 and its part offset is 5.
			Ark("add", header, "c.txt=" + Path.Combine(directory, "main_0.ark"));
			// Rewriting the header keeps the original key in the clear, and info still reports two
			// parts.
			Assert.Equal(12345, BitConverter.ToInt32(File.ReadAllBytes(header), 0));
			Assert.Contains("Encrypted?: Yes, key: 12345\nParts: 2\n", Ark("info", header));
			Assert.Contains("c.txt: Offset 8, Length 3 (Part 1, PartOffset 5)\n", Ark("list", header));

			// -squish merges the parts into one, so main_1.ark goes away and all three entries
			// read back as abc.
			Ark("update", "-inplace", "-squish", header, "b.txt=" + Path.Combine(directory, "main_0.ark"));
			Assert.Contains("Parts: 1\n", Ark("info", header));
			Assert.False(File.Exists(Path.Combine(directory, "main_1.ark")));
			Ark("extract", header, extracted);
			Assert.Equal(new[] { "abc", "abc", "abc" }, new[] { "dir/a.txt", "b.txt", "c.txt" }.Select(name => File.ReadAllText(Path.Combine(extracted, name))));
		}

		[Fact]
		public void AddReplaceUpdateAndDeleteQueueOnlyWhatTheyMay()
		{
			string input = MakeDirectory("a.txt", "aaaa", "b.txt", "bb", "new/c.txt", "c", "short", "xy", "long", "zzzzz");
			string header = Path.Combine(Runner.TempDirectory(), "main.hdr"), part = Path.ChangeExtension(header, null) + "_0.ark";
			// Only a.txt (aaaa), b.txt (bb) and new/c.txt (c) pass the filter, giving the part
			// bytes aaaabbc with entries at offsets 0, 4 and 6.
			Ark("create", "-filter=.txt", header, input);
			// Removing the source file leaves the ARK entry in place, and it is still listed at
			// offset 6 below.
			File.Delete(Path.Combine(input, "new/c.txt"));

			string output = Ark("add", header, "a.txt=" + Path.Combine(input, "short"), "missing=" + Path.Combine(input, "nothing"));
			Assert.Contains("a.txt already exists in the ARK; not added", output);
			Assert.Contains("does not exist", output);
			// In place, a.txt's 2-byte xy overwrites the start of its old 4-byte slot at 0.
			// b.txt's 5-byte zzzzz no longer fits its 2-byte slot, so it is appended at 7, giving
			// xyaabbczzzzz.
			output = Ark("replace", "-inplace", header, "a.txt=" + Path.Combine(input, "short"), "b.txt=" + Path.Combine(input, "long"), "d.txt=" + Path.Combine(input, "long"));
			Assert.Contains("d.txt does not exist in the ARK; not replaced", output);
			Assert.Contains("a.txt: Offset 0, Length 2 (Part 0, PartOffset 0)\nb.txt: Offset 7, Length 5 (Part 0, PartOffset 7)\nnew/c.txt: Offset 6, Length 1", Ark("list", header));
			Assert.Equal("xyaabbczzzzz", File.ReadAllText(part));

			// Without -inplace the part is rebuilt packed in entry order: a.txt zzzzz at 0, b.txt
			// zzzzz at 5, c at 10, and the newly added d.txt xy at 11.
			Ark("update", header, "a.txt=" + Path.Combine(input, "long"), "d.txt=" + Path.Combine(input, "short"));
			Assert.Equal("zzzzzzzzzzcxy", File.ReadAllText(part));
			// An in-place delete leaves the survivors' offsets as they were, so b.txt stays at 5
			// and d.txt at 11.
			Ark("delete", "-inplace", header, "a.txt", "A.", "c.");
			Assert.EndsWith("b.txt: Offset 5, Length 5 (Part 0, PartOffset 5)\nd.txt: Offset 11, Length 2 (Part 0, PartOffset 11)\n2 entries total.\nDone.\n", Ark("list", header));
		}

		[Fact]
		public void Gh1ToGh2ReplacesMappedSongWithConvertedFiles()
		{
			// The header has four channel entries: three at 32000 Hz with two blocks each and one
			// at 16000 Hz with one block. The seven blocks go to channels 0, 1, 2, 3, 0, 1, 2, and
			// each 0x11 data byte decodes to samples of 1, as with VgsTests.Block.
			byte[] gh1Vgs = VgsTests.Header(32000, 2, 32000, 2, 32000, 2, 16000, 1).Concat(Enumerable.Range(0, 7).SelectMany(i => new byte[] { 0x0C, (byte)(i % 4 < 3 ? i % 4 : 3) }.Concat(Enumerable.Repeat((byte)0x11, 14)))).ToArray();
			string gh1 = MakeDirectory("songs/iloverockandroll/iloverockandroll.mid", "", "songs/iloverockandroll/iloverockandroll.vgs", "", "songs/other/other.mid", "");
			File.WriteAllBytes(Path.Combine(gh1, "songs/iloverockandroll/iloverockandroll.mid"), MidiTests.Gh1Chart());
			File.WriteAllBytes(Path.Combine(gh1, "songs/iloverockandroll/iloverockandroll.vgs"), gh1Vgs);
			string gh2 = MakeDirectory("songs/shoutatthedevil/shoutatthedevil.mid", "old", "songs/shoutatthedevil/shoutatthedevil.vgs", "old", "songs/mother/mother.mid", "keep");
			string arks = Runner.TempDirectory(), gh1Header = Path.Combine(arks, "gh1.hdr"), gh2Header = Path.Combine(arks, "gh2.hdr"), outHeader = Path.Combine(arks, "out.hdr");
			Ark("create", gh1Header, gh1);
			Ark("create", gh2Header, gh2);

			Assert.Contains("When inplace is not specified, an output ARK header must be given.", Ark("gh1togh2", gh1Header, gh2Header));
			Assert.False(File.Exists(outHeader));
			// The mapped GH1 song replaces shoutatthedevil's chart and audio, which are the two
			// files, while mother.mid is carried over unchanged.
			Assert.Contains("2 changed files to be written.", Ark("gh1togh2", gh1Header, gh2Header, outHeader));
			string extracted = Runner.TempDirectory();
			Ark("extract", outHeader, extracted);
			Assert.Equal("keep", File.ReadAllText(Path.Combine(extracted, "songs/mother/mother.mid")));
			Assert.Equal(ParserVersion.GH2, MidiFile.ReadFromFile(Path.Combine(extracted, "songs/shoutatthedevil/shoutatthedevil.mid")).GetParserVersion());
			using (VgsReader vgs = new VgsReader(File.OpenRead(Path.Combine(extracted, "songs/shoutatthedevil/shoutatthedevil.vgs"))))
			{
				// Every output channel takes the 32000 Hz rate and the 56-sample length of the
				// three larger input channels.
				Assert.Equal(6, vgs.Channels.Length);
				Assert.All(vgs.Channels, channel => Assert.Equal(32000, channel.SampleRate));
				Assert.All(vgs.Channels, channel => Assert.Equal(Enumerable.Repeat((short)1, 56), channel.Samples));
			}
		}
	}
}
