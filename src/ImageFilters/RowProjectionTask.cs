using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// For one row of a padded intensity buffer (one pixel of border), adds into the shared
	/// Buckets: for each lit pixel, every bucket whose slope keeps a line from that pixel on lit
	/// pixels for LineLength pixels to the right. Bucket b stands for a slope of (b − 21)/3
	/// degrees, a positive slope rising to the right. Counts are merged under a lock, so rows can
	/// run in parallel.
	/// </summary>
	internal sealed class RowProjectionTask : IRunnable
	{
		private const int LineLength = 24;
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
			int centre = buckets.Length / 2;
			for (int x = 0; x + LineLength < width; x++)
			{
				if (!IsLit(x, row))
				{
					continue;
				}
				for (int b = 0; b < buckets.Length; b++)
				{
					double slope = Math.Tan((b - centre) / 3.0 * Math.PI / 180.0);
					int k = 1;
					while (k <= LineLength && IsLit(x + k, row - (int)Math.Round(k * slope)))
					{
						k++;
					}
					if (k > LineLength)
					{
						counts[b]++;
					}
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

		private bool IsLit(int x, int y)
		{
			return y >= 0 && y < height && buffer[(y + 1) * stride + x + 1] > 127;
		}
	}
}
