/*
 * Remaps packed three-byte pixels from sourceBytes into destBytes through lookup tables, in one of
 * two modes chosen by perChannel. In per-channel mode each byte is replaced on its own through its
 * table. Otherwise a weighted luma is computed for the pixel and looked up in lumaMap, and all
 * three channels are scaled by that value and by MathUtil.ReciprocalTable[luma], with each result
 * capped at 255. Both modes read at sourceOffset and write at destOffset with the same three-byte
 * step, for pixelCount pixels.
 */
using App.Pipeline;

namespace ImageFilters
{
	internal sealed class PaletteEffect : IRunnable
	{
		private int sourceOffset;
		private int destOffset;
		private byte[] sourceBytes;
		private byte[] destBytes;
		private uint[] lumaMap;
		private uint[] redMap;
		private uint[] greenMap;
		private uint[] blueMap;
		private int pixelCount;
		private bool perChannel;

		public int GetSourceOffset()
		{
			return sourceOffset;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
		}

		public int GetDestOffset()
		{
			return destOffset;
		}

		public void SetDestOffset(int value)
		{
			destOffset = value;
		}

		public byte[] GetSourceBytes()
		{
			return sourceBytes;
		}

		public void SetSourceBytes(byte[] value)
		{
			sourceBytes = value;
		}

		public byte[] GetDestBytes()
		{
			return destBytes;
		}

		public void SetDestBytes(byte[] value)
		{
			destBytes = value;
		}

		public uint[] GetLumaMap()
		{
			return lumaMap;
		}

		public void SetLumaMap(uint[] value)
		{
			lumaMap = value;
		}

		public uint[] GetRedMap()
		{
			return redMap;
		}

		public void SetRedMap(uint[] value)
		{
			redMap = value;
		}

		public uint[] GetGreenMap()
		{
			return greenMap;
		}

		public void SetGreenMap(uint[] value)
		{
			greenMap = value;
		}

		public uint[] GetBlueMap()
		{
			return blueMap;
		}

		public void SetBlueMap(uint[] value)
		{
			blueMap = value;
		}

		public int GetPixelCount()
		{
			return pixelCount;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public bool GetPerChannel()
		{
			return perChannel;
		}

		public void SetPerChannel(bool value)
		{
			perChannel = value;
		}

		public void Run()
		{
			// perChannel selects per-byte maps; otherwise the whole pixel is scaled by brightness.
			if (GetPerChannel())
			{
				ApplyChannelMaps();
			}
			else
			{
				ApplyLumaMap();
			}
		}

		private void ApplyChannelMaps()
		{
			for (int i = 0; i < GetPixelCount(); i++)
			{
				int index = GetSourceOffset() + i * 3;
				uint blue = GetSourceBytes()[index++];
				uint green = GetSourceBytes()[index++];
				uint red = GetSourceBytes()[index];
				// Each map is indexed by a raw byte, so it needs 256 entries. The third byte uses
				// redMap, the second greenMap, the first blueMap; results are cast to byte
				// unclamped.
				red = GetRedMap()[red];
				green = GetGreenMap()[green];
				blue = GetBlueMap()[blue];
				index = GetDestOffset() + i * 3;
				GetDestBytes()[index++] = (byte)blue;
				GetDestBytes()[index++] = (byte)green;
				GetDestBytes()[index] = (byte)red;
			}
		}

		/// <summary>
		/// One factor multiplies all three channels, so the pixel keeps its channel ratios, apart
		/// from truncation and the 255 cap, unlike the independent per-channel maps.
		/// </summary>
		private void ApplyLumaMap()
		{
			for (int i = 0; i < GetPixelCount(); i++)
			{
				int index = GetSourceOffset() + i * 3;
				uint blue = GetSourceBytes()[index++];
				uint green = GetSourceBytes()[index++];
				uint red = GetSourceBytes()[index];
				// The weights 7, 38 and 19 sum to 64, and the added 32 rounds to nearest, so luma
				// stays within 0..255. All channels at 255 give 16352 >> 6 = 255, and pure red at
				// 255 gives (4845 + 32) >> 6 = 76.
				uint luma = (7 * blue + 38 * green + 19 * red + 32) >> 6;
				// lumaMap needs 256 entries. Its value is not clamped before the multiply, unlike
				// the brightness in NeighborhoodFilter.
				uint mappedLuma = GetLumaMap()[luma];
				// Every channel is scaled by the same lumaMap[luma] factor; clamping stops the byte
				// cast from wrapping.
				blue = (mappedLuma * blue * MathUtil.ReciprocalTable[luma]) >> 16;
				if (blue > 255)
				{
					blue = 255u;
				}
				green = (mappedLuma * green * MathUtil.ReciprocalTable[luma]) >> 16;
				if (green > 255)
				{
					green = 255u;
				}
				red = (mappedLuma * red * MathUtil.ReciprocalTable[luma]) >> 16;
				if (red > 255)
				{
					red = 255u;
				}
				index = GetDestOffset() + i * 3;
				GetDestBytes()[index++] = (byte)blue;
				GetDestBytes()[index++] = (byte)green;
				GetDestBytes()[index] = (byte)red;
			}
		}
	}
}
