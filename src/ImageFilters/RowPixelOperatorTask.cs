using System;
using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Calls a caller's action or function with each pixel's intensity, x and y. The function's
	/// result, clamped to 0..255, is the pixel's new intensity: the channels are scaled by new/old
	/// intensity into dest, as NeighborhoodFilter and PaletteEffect do. The action writes nothing.
	/// </summary>
	internal sealed class RowPixelOperatorTask : IRunnable
	{
		private int row;
		private byte[] source;
		private int sourceOffset;
		private byte[] dest;
		private int destOffset;
		private int pixelCount;
		private Action<int, int, int> action;
		private Func<int, int, int, int> func;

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

		public void SetAction(Action<int, int, int> value)
		{
			action = value;
		}

		public void SetFunc(Func<int, int, int, int> value)
		{
			func = value;
		}

		public void Run()
		{
			for (int i = 0; i < pixelCount; i++)
			{
				int index = sourceOffset + i * 3;
				uint blue = source[index];
				uint green = source[index + 1];
				uint red = source[index + 2];
				uint intensity = (7 * blue + 38 * green + 19 * red + 32) >> 6;
				if (func == null)
				{
					action((int)intensity, i, row);
					continue;
				}
				uint level = (uint)MathUtil.Clamp(func((int)intensity, i, row), 0, 255);
				index = destOffset + i * 3;
				dest[index] = Scale(blue, level, intensity);
				dest[index + 1] = Scale(green, level, intensity);
				dest[index + 2] = Scale(red, level, intensity);
			}
		}

		private static byte Scale(uint channel, uint level, uint intensity)
		{
			uint value = (level * channel * MathUtil.ReciprocalTable[intensity]) >> 16;
			return (byte)(value > 255 ? 255 : value);
		}
	}
}
