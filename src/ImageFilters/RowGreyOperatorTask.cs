/*
 * Runs one row of a grey operator as a row task: the caller sets the row, the buffers and offsets,
 * and one of the SetFunc overloads, then Run computes each pixel's intensity, gathers its
 * neighbours if a padded buffer is set, calls the function and writes the clamped result as a grey
 * pixel. If several functions are set, the first in Run's fixed order wins.
 */
using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Writes one row of grey pixels (all three bytes the same, clamped to 0..255) computed by a
	/// caller's function of the pixel's intensity, its position, or the intensities of its eight
	/// neighbours in a padded short buffer (clockwise from directly above, as in
	/// NeighborhoodFilter). The in-place function takes x and y and writes into the source.
	/// </summary>
	internal sealed class RowGreyOperatorTask : IRunnable
	{
		private int row;
		private byte[] source;
		private int sourceOffset;
		private byte[] dest;
		private int destOffset;
		private int pixelCount;
		private short[] padded;
		private int paddedOffset;
		private int paddedStride;
		private Func<int, int, int> inPlaceFunc;
		private Func<int, int> intensityFunc;
		private Func<int, int[], int> neighbourFunc;
		private Func<int, int, int, int> positionFunc;
		private Func<int, int, int, int[], int> positionNeighbourFunc;

		public void SetRow(int value)
		{
			row = value;
		}

		public void SetSource(byte[] value)
		{
			source = value;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
		}

		public void SetDest(byte[] value)
		{
			dest = value;
		}

		public void SetDestOffset(int value)
		{
			destOffset = value;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public void SetPadded(short[] value)
		{
			padded = value;
		}

		public void SetPaddedOffset(int value)
		{
			paddedOffset = value;
		}

		public void SetPaddedStride(int value)
		{
			paddedStride = value;
		}

		public void SetFunc(Func<int, int, int> value)
		{
			inPlaceFunc = value;
		}

		public void SetFunc(Func<int, int> value)
		{
			intensityFunc = value;
		}

		public void SetFunc(Func<int, int[], int> value)
		{
			neighbourFunc = value;
		}

		public void SetFunc(Func<int, int, int, int> value)
		{
			positionFunc = value;
		}

		public void SetFunc(Func<int, int, int, int[], int> value)
		{
			positionNeighbourFunc = value;
		}

		public void Run()
		{
			// One neighbour array is reused for every pixel of the row, so a function that keeps
			// it must copy it.
			int[] neighbours = new int[8];
			for (int i = 0; i < pixelCount; i++)
			{
				int index = sourceOffset + i * 3;
				// Blue weighs 7, green 38 and red 19 out of 64, with +32 for rounding: a grey
				// pixel of 100 gives (64×100+32)>>6 = 100.
				int intensity = (7 * source[index] + 38 * source[index + 1] + 19 * source[index + 2] + 32) >> 6;
				// Without a padded buffer the neighbours are never filled and stay zero.
				if (padded != null)
				{
					// At i = 0 this reads centre − 1, and the first row reads centre −
					// paddedStride, so the buffer needs at least one cell of border on every side.
					int centre = paddedOffset + i;
					neighbours[0] = padded[centre - paddedStride];
					neighbours[1] = padded[centre - paddedStride + 1];
					neighbours[2] = padded[centre + 1];
					neighbours[3] = padded[centre + paddedStride + 1];
					neighbours[4] = padded[centre + paddedStride];
					neighbours[5] = padded[centre + paddedStride - 1];
					neighbours[6] = padded[centre - 1];
					neighbours[7] = padded[centre - paddedStride - 1];
				}
				int value;
				byte[] target = dest;
				int offset = destOffset;
				if (inPlaceFunc != null)
				{
					// The in-place function gets only x and y, and its result goes back into the
					// source row instead of dest.
					value = inPlaceFunc(i, row);
					target = source;
					offset = sourceOffset;
				}
				else if (intensityFunc != null)
				{
					value = intensityFunc(intensity);
				}
				else if (neighbourFunc != null)
				{
					value = neighbourFunc(intensity, neighbours);
				}
				else if (positionFunc != null)
				{
					value = positionFunc(intensity, i, row);
				}
				else
				{
					value = positionNeighbourFunc(intensity, i, row, neighbours);
				}
				// Results outside 0..255 are clamped: −5 gives 0 and 300 gives 255.
				byte grey = (byte)MathUtil.Clamp(value, 0, 255);
				index = offset + i * 3;
				target[index] = grey;
				target[index + 1] = grey;
				target[index + 2] = grey;
			}
		}
	}
}
