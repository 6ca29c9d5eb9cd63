using System;
using System.IO;

namespace RockLib.Audio.ImplNative
{
	/// <summary>
	/// A channel's sample rate and its 16-bit samples.
	/// </summary>
	public class AudioChannel
	{
		public int SampleRate;
		public short[] Samples;
	}

	/// <summary>
	/// PS-ADPCM: 16-byte blocks of 28 samples. Byte 0 holds the filter and shift, byte 1 the
	/// channel number, bytes 2-15 the 4-bit samples, low nibble first. The state is the
	/// channel's previous two samples.
	/// </summary>
	internal static class PsAdpcm
	{
		private static readonly int[,] Filters = { { 0, 0 }, { 60, 0 }, { 115, -52 }, { 98, -55 }, { 122, -60 } };

		public static void DecodeBlock(byte[] data, int offset, int[] state, short[] output, int outputOffset)
		{
			int filter = data[offset] >> 4, shift = data[offset] & 15;
			for (int i = 0; i < 28; i++)
				output[outputOffset + i] = Next(filter, shift, data[offset + 2 + i / 2] >> i % 2 * 4 << 28 >> 28, state);
		}

		/// <summary>
		/// Writes one block of 28 samples, with the filter and shift that give the least error.
		/// </summary>
		public static void EncodeBlock(short[] samples, int channel, int[] state, Stream output)
		{
			byte[] best = null;
			int[] bestState = null;
			long bestError = long.MaxValue;
			for (int filter = 0; filter < 5; filter++)
			{
				// The largest residual, predicted from the samples themselves, gives the finest
				// shift that holds it; that shift and the next coarser one are tried.
				int largest = 0;
				for (int i = 0; i < 28; i++)
				{
					int previous = i > 0 ? samples[i - 1] : state[0], beforeThat = i > 1 ? samples[i - 2] : i == 1 ? state[0] : state[1];
					largest = Math.Max(largest, Math.Abs(samples[i] - (Filters[filter, 0] * previous + Filters[filter, 1] * beforeThat) / 64));
				}
				int fineShift = 12;
				while (fineShift > 0 && (long)largest << fineShift > 7 * 4096) fineShift--;
				for (int shift = fineShift; shift >= Math.Max(0, fineShift - 1); shift--)
				{
					int[] trial = (int[])state.Clone();
					byte[] block = new byte[16];
					block[0] = (byte)(filter << 4 | shift);
					block[1] = (byte)channel;
					long error = 0;
					for (int i = 0; i < 28; i++)
					{
						int predicted = (Filters[filter, 0] * trial[0] + Filters[filter, 1] * trial[1]) / 64;
						int nibble = Math.Clamp((int)Math.Round((samples[i] - predicted) * (double)(1 << shift) / 4096), -8, 7);
						int difference = samples[i] - Next(filter, shift, nibble, trial);
						error += (long)difference * difference;
						block[2 + i / 2] |= (byte)((nibble & 15) << i % 2 * 4);
					}
					if (error < bestError)
					{
						best = block;
						bestState = trial;
						bestError = error;
					}
				}
			}
			output.Write(best);
			Array.Copy(bestState, state, 2);
		}

		private static short Next(int filter, int shift, int nibble, int[] state)
		{
			int sample = Math.Clamp((nibble << 12 >> shift) + (Filters[filter, 0] * state[0] + Filters[filter, 1] * state[1]) / 64, short.MinValue, short.MaxValue);
			state[1] = state[0];
			state[0] = sample;
			return (short)sample;
		}
	}
}
