/*
 * Computes one row of a per-channel absolute difference as a row task: the caller sets the three
 * buffers, their offsets and the pixel count, then Run walks the bytes of all three in step.
 */
using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Writes the absolute difference of two rows of pixels, per channel.
	/// </summary>
	internal sealed class RowDifferenceTask : IRunnable
	{
		private byte[] source;
		private byte[] second;
		private byte[] dest;
		private int sourceOffset;
		private int secondOffset;
		private int destOffset;
		private int pixelCount;

		public void SetSource(byte[] value)
		{
			source = value;
		}

		public void SetSecond(byte[] value)
		{
			second = value;
		}

		public void SetDest(byte[] value)
		{
			dest = value;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
		}

		public void SetSecondOffset(int value)
		{
			secondOffset = value;
		}

		public void SetDestOffset(int value)
		{
			destOffset = value;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public void Run()
		{
			for (int i = 0; i < pixelCount * 3; i++)
			{
				// Bytes are widened to int before subtracting, so 0x10 minus 0x20 gives −16 and
				// Math.Abs makes it 16, which always fits back in a byte; swapping the two inputs
				// gives the same result.
				dest[destOffset + i] = (byte)Math.Abs(source[sourceOffset + i] - second[secondOffset + i]);
			}
		}
	}
}
