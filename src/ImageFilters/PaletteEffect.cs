using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Copies pixelCount three-byte pixels from sourceBytes at sourceOffset to destBytes at
	/// destOffset through lookup maps.
	/// </summary>
	internal sealed class PaletteEffect : IRunnable
	{
		private int sourceOffset;
		private int destOffset;
		private byte[] sourceBytes;
		private byte[] destBytes;
		private uint[] redMap;
		private uint[] greenMap;
		private uint[] blueMap;
		private uint[] alphaMap;
		private int pixelCount;
		private bool inverted;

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

		public uint[] GetAlphaMap()
		{
			return alphaMap;
		}

		public void SetAlphaMap(uint[] value)
		{
			alphaMap = value;
		}

		public int GetPixelCount()
		{
			return pixelCount;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public bool GetInverted()
		{
			return inverted;
		}

		public void SetInverted(bool value)
		{
			inverted = value;
		}

		public void Run()
		{
			// inverted selects per-byte maps; otherwise the whole pixel is scaled by brightness.
			if (GetInverted())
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
				int num = GetSourceOffset() + i * 3;
				uint num2 = GetSourceBytes()[num++];
				uint num3 = GetSourceBytes()[num++];
				uint num4 = GetSourceBytes()[num];
				// Each map is indexed by a raw byte, so it needs 256 entries. The third byte uses
				// greenMap, the second blueMap, the first alphaMap; results are cast to byte
				// unclamped.
				num4 = GetGreenMap()[num4];
				num3 = GetBlueMap()[num3];
				num2 = GetAlphaMap()[num2];
				num = GetDestOffset() + i * 3;
				GetDestBytes()[num++] = (byte)num2;
				GetDestBytes()[num++] = (byte)num3;
				GetDestBytes()[num] = (byte)num4;
			}
		}

		private void ApplyLumaMap()
		{
			for (int i = 0; i < GetPixelCount(); i++)
			{
				int num = GetSourceOffset() + i * 3;
				uint num2 = GetSourceBytes()[num++];
				uint num3 = GetSourceBytes()[num++];
				uint num4 = GetSourceBytes()[num];
				// Weights sum to 64, so luma stays within 0..255, and the +32 rounds. White gives
				// (64*255+32)>>6 = 255.
				uint num5 = (7 * num2 + 38 * num3 + 19 * num4 + 32) >> 6;
				uint num6 = GetRedMap()[num5];
				// Every channel is scaled by the same redMap[luma] factor; clamping stops the byte
				// cast from wrapping.
				num2 = (num6 * num2 * MathUtil.ReciprocalTable[num5]) >> 16;
				if (num2 > 255)
				{
					num2 = 255u;
				}
				num3 = (num6 * num3 * MathUtil.ReciprocalTable[num5]) >> 16;
				if (num3 > 255)
				{
					num3 = 255u;
				}
				num4 = (num6 * num4 * MathUtil.ReciprocalTable[num5]) >> 16;
				if (num4 > 255)
				{
					num4 = 255u;
				}
				num = GetDestOffset() + i * 3;
				GetDestBytes()[num++] = (byte)num2;
				GetDestBytes()[num++] = (byte)num3;
				GetDestBytes()[num] = (byte)num4;
			}
		}
	}
}
