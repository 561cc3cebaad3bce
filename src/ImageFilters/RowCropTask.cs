/*
 * Copies one run of pixels between byte buffers as a row task; the caller sets both buffers, both
 * offsets and the count before Run.
 */
using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Copies PixelCount three-byte pixels from the source offset to the destination offset.
	/// </summary>
	internal sealed class RowCropTask : IRunnable
	{
		private byte[] source;
		private byte[] dest;
		private int sourceOffset;
		private int destOffset;
		private int pixelCount;

		public void SetSource(byte[] value)
		{
			source = value;
		}

		public void SetDest(byte[] value)
		{
			dest = value;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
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
			// Three bytes per pixel; Buffer.BlockCopy throws if either range runs past its array.
			Buffer.BlockCopy(source, sourceOffset, dest, destOffset, pixelCount * 3);
		}
	}
}
