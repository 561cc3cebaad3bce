using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Rescales each pixel by a brightness computed from its own luma and its eight neighbours in a
	/// luma plane.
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
			int[] array = new int[8];
			// Luma row offsets above, at and below the pixel; stride must exceed rowSpan or the
			// above-left index goes negative at i = 0.
			int num = GetStride() - GetRowSpan();
			int num2 = GetStride();
			int num3 = GetStride() + GetRowSpan();
			for (int i = 0; i < GetHeight(); i++)
			{
				int num4 = GetSourceOffset() + i * 3;
				uint num5 = GetSource()[num4];
				uint num6 = GetSource()[num4 + 1];
				uint num7 = GetSource()[num4 + 2];
				// Clockwise from directly above, ending above-left. The array is reused for every
				// pixel, so a mapper must not keep it.
				array[0] = GetLuma()[num + i];
				array[1] = GetLuma()[num + i + 1];
				array[2] = GetLuma()[num2 + i + 1];
				array[3] = GetLuma()[num3 + i + 1];
				array[4] = GetLuma()[num3 + i];
				array[5] = GetLuma()[num3 + i - 1];
				array[6] = GetLuma()[num2 + i - 1];
				array[7] = GetLuma()[num + i - 1];
				// The centre luma indexes ReciprocalTable, so luma values must lie in 0..255.
				uint num8 = (uint)GetLuma()[num2 + i];
				int num9;
				// mapper wins when set; otherwise indexedMapper must be set.
				if (GetMapper() != null)
				{
					num9 = GetMapper()((int)num8, array);
				}
				else
				{
					num9 = GetIndexedMapper()((int)num8, i, GetWidth(), array);
				}
				uint num10;
				if (num9 < 0)
				{
					num10 = 0u;
				}
				else if (num9 > 255)
				{
					num10 = 255u;
				}
				else
				{
					num10 = (uint)num9;
				}
				// Each channel is scaled by the clamped result against the centre luma, then
				// capped at 255.
				num5 = (num10 * num5 * MathUtil.ReciprocalTable[num8]) >> 16;
				if (num5 > 255)
				{
					num5 = 255u;
				}
				num6 = (num10 * num6 * MathUtil.ReciprocalTable[num8]) >> 16;
				if (num6 > 255)
				{
					num6 = 255u;
				}
				num7 = (num10 * num7 * MathUtil.ReciprocalTable[num8]) >> 16;
				if (num7 > 255)
				{
					num7 = 255u;
				}
				num4 = GetDestOffset() + i * 3;
				GetDest()[num4++] = (byte)num5;
				GetDest()[num4++] = (byte)num6;
				GetDest()[num4] = (byte)num7;
			}
		}
	}
}
