/*
 * Round-trips audio through VgsWriter and VgsReader, and checks block routing and ResampleReader
 * on hand-built VGS data. Header and Block build the raw layout directly, and ArkTests also uses
 * Header to make GH1 audio.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RockLib.Audio.ImplNative;
using Xunit;

namespace Tests
{
	public class VgsTests
	{
		// A block with filter 0 and shift 12, so that each of its 28 samples is the nibble itself.
		static byte[] Block(int channel, int nibble)
		{
			// A block is 16 bytes: the filter/shift byte, the channel byte, then 14 bytes that
			// each hold the nibble twice, for 28 samples.
			return new byte[] { 0x0C, (byte)channel }.Concat(Enumerable.Repeat((byte)(nibble & 15) , 14).Select(b => (byte)(b | b << 4))).ToArray();
		}

		public static byte[] Header(params int[] ratesAndBlocks)
		{
			byte[] header = new byte[0x80];
			Encoding.ASCII.GetBytes("VgS!").CopyTo(header, 0);
			header[4] = 2;
			// Rate and block-count pairs are little-endian ints from offset 8, four bytes each,
			// after the magic and the version byte.
			for (int i = 0; i < ratesAndBlocks.Length; i++) BitConverter.GetBytes(ratesAndBlocks[i]).CopyTo(header, 8 + 4 * i);
			return header;
		}

		[Fact]
		public void WrittenToneReadsBackClose()
		{
			short[] tone = new short[2000];
			// The samples are interleaved stereo: even indices hold the left 440 Hz tone and odd
			// ones the right 1000 Hz tone, with i / 2 as the frame index.
			for (int i = 0; i < tone.Length; i++) tone[i] = (short)(i % 2 == 0 ? 8000 * Math.Sin(i / 2 * 2 * Math.PI * 440 / 44100) : 3000 * Math.Sin(i / 2 * 2 * Math.PI * 1000 / 44100));
			MemoryStream ms = new MemoryStream();
			using (VgsWriter writer = new VgsWriter(ms, new[] { new AudioChannel { SampleRate = 44100 }, new AudioChannel { SampleRate = 44100 } }))
			{
				// 999 is odd, so the first call ends halfway through a frame and the second call
				// must pick up the right-channel sample.
				writer.Write(tone, 0, 999);
				writer.Write(tone, 999, 1001);
			}
			byte[] data = ms.ToArray();
			// 1000 frames need 36 blocks of 28 samples per channel, which makes 72 blocks of 16
			// bytes after the 0x80-byte header.
			Assert.Equal(0x80 + 72 * 16, data.Length);
			Assert.Equal(Header(44100, 36, 44100, 36), data.Take(0x80));
			// Blocks alternate between the two channels, as each block's second byte shows.
			Assert.Equal(new byte[] { 0, 1, 0, 1 }, new[] { data[0x81], data[0x91], data[0xA1], data[0xB1] });
			ms.Position = 0;
			using (VgsReader reader = new VgsReader(ms))
			{
				Assert.Equal(1008, reader.Channels[1].Samples.Length);
				// The last block, where the tone stops short, is left out.
				for (int i = 0; i < 2 * 980; i++) Assert.InRange(reader.Channels[i % 2].Samples[i / 2] - tone[i], -100, 100);
			}
		}

		[Fact]
		public void BlocksAreRoutedByChannelByteAndResampled()
		{
			// Nibble -3 is stored as 13 and decodes back to -3. Channel 0 gets two blocks and
			// channel 1 gets one.
			byte[] data = Header(44100, 2, 22050, 1).Concat(Block(1, 2)).Concat(Block(0, 1)).Concat(Block(0, -3)).ToArray();
			using (VgsReader reader = new VgsReader(new MemoryStream(data)))
			{
				Assert.Equal(Enumerable.Repeat((short)1, 28).Concat(Enumerable.Repeat((short)-3, 28)), reader.Channels[0].Samples);
				Assert.Equal(Enumerable.Repeat((short)2, 28), reader.Channels[1].Samples);

				ResampleOptions[] options = { new ResampleOptions(reader.Channels[0]), new ResampleOptions(reader.Channels[1]), new ResampleOptions(reader.Channels[1]) };
				using (ResampleReader resampler = new ResampleReader(options))
				{
					Assert.All(resampler.Channels, channel => Assert.Equal(44100, channel.SampleRate));
					short[] buffer = new short[400];
					// Writing starts at index 1 with 398 slots. 56 frames of three channels come
					// back, 168 values, with the 22050 Hz channel upsampled to 56 samples.
					Assert.Equal(168, resampler.Read(buffer, 1, 400 - 2));
					// buffer[0] is untouched, then frame 0 is 1, 2, 2 and frame 1 starts with 1.
					Assert.Equal(new short[] { 0, 1, 2, 2, 1 }, buffer.Take(5));
					// The last frame, at indices 166–168, is -3, 2, 2, and index 169 is never
					// written.
					Assert.Equal(new short[] { -3, 2, 2, 0 }, buffer.Skip(166).Take(4));
					Assert.Equal(0, resampler.Read(buffer, 0, 400));
				}
			}
		}
	}
}
