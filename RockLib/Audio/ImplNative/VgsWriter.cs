/*
 * Encodes interleaved 16-bit samples as VGS into a seekable stream. The constructor writes a
 * header with zero block counts at the stream's current position. Write fills one 28-sample buffer
 * per channel, and each time all of them are full it encodes one PS-ADPCM block per channel, in
 * channel order. Each channel's predictor state carries across its blocks. Dispose flushes the
 * partial group and seeks back to rewrite the header with the final block count.
 */
using System;
using System.IO;
using System.Text;

namespace RockLib.Audio.ImplNative
{
	/// <summary>
	/// Encodes interleaved samples as VGS: a block of each channel in turn. Dispose pads the last
	/// blocks with silence and writes the block counts into the header; the stream stays open.
	/// </summary>
	public class VgsWriter : IDisposable
	{
		private readonly Stream _stream;
		private readonly long _start;
		private readonly AudioChannel[] _channels;
		private readonly short[][] _pending;
		private readonly int[][] _states;
		private int _next, _blocks;

		public VgsWriter(Stream stream, AudioChannel[] channels)
		{
			_stream = stream;
			_start = stream.Position;
			_channels = channels;
			_pending = new short[channels.Length][];
			_states = new int[channels.Length][];
			for (int i = 0; i < channels.Length; i++)
			{
				_pending[i] = new short[28];
				_states[i] = new int[2];
			}
			WriteHeader();
		}

		public void Write(short[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				// Sample n of the group goes to channel n mod channel count, at frame n / channel
				// count; with two channels, _next 5 lands in channel 1, frame 2.
				_pending[_next % _channels.Length][_next / _channels.Length] = buffer[i];
				if (++_next == 28 * _channels.Length) WriteBlocks();
			}
		}

		public void Dispose()
		{
			if (_next > 0)
			{
				// Frames are rounded up: 5 samples over 2 channels gives 3, so frames 3 to 27 of
				// each buffer become silence.
				int frames = (_next + _channels.Length - 1) / _channels.Length;
				foreach (short[] pending in _pending) Array.Clear(pending, frames, 28 - frames);
				WriteBlocks();
			}
			long end = _stream.Position;
			_stream.Position = _start;
			WriteHeader();
			_stream.Position = end;
		}

		private void WriteBlocks()
		{
			for (int i = 0; i < _channels.Length; i++) PsAdpcm.EncodeBlock(_pending[i], i, _states[i], _stream);
			_blocks++;
			_next = 0;
		}

		private void WriteHeader()
		{
			byte[] header = new byte[0x80];
			Encoding.ASCII.GetBytes("VgS!").CopyTo(header, 0);
			header[4] = 2;
			for (int i = 0; i < _channels.Length; i++)
			{
				BitConverter.GetBytes(_channels[i].SampleRate).CopyTo(header, 8 + 8 * i);
				BitConverter.GetBytes(_blocks).CopyTo(header, 12 + 8 * i);
			}
			_stream.Write(header);
		}
	}
}
