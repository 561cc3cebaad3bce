using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Adds a second row of pixels, scaled by scale/255, to a source row, per channel and capped at
	/// 255: the adding twin of BlendFilter.
	/// </summary>
	internal sealed class RowAddTask : IRunnable
	{
		private byte[] source;
		private byte[] second;
		private byte[] dest;
		private int sourceOffset;
		private int secondOffset;
		private int destOffset;
		private int pixelCount;
		private uint scale;

		public void SetSource(byte[] value)
		{
			source = value;
		}

		public void SetSecond(byte[] value)
		{
			second = value;
		}

		public void SetDest(byte[] value)
		{
			dest = value;
		}

		public void SetSourceOffset(int value)
		{
			sourceOffset = value;
		}

		public void SetSecondOffset(int value)
		{
			secondOffset = value;
		}

		public void SetDestOffset(int value)
		{
			destOffset = value;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public void SetScale(uint value)
		{
			scale = value;
		}

		public void Run()
		{
			for (int i = 0; i < pixelCount * 3; i++)
			{
				// Scale 255 adds the second image as it is: 100 + 200 gives 255.
				uint sum = source[sourceOffset + i] + second[secondOffset + i] * scale / 255;
				dest[destOffset + i] = (byte)(sum > 255 ? 255 : sum);
			}
		}
	}
}
