/*
 * Runs one per-pixel pass over packed three-byte pixels, picked in Run by which delegates are set:
 * handing each pixel's channels to a sink, writing bytes produced by an index-based mapper, or
 * transforming each pixel's channels and writing them into dest. Every pass treats the first byte
 * of a pixel as blue, the second as green and the third as red, and steps three bytes per pixel
 * for pixelCount pixels. The buffers, offsets, count and a delegate must all be set through the
 * setters before Run.
 */
using System;
using App.Pipeline;

namespace ImageFilters
{
	internal sealed class ChannelMapper : IRunnable
	{
		private int sourceOffset;
		private int destOffset;
		private int stride;
		private byte[] source;
		private byte[] dest;
		private Func<int, int, int, ValueTuple<int, int, int>> rgbMapper;
		private Func<int, int, ValueTuple<int, int, int>> indexMapper;
		private Func<int, int, int, int, int, ValueTuple<int, int, int>> contextMapper;
		private Func<int, int, int, ValueTuple<float, float, float>> floatMapper;
		/// <summary>
		/// When set, the sink takes precedence over all other delegates; it receives red, green,
		/// blue, the pixel number and sourceOffset.
		/// </summary>
		private Action<int, int, int, int, int> sink;
		private int pixelCount;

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

		public int GetStride()
		{
			return stride;
		}

		public void SetStride(int value)
		{
			stride = value;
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

		public Func<int, int, int, ValueTuple<int, int, int>> GetRgbMapper()
		{
			return rgbMapper;
		}

		public void SetRgbMapper(Func<int, int, int, ValueTuple<int, int, int>> value)
		{
			rgbMapper = value;
		}

		public Func<int, int, ValueTuple<int, int, int>> GetIndexMapper()
		{
			return indexMapper;
		}

		public void SetIndexMapper(Func<int, int, ValueTuple<int, int, int>> value)
		{
			indexMapper = value;
		}

		public Func<int, int, int, int, int, ValueTuple<int, int, int>> GetContextMapper()
		{
			return contextMapper;
		}

		public void SetContextMapper(Func<int, int, int, int, int, ValueTuple<int, int, int>> value)
		{
			contextMapper = value;
		}

		public Func<int, int, int, ValueTuple<float, float, float>> GetFloatMapper()
		{
			return floatMapper;
		}

		public void SetFloatMapper(Func<int, int, int, ValueTuple<float, float, float>> value)
		{
			floatMapper = value;
		}

		public Action<int, int, int, int, int> GetSink()
		{
			return sink;
		}

		public void SetSink(Action<int, int, int, int, int> value)
		{
			sink = value;
		}

		public int GetPixelCount()
		{
			return pixelCount;
		}

		public void SetPixelCount(int value)
		{
			pixelCount = value;
		}

		public void Run()
		{
			// The sink is checked first and indexMapper second, so the three mapper delegates are
			// ignored while either of those is set.
			if (GetSink() != null)
			{
				EmitToSink();
			}
			else if (GetIndexMapper() != null)
			{
				WriteFromIndexMapper();
			}
			else
			{
				MapPixels();
			}
		}

		private void WriteFromIndexMapper()
		{
			for (int i = 0; i < GetPixelCount(); i++)
			{
				int index = GetDestOffset() + i * 3;
				// The mapper sees only the pixel number and sourceOffset, never the pixel bytes;
				// Item3 lands in the first byte and Item1 in the third.
				ValueTuple<int, int, int> mapped = GetIndexMapper()(i, GetSourceOffset());
				GetSource()[index++] = (byte)mapped.Item3;
				GetSource()[index++] = (byte)mapped.Item2;
				GetSource()[index] = (byte)mapped.Item1;
			}
		}

		private void EmitToSink()
		{
			for (int i = 0; i < GetPixelCount(); i++)
			{
				int index = GetDestOffset() + i * 3;
				int blue = GetSource()[index];
				int green = GetSource()[index + 1];
				int red = GetSource()[index + 2];
				GetSink()(red, green, blue, i, GetSourceOffset());
			}
		}

		private void MapPixels()
		{
			for (int i = 0; i < GetPixelCount(); i++)
			{
				int index = GetDestOffset() + i * 3;
				int blue = GetSource()[index];
				int green = GetSource()[index + 1];
				int red = GetSource()[index + 2];
				int newRed;
				int newGreen;
				int newBlue;
				// rgbMapper takes precedence over floatMapper, and contextMapper is called only
				// when both are null, so it must be set in that case or the call throws.
				if (GetRgbMapper() != null)
				{
					ValueTuple<int, int, int> mapped = GetRgbMapper()(red, green, blue);
					newRed = mapped.Item1;
					newGreen = mapped.Item2;
					newBlue = mapped.Item3;
				}
				else if (GetFloatMapper() != null)
				{
					ValueTuple<float, float, float> mapped = GetFloatMapper()(red, green, blue);
					// The casts truncate toward zero, so 12.9 becomes 12 and -0.7 becomes 0.
					newRed = (int)mapped.Item1;
					newGreen = (int)mapped.Item2;
					newBlue = (int)mapped.Item3;
				}
				else
				{
					ValueTuple<int, int, int> mapped = GetContextMapper()(red, green, blue, i, GetSourceOffset());
					newRed = mapped.Item1;
					newGreen = mapped.Item2;
					newBlue = mapped.Item3;
				}
				index = GetStride() + i * 3;
				// Results are not clamped before the byte casts, so mappers must return values in
				// 0..255; a result of 256 would be stored as 0.
				GetDest()[index++] = (byte)newBlue;
				GetDest()[index++] = (byte)newGreen;
				GetDest()[index] = (byte)newRed;
			}
		}
	}
}
