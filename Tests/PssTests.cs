/*
 * Builds a minimal PSS stream in memory and runs the RockPss tool's list and inject commands on a
 * copy. It checks packet sizes, the total audio length and exactly which bytes inject changes. The
 * two audio payloads sit at bytes 44–51 and 64–71, and the expected arrays rely on that.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	public class PssTests
	{
		// Pack header, system header, video, two audio packets of 8 payload bytes, padding, end code.
		static byte[] MakePss()
		{
			MemoryStream ms = new MemoryStream();
			// The low three bits of the pack header's last byte are 0, so GetPacket gives it 14
			// bytes with no stuffing.
			ms.Write(new byte[] { 0, 0, 1, 0xBA, 0x44, 0, 4, 0, 4, 1, 1, 0x89, 0xC3, 0xF8 });
			ms.Write(new byte[] { 0, 0, 1, 0xBB, 0, 2, 0x80, 1 });
			ms.Write(new byte[] { 0, 0, 1, 0xE0, 0, 4, 9, 9, 9, 9 });
			for (int i = 0; i < 2; i++)
			{
				// Each audio packet has length field 14, so 20 bytes in all. The header-data
				// length of 2 puts the payload at offset 12, after one extra byte, which leaves 8
				// payload bytes per packet.
				ms.Write(new byte[] { 0, 0, 1, 0xBD, 0, 14, 0x81, 0x80, 2, 7, 7, 0xA0 });
				ms.Write(Enumerable.Repeat((byte)0xEE, 8).ToArray());
			}
			// Padding with length 3 (9 bytes in all), then the 4-byte end code.
			ms.Write(new byte[] { 0, 0, 1, 0xBE, 0, 3, 0xFF, 0xFF, 0xFF, 0, 0, 1, 0xB9 });
			return ms.ToArray();
		}

		static string WritePss()
		{
			string path = Path.Combine(Runner.TempDirectory(), "movie.pss");
			File.WriteAllBytes(path, MakePss());
			return path;
		}

		[Fact]
		public void ListShowsPacketsAndAudioLength()
		{
			string output;
			Assert.Equal(0, Runner.Run("RockPss", out output, "list", WritePss()));
			Assert.Contains("movie.pss", output);
			// Each size is 6 plus the packet's length field, except for the pack and the end code,
			// which have their own sizes.
			Assert.Contains("\tPack: 14\n\tSystemHeader: 8\n\tVideo: 10\n\tAudio: 20\n\tAudio: 20\n\tPadding: 9\n\tEnd: 4\n", output);
			Assert.Contains("Total audio length: 16 bytes", output);
		}

		[Fact]
		public void InjectLongerInputWarnsAndFillsOnlyThePayloads()
		{
			string pss = WritePss(), input = pss + ".vgs";
			// Twenty input bytes meet 16 bytes of payload: the first eight fill one packet, the
			// next eight fill the other, and bytes 17–20 are never written.
			File.WriteAllBytes(input, Enumerable.Range(1, 20).Select(i => (byte)i).ToArray());
			string output;
			Assert.Equal(0, Runner.Run("RockPss", out output, "inject", pss, input));
			Assert.Contains("more than will fit in the PSS file (16 maximum)", output);
			byte[] expected = MakePss();
			for (int i = 0; i < 8; i++)
			{
				expected[44 + i] = (byte)(i + 1);
				expected[64 + i] = (byte)(i + 9);
			}
			Assert.Equal(expected, File.ReadAllBytes(pss));

			// -nowarn suppresses the overflow warning.
			Assert.Equal(0, Runner.Run("RockPss", out output, "inject", "-nowarn", pss, input));
			Assert.DoesNotContain("Warning", output);
		}

		[Fact]
		public void InjectShorterInputZeroesTheRest()
		{
			string pss = WritePss(), input = pss + ".vgs";
			File.WriteAllBytes(input, new byte[] { 1, 2, 3 });
			string output;
			Assert.Equal(0, Runner.Run("RockPss", out output, "inject", pss, input));
			Assert.DoesNotContain("Warning", output);
			byte[] expected = MakePss();
			// The first three payload bytes take 1, 2, 3 and the other 13 are cleared. From i = 8
			// on, the index 56 + i lands in the second payload at 64.
			for (int i = 0; i < 16; i++) expected[i < 8 ? 44 + i : 56 + i] = (byte)(i < 3 ? i + 1 : 0);
			Assert.Equal(expected, File.ReadAllBytes(pss));
		}

		[Fact]
		public void CommandLineRefusalsPrintUsage()
		{
			string pss = WritePss(), output;
			// list takes no -nowarn switch, and a second parameter exceeds its count, so both
			// calls print usage and exit with 1.
			Assert.Equal(1, Runner.Run("RockPss", out output, "list", "-nowarn", pss));
			Assert.Contains("Usage:", output);
			Assert.Equal(1, Runner.Run("RockPss", out output, "list", pss, pss));
			Assert.Equal(1, Runner.Run("RockPss", out output, "play", pss));
			Assert.Contains("Unrecognized command: play", output);
			Assert.Equal(0, Runner.Run("RockPss", out output, "version"));
			Assert.StartsWith("RockPss ", output);
			// A missing file surfaces as an unhandled error.
			Runner.Run("RockPss", out output, "list", pss + ".missing");
			Assert.Contains("Unhandled error", output);
		}
	}
}
