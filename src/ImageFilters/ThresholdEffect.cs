/*
 * Splits pixels into three bands by the same weighted luma used in PaletteEffect. Bright pixels
 * become a grey of highValue, dark ones a grey of lowValue, and the rest are copied unchanged from
 * source to dest.
 */
using App.Pipeline;

namespace ImageFilters
{
	internal sealed class ThresholdEffect : IRunnable
	{
		private int destOffset;
		private int sourceOffset;
		private byte[] source;
		private byte[] dest;
		private int pixelCount;
		private uint highThreshold;
		private uint lowThreshold;
		private uint highValue;
		private uint lowValue;

		public int GetDestOffset()
		{
			return destOffset;
		}

		public void SetDestOffset(int value)
		{
			destOffset = value;
		}

		public int GetSourceOffset()
		{
			return sourceOffset;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
		}

		public byte[] GetSource()
		{
			return source;
		}

		public void SetSource(byte[] value)
		{
			source = value;
		}

		public byte[] GetDest()
		{
			return dest;
		}

		public void SetDest(byte[] value)
		{
			dest = value;
		}

		public int GetPixelCount()
		{
			return pixelCount;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public uint GetHighThreshold()
		{
			return highThreshold;
		}

		public void SetHighThreshold(uint value)
		{
			highThreshold = value;
		}

		public uint GetLowThreshold()
		{
			return lowThreshold;
		}

		public void SetLowThreshold(uint value)
		{
			lowThreshold = value;
		}

		public uint GetHighValue()
		{
			return highValue;
		}

		public void SetHighValue(uint value)
		{
			highValue = value;
		}

		public uint GetLowValue()
		{
			return lowValue;
		}

		public void SetLowValue(uint value)
		{
			lowValue = value;
		}

		public void Run()
		{
			for (int i = 0; i < GetPixelCount(); i++)
			{
				int index = GetSourceOffset() + i * 3;
				uint blue = GetSource()[index++];
				uint green = GetSource()[index++];
				uint red = GetSource()[index];
				uint luma = (7 * blue + 38 * green + 19 * red + 32) >> 6;
				index = GetDestOffset() + i * 3;
				// The high test runs first, so if lowThreshold >= highThreshold, a luma that falls
				// in both ranges takes highValue. With high 200 and low 50, luma 230 gives
				// highValue, 120 keeps its bytes, and 40 gives lowValue.
				if (luma >= GetHighThreshold())
				{
					blue = GetHighValue();
					green = GetHighValue();
					red = GetHighValue();
				}
				else if (luma <= GetLowThreshold())
				{
					blue = GetLowValue();
					green = GetLowValue();
					red = GetLowValue();
				}
				// highValue and lowValue are cast to byte without clamping, so values above 255
				// wrap.
				GetDest()[index++] = (byte)blue;
				GetDest()[index++] = (byte)green;
				GetDest()[index] = (byte)red;
			}
		}
	}
}
