using App.Pipeline;

namespace ImageFilters
{
	/// <summary>
	/// Labels 8-connected mask pixels in rows firstRow..lastRow, joining each pixel to labels on
	/// its left and on the row above.
	/// </summary>
	internal sealed class ComponentLabeler : IRunnable
	{
		private int[] labels;
		private int labelOffset;
		private short[] mask;
		private int stride;
		private int firstRow;
		private int lastRow;
		private int width;
		private IValueSource sets;
		private int nextLabel;
		private int maxLabels;

		public int[] GetLabels()
		{
			return labels;
		}

		public void SetLabels(int[] value)
		{
			labels = value;
		}

		public int GetLabelOffset()
		{
			return labelOffset;
		}

		public void SetLabelOffset(int value)
		{
			labelOffset = value;
		}

		public short[] GetMask()
		{
			return mask;
		}

		public void SetMask(short[] value)
		{
			mask = value;
		}

		public int GetStride()
		{
			return stride;
		}

		public void SetStride(int value)
		{
			stride = value;
		}

		public int GetFirstRow()
		{
			return firstRow;
		}

		public void SetFirstRow(int value)
		{
			firstRow = value;
		}

		public int GetLastRow()
		{
			return lastRow;
		}

		public void SetLastRow(int value)
		{
			lastRow = value;
		}

		public int GetWidth()
		{
			return width;
		}

		public void SetWidth(int value)
		{
			width = value;
		}

		public IValueSource GetSets()
		{
			return sets;
		}

		public void SetSets(IValueSource value)
		{
			sets = value;
		}

		public int GetNextLabel()
		{
			return nextLabel;
		}

		public void SetNextLabel(int value)
		{
			nextLabel = value;
		}

		public int GetMaxLabels()
		{
			return maxLabels;
		}

		public void SetMaxLabels(int value)
		{
			maxLabels = value;
		}

		public void Run()
		{
			int[] array = new int[4];
			int[] array2 = new int[4];
			// Label offsets for left, above-left, above and above-right, in the same order as the
			// mask neighbours below.
			int[] array3 = new int[4]
			{
				-1,
				-GetWidth() - 1,
				-GetWidth(),
				-GetWidth() + 1
			};
			for (int i = GetFirstRow(); i <= GetLastRow(); i++)
			{
				int num = i * GetStride();
				int num2 = GetLabelOffset() + i;
				for (int j = 0; j < GetWidth(); j++)
				{
					// mask has a one-pixel border: pixel (i, j) sits at (i+1)*stride + j + 1. The
					// border must be zero, or labels from outside the row are read.
					if (GetMask()[(i + 1) * GetStride() + j + 1] == 0)
					{
						continue;
					}
					int num3 = 0;
					int num4 = 0;
					int num5 = int.MaxValue;
					int[] array4 = new int[4]
					{
						GetMask()[j + num + GetStride()],
						GetMask()[j + num],
						GetMask()[j + num + 1],
						GetMask()[j + num + 2]
					};
					for (int k = 0; k < array4.Length; k++)
					{
						if (array4[k] <= 0)
						{
							continue;
						}
						array[num3++] = array4[k];
						// labels has no border; the current row is labelOffset + i, with width
						// entries per row.
						int num6 = GetLabels()[j + num2 * GetWidth() + array3[k]];
						if (num6 <= 0)
						{
							continue;
						}
						array2[num4++] = num6;
						if (num6 < num5)
						{
							num5 = num6;
						}
					}
					if (num3 == 0)
					{
						GetSets().Assign(GetNextLabel());
						GetLabels()[j + num2 * GetWidth()] = GetNextLabel();
						// Once nextLabel reaches maxLabels it stops growing, so every later new
						// component shares that label.
						if (GetNextLabel() < GetMaxLabels())
						{
							int value = GetNextLabel() + 1;
							SetNextLabel(value);
						}
						continue;
					}
					// The smallest neighbour label wins.
					GetLabels()[j + num2 * GetWidth()] = num5;
					for (int l = 0; l < num3; l++)
					{
						int x = array2[l];
						GetSets().Store(num5, x);
					}
				}
			}
		}
	}
}
