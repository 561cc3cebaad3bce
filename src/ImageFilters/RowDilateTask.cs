using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// For each pixel of one row, finds the masked neighbour with the highest weight×intensity and
	/// copies that neighbour's 24-bit colour into the output: the twin of MaskedNearestFill, which
	/// picks the lowest.
	/// </summary>
	internal sealed class RowDilateTask : IRunnable
	{
		private byte[] sourcePixels;
		private ImageSource input;
		private byte[] intensities;
		private int stride;
		private int width;
		private int height;
		private int centerY;
		private int[] rowOffsets;
		private byte[] outputPixels;
		private int outputOffset;
		private int[] mask;
		private int maskWidth;
		private int maskHeight;

		public void SetSourcePixels(byte[] value)
		{
			sourcePixels = value;
		}

		public void SetInput(ImageSource value)
		{
			input = value;
		}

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

		public void SetCenterY(int value)
		{
			centerY = value;
		}

		public void SetRowOffsets(int[] value)
		{
			rowOffsets = value;
		}

		public void SetOutputPixels(byte[] value)
		{
			outputPixels = value;
		}

		public void SetOutputOffset(int value)
		{
			outputOffset = value;
		}

		public void SetMask(int[] value)
		{
			mask = value;
		}

		public void SetMaskWidth(int value)
		{
			maskWidth = value;
		}

		public void SetMaskHeight(int value)
		{
			maskHeight = value;
		}

		public void Run()
		{
			int halfWidth = maskWidth / 2;
			int halfHeight = maskHeight / 2;
			for (int column = 0; column < width; column++)
			{
				// The window is clipped to the image, as in MaskedNearestFill; with no masked cell
				// in it the pixel keeps its own colour.
				int left = column - halfWidth < 0 ? 0 : column - halfWidth;
				int right = column + halfWidth >= width ? width - 1 : column + halfWidth;
				int top = centerY - halfHeight < 0 ? 0 : centerY - halfHeight;
				int bottom = centerY + halfHeight >= height ? height - 1 : centerY + halfHeight;
				int highest = -1;
				int bestX = column;
				int bestY = centerY;
				for (int y = top; y <= bottom; y++)
				{
					for (int x = left; x <= right; x++)
					{
						int weight = mask[(y - centerY + halfHeight) * maskWidth + (x - column + halfWidth)];
						// Zero mask cells are left out; ties go to the first cell in row-major order.
						if (weight != 0 && weight * intensities[y * stride + x] > highest)
						{
							highest = weight * intensities[y * stride + x];
							bestX = x;
							bestY = y;
						}
					}
				}
				int sourceIndex = rowOffsets[bestY] + bestX * 3;
				int target = outputOffset + column * 3;
				outputPixels[target] = sourcePixels[sourceIndex];
				outputPixels[target + 1] = sourcePixels[sourceIndex + 1];
				outputPixels[target + 2] = sourcePixels[sourceIndex + 2];
			}
		}
	}
}
