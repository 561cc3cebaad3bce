using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Recolours a run of packed blue-green-red pixels using a luma buffer. For each pixel it
	/// gathers the centre luma and its eight neighbours, asks a mapper for a new brightness, clamps
	/// that to 0..255, and scales the three channels by the brightness and by
	/// MathUtil.ReciprocalTable[centre]. Luma rows sit rowSpan entries apart, and the centre row
	/// starts at stride; the loop counter, bounded by height, moves along that row. mapper is used
	/// when set; otherwise indexedMapper, which also receives the position and width, must be set.
	/// </summary>
	internal sealed class NeighborhoodFilter : IRunnable
	{
		private byte[] source;
		private int sourceOffset;
		private byte[] dest;
		private int destOffset;
		private short[] luma;
		private int stride;
		private int rowSpan;
		private Func<int, int[], int> mapper;
		private Func<int, int, int, int[], int> indexedMapper;
		private int width;
		private int height;

		public byte[] GetSource()
		{
			return source;
		}

		public void SetSource(byte[] value)
		{
			source = value;
		}

		public int GetSourceOffset()
		{
			return sourceOffset;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
		}

		public byte[] GetDest()
		{
			return dest;
		}

		public void SetDest(byte[] value)
		{
			dest = value;
		}

		public int GetDestOffset()
		{
			return destOffset;
		}

		public void SetDestOffset(int value)
		{
			destOffset = value;
		}

		public short[] GetLuma()
		{
			return luma;
		}

		public void SetLuma(short[] value)
		{
			luma = value;
		}

		public int GetStride()
		{
			return stride;
		}

		public void SetStride(int value)
		{
			stride = value;
		}

		public int GetRowSpan()
		{
			return rowSpan;
		}

		public void SetRowSpan(int value)
		{
			rowSpan = value;
		}

		public Func<int, int[], int> GetMapper()
		{
			return mapper;
		}

		public void SetMapper(Func<int, int[], int> value)
		{
			mapper = value;
		}

		public Func<int, int, int, int[], int> GetIndexedMapper()
		{
			return indexedMapper;
		}

		public void SetIndexedMapper(Func<int, int, int, int[], int> value)
		{
			indexedMapper = value;
		}

		public int GetWidth()
		{
			return width;
		}

		public void SetWidth(int value)
		{
			width = value;
		}

		public int GetHeight()
		{
			return height;
		}

		public void SetHeight(int value)
		{
			height = value;
		}

		public void Run()
		{
			// The same array is refilled for every pixel, so a mapper must not keep it past its
			// call.
			int[] neighbours = new int[8];
			int rowAbove = GetStride() - GetRowSpan();
			int rowCentre = GetStride();
			int rowBelow = GetStride() + GetRowSpan();
			for (int i = 0; i < GetHeight(); i++)
			{
				int index = GetSourceOffset() + i * 3;
				uint blue = GetSource()[index];
				uint green = GetSource()[index + 1];
				uint red = GetSource()[index + 2];
				// Neighbours are stored clockwise starting from above: above, above-right, right,
				// below-right, below, below-left, left, above-left. Positions i - 1 and i + 1
				// reach one entry past each end of the run, so luma needs entries there.
				neighbours[0] = GetLuma()[rowAbove + i];
				neighbours[1] = GetLuma()[rowAbove + i + 1];
				neighbours[2] = GetLuma()[rowCentre + i + 1];
				neighbours[3] = GetLuma()[rowBelow + i + 1];
				neighbours[4] = GetLuma()[rowBelow + i];
				neighbours[5] = GetLuma()[rowBelow + i - 1];
				neighbours[6] = GetLuma()[rowCentre + i - 1];
				neighbours[7] = GetLuma()[rowAbove + i - 1];
				uint centre = (uint)GetLuma()[rowCentre + i];
				int mapped;
				if (GetMapper() != null)
				{
					mapped = GetMapper()((int)centre, neighbours);
				}
				else
				{
					mapped = GetIndexedMapper()((int)centre, i, GetWidth(), neighbours);
				}
				uint brightness;
				// For example, a mapper result of 300 becomes 255 and a result of -4 becomes 0
				// before the scaling below.
				if (mapped < 0)
				{
					brightness = 0u;
				}
				else if (mapped > 255)
				{
					brightness = 255u;
				}
				else
				{
					brightness = (uint)mapped;
				}
				blue = (brightness * blue * MathUtil.ReciprocalTable[centre]) >> 16;
				// Each scaled channel is capped at 255 so the byte cast further down cannot wrap.
				if (blue > 255)
				{
					blue = 255u;
				}
				green = (brightness * green * MathUtil.ReciprocalTable[centre]) >> 16;
				if (green > 255)
				{
					green = 255u;
				}
				red = (brightness * red * MathUtil.ReciprocalTable[centre]) >> 16;
				if (red > 255)
				{
					red = 255u;
				}
				index = GetDestOffset() + i * 3;
				GetDest()[index++] = (byte)blue;
				GetDest()[index++] = (byte)green;
				GetDest()[index] = (byte)red;
			}
		}
	}
}
