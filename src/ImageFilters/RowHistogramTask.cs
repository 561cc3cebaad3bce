using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Counts one row of pixels into shared histograms: each pixel's intensity, or with Rgb set its
	/// red, green and blue bytes. Counts are made locally and merged under a lock on each
	/// histogram, so rows can run in parallel.
	/// </summary>
	internal sealed class RowHistogramTask : IRunnable
	{
		private byte[] source;
		private int sourceOffset;
		private int pixelCount;
		private bool rgb;
		private uint[] intensityHistogram;
		private uint[] redHistogram;
		private uint[] greenHistogram;
		private uint[] blueHistogram;

		public void SetSource(byte[] value)
		{
			source = value;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public void SetRgb(bool value)
		{
			rgb = value;
		}

		public void SetIntensityHistogram(uint[] value)
		{
			intensityHistogram = value;
		}

		public void SetRedHistogram(uint[] value)
		{
			redHistogram = value;
		}

		public void SetGreenHistogram(uint[] value)
		{
			greenHistogram = value;
		}

		public void SetBlueHistogram(uint[] value)
		{
			blueHistogram = value;
		}

		public void Run()
		{
			uint[] first = new uint[256];
			uint[] second = new uint[256];
			uint[] third = new uint[256];
			for (int i = 0; i < pixelCount; i++)
			{
				int index = sourceOffset + i * 3;
				uint blue = source[index];
				uint green = source[index + 1];
				uint red = source[index + 2];
				if (rgb)
				{
					first[blue]++;
					second[green]++;
					third[red]++;
				}
				else
				{
					// The intensity of IntensityAt and GrayscaleWriter.
					first[(7 * blue + 38 * green + 19 * red + 32) >> 6]++;
				}
			}
			if (rgb)
			{
				Merge(blueHistogram, first);
				Merge(greenHistogram, second);
				Merge(redHistogram, third);
			}
			else
			{
				Merge(intensityHistogram, first);
			}
		}

		private static void Merge(uint[] histogram, uint[] counts)
		{
			lock (histogram.SyncRoot)
			{
				for (int k = 0; k < counts.Length; k++)
				{
					histogram[k] += counts[k];
				}
			}
		}
	}
}
