using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// For each pixel of one row, the distance to the nearest pixel of intensity 0 within a square
	/// window centred on it, looked up in Radii (distances × 1000, MatrixWidth cells a side) and
	/// capped at the radius. The distance is scaled so the full radius gives 255, and written as
	/// one byte to Output, or with AsImage as a grey pixel to ImagePixels.
	/// </summary>
	internal sealed class RowDistanceTask : IRunnable
	{
		private byte[] intensities;
		private int stride;
		private int width;
		private int height;
		private int row;
		private byte[] output;
		private int outputOffset;
		private int[] radii;
		private int matrixWidth;
		private bool asImage;
		private byte[] imagePixels;
		private int imageOffset;

		public void SetIntensities(byte[] value)
		{
			intensities = value;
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

		public void SetRow(int value)
		{
			row = value;
		}

		public void SetOutput(byte[] value)
		{
			output = value;
		}

		public void SetOutputOffset(int value)
		{
			outputOffset = value;
		}

		public void SetRadii(int[] value)
		{
			radii = value;
		}

		public void SetMatrixWidth(int value)
		{
			matrixWidth = value;
		}

		public void SetAsImage(bool value)
		{
			asImage = value;
		}

		public void SetImagePixels(byte[] value)
		{
			imagePixels = value;
		}

		public void SetImageOffset(int value)
		{
			imageOffset = value;
		}

		public void Run()
		{
			int half = matrixWidth / 2;
			int fullRadius = half * 1000;
			for (int column = 0; column < width; column++)
			{
				int nearest = fullRadius;
				for (int y = row - half; y <= row + half; y++)
				{
					for (int x = column - half; x <= column + half; x++)
					{
						// Cells outside the image are skipped.
						if (y < 0 || y >= height || x < 0 || x >= width || intensities[y * stride + x] != 0)
						{
							continue;
						}
						int distance = radii[(y - row + half) * matrixWidth + (x - column + half)];
						if (distance < nearest)
						{
							nearest = distance;
						}
					}
				}
				byte value = (byte)(nearest * 255 / fullRadius);
				if (asImage)
				{
					int target = imageOffset + column * 3;
					imagePixels[target] = value;
					imagePixels[target + 1] = value;
					imagePixels[target + 2] = value;
				}
				else
				{
					output[outputOffset + column] = value;
				}
			}
		}
	}
}
