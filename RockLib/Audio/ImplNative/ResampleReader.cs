using System;
using System.Linq;

namespace RockLib.Audio.ImplNative
{
	/// <summary>
	/// One output channel of a ResampleReader: the input channel it comes from.
	/// </summary>
	public class ResampleOptions
	{
		public AudioChannel Channel;

		public ResampleOptions(AudioChannel channel)
		{
			Channel = channel;
		}
	}

	/// <summary>
	/// Gives its channels interleaved, all at the highest input sample rate (slower channels
	/// linearly interpolated), shorter channels padded with silence.
	/// </summary>
	public class ResampleReader : IDisposable
	{
		private readonly int _length;
		private int _position;

		public AudioChannel[] Channels;

		public int RecommendedBlockFactor
		{
			get { return Channels.Length; }
		}

		public ResampleReader(ResampleOptions[] options)
		{
			int rate = options.Max(option => option.Channel.SampleRate);
			Channels = options.Select(option => new AudioChannel { SampleRate = rate, Samples = Resample(option.Channel, rate) }).ToArray();
			_length = Channels.Max(channel => channel.Samples.Length);
		}

		/// <summary>
		/// Fills whole frames of interleaved samples; returns the number of samples written, 0 at
		/// the end.
		/// </summary>
		public int Read(short[] buffer, int offset, int count)
		{
			int frames = Math.Min(count / Channels.Length, _length - _position);
			for (int frame = _position; frame < _position + frames; frame++)
				foreach (AudioChannel channel in Channels)
					buffer[offset++] = frame < channel.Samples.Length ? channel.Samples[frame] : (short)0;
			_position += frames;
			return frames * Channels.Length;
		}

		public void Dispose()
		{
		}

		private static short[] Resample(AudioChannel channel, int rate)
		{
			if (channel.SampleRate == rate) return channel.Samples;
			short[] samples = channel.Samples, result = new short[(long)samples.Length * rate / channel.SampleRate];
			for (int i = 0; i < result.Length; i++)
			{
				double position = (double)i * channel.SampleRate / rate;
				int index = (int)position;
				int next = Math.Min(index + 1, samples.Length - 1);
				result[i] = (short)Math.Round(samples[index] + (samples[next] - samples[index]) * (position - index));
			}
			return result;
		}
	}
}
