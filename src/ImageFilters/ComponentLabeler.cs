/*
 * Labels the nonzero mask pixels row by row. Each pixel gets the smallest positive label among its
 * left, above-left, above and above-right neighbours, or a fresh label from nextLabel when none of
 * those neighbours is set in the mask. Neighbour labels are passed to the sets object through
 * Store, and fresh labels through Assign. Mask positions are shifted by one row and one column, so
 * pixel (row i, column j) sits at mask index (i + 1) * stride + j + 1, while labels uses rows of
 * length width, counted from labelOffset.
 */
using App.Pipeline;

namespace ImageFilters
{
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
			int[] maskedNeighbours = new int[4];
			int[] neighbourLabels = new int[4];
			// These offsets follow the order of maskNeighbours: left, above-left, above,
			// above-right. With width 10, the pixel at label index 23 reads indexes 22, 12, 13 and
			// 14.
			int[] labelOffsets = new int[4]
			{
				-1,
				-GetWidth() - 1,
				-GetWidth(),
				-GetWidth() + 1
			};
			// Rows run top-down and columns left-to-right, so the left and upper neighbours were
			// labelled earlier in this pass, or before it in the case of the row above firstRow.
			for (int i = GetFirstRow(); i <= GetLastRow(); i++)
			{
				int maskRowAbove = i * GetStride();
				int labelRow = GetLabelOffset() + i;
				for (int j = 0; j < GetWidth(); j++)
				{
					if (GetMask()[(i + 1) * GetStride() + j + 1] == 0)
					{
						continue;
					}
					int maskedCount = 0;
					int labelCount = 0;
					int smallestLabel = int.MaxValue;
					int[] maskNeighbours = new int[4]
					{
						GetMask()[j + maskRowAbove + GetStride()],
						GetMask()[j + maskRowAbove],
						GetMask()[j + maskRowAbove + 1],
						GetMask()[j + maskRowAbove + 2]
					};
					for (int k = 0; k < maskNeighbours.Length; k++)
					{
						if (maskNeighbours[k] <= 0)
						{
							continue;
						}
						maskedNeighbours[maskedCount++] = maskNeighbours[k];
						int label = GetLabels()[j + labelRow * GetWidth() + labelOffsets[k]];
						if (label <= 0)
						{
							continue;
						}
						neighbourLabels[labelCount++] = label;
						if (label < smallestLabel)
						{
							smallestLabel = label;
						}
					}
					if (maskedCount == 0)
					{
						GetSets().Assign(GetNextLabel());
						GetLabels()[j + labelRow * GetWidth()] = GetNextLabel();
						// nextLabel stops growing at maxLabels, so once that value is reached
						// every later fresh component also gets the label maxLabels.
						if (GetNextLabel() < GetMaxLabels())
						{
							SetNextLabel(GetNextLabel() + 1);
						}
						continue;
					}
					GetLabels()[j + labelRow * GetWidth()] = smallestLabel;
					for (int l = 0; l < maskedCount; l++)
					{
						GetSets().Store(smallestLabel, neighbourLabels[l]);
					}
				}
			}
		}
	}
}
