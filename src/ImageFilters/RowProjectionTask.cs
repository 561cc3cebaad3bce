using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// For one row of a padded intensity buffer (one pixel of border), adds into the shared
	/// Buckets how far lines from each lit pixel stay on lit pixels. Bucket b stands for a slope of
	/// (b − 21)/3 degrees, a positive slope rising to the right; for each lit pixel it gains the
	/// intensity (in whole pixels of 255) along LineLength pixels of its line to the right, read
	/// between the two rows the line passes, so the slope that best follows the lit strokes gains
	/// most. Counts are merged under a lock, so rows can run in parallel.
	/// </summary>
	internal sealed class RowProjectionTask : IRunnable
	{
		private const int LineLength = 64;
		private int row;
		private byte[] buffer;
		private int stride;
		private int width;
		private int height;
		private uint[] buckets;

		public void SetRow(int value)
		{
			row = value;
		}

		public void SetBuffer(byte[] value)
		{
			buffer = value;
		}

		public void SetStride(int value)
		{
			stride = value;
		}

		public void SetWidth(int value)
		{
			width = value;
		}

		public void SetHeight(int value)
		{
			height = value;
		}

		public void SetBuckets(uint[] value)
		{
			buckets = value;
		}

		public void Run()
		{
			uint[] counts = new uint[buckets.Length];
			double[] slopes = new double[buckets.Length];
			for (int b = 0; b < slopes.Length; b++)
			{
				slopes[b] = Math.Tan((b - buckets.Length / 2) / 3.0 * Math.PI / 180.0);
			}
			for (int x = 0; x < width; x++)
			{
				if (IntensityAt(x, row) <= 127)
				{
					continue;
				}
				for (int b = 0; b < slopes.Length; b++)
				{
					double lit = 0;
					for (int k = 1; k <= LineLength && x + k < width; k++)
					{
						// Each of the two rows the line passes between counts by how near it passes.
						double y = row - k * slopes[b];
						int top = (int)Math.Floor(y);
						double fraction = y - top;
						lit += (1 - fraction) * IntensityAt(x + k, top) + fraction * IntensityAt(x + k, top + 1);
					}
					counts[b] += (uint)(lit / 255);
				}
			}
			lock (buckets.SyncRoot)
			{
				for (int b = 0; b < counts.Length; b++)
				{
					buckets[b] += counts[b];
				}
			}
		}

		private int IntensityAt(int x, int y)
		{
			return y >= 0 && y < height ? buffer[(y + 1) * stride + x + 1] : 0;
		}
	}
}
