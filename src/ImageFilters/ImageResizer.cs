/*
 * Produces one destination line of TargetWidth 3-byte pixels for a resize, choosing the sampling
 * method from Mode. Output pixel x maps to source position x * Scale. Nearest-neighbour and
 * bilinear read source rows at SourceOffset, with SecondOffset as the second row for bilinear. The
 * kernel path reads a square neighbourhood around row CenterY through RowIndices. Every path
 * writes bytes in the same order it reads them, starting at DestOffset.
 */
using System.Drawing.Imaging;
using App.Pipeline;
using RenveFen.Imaging;

namespace ImageFilters
{
	internal sealed class ImageResizer : IRunnable
	{
		public int SourceOffset { get; set; }
		/// <summary>
		/// Byte offset of each source row, indexed by row number; only the kernel path reads it.
		/// </summary>
		public int[] RowIndices { get; set; }
		public int SecondOffset { get; set; }
		public int SourceWidth { get; set; }
		public int DestOffset { get; set; }
		public byte[] SourcePixels { get; set; }
		public byte[] DestPixels { get; set; }
		public int TargetWidth { get; set; }
		public float Scale { get; set; }
		public float[] WeightsX { get; set; }
		public float[] WeightsY { get; set; }
		public float FractionX { get; set; }
		public float FractionY { get; set; }
		public ResizeInterpolation Mode { get; set; }
		/// <summary>
		/// KernelSize by KernelSize integer weights stored row by row.
		/// </summary>
		public int[] KernelWeights { get; set; }
		public int KernelSize { get; set; }
		public int CenterY { get; set; }
		public int SourceHeight { get; set; }
		public ImageSource Source { get; set; }

		public void Run()
		{
			// Any Mode other than the two named values falls through to the kernel-weighted
			// render.
			if (this.Mode == ResizeInterpolation.NearestNeighbour)
			{
				DoNearestRender();
			}
			else if (this.Mode == ResizeInterpolation.Bilinear)
			{
				DoLinearRender();
			}
			else
			{
				DoBicubicRender();
			}
		}
		private void DoBicubicRender()
		{
			// half is the kernel radius; with KernelSize 5 it is 2, which covers offsets -2 to 2.
			int half = this.KernelSize / 2;
			for (int loopY = 0; loopY < this.TargetWidth; loopY++)
			{
				// Adding 0.5 before truncating rounds to the nearest pixel: with Scale 1.5, output
				// 3 gives 4.5 + 0.5 = 5.0, so source column 5.
				int sourceImageX = (int)(loopY * this.Scale + 0.5f);
				sourceImageX = (sourceImageX >= this.SourceWidth) ? this.SourceWidth - 1 : sourceImageX;

				// The window is clipped to the image, so fewer kernel taps are summed near the
				// edges.
				int startY = (this.CenterY - half < 0) ? 0 : this.CenterY - half;
				int endY = (this.CenterY + half >= this.SourceHeight) ? this.SourceHeight - 1 : this.CenterY + half;

				int startX = (sourceImageX - half < 0) ? 0 : sourceImageX - half;
				int endX = (sourceImageX + half >= this.SourceWidth) ? this.SourceWidth - 1 : sourceImageX + half;


				int sumB = 0;
				int sumG = 0;
				int sumR = 0;
				int weightSum = 0;

				for (int imageY = startY; imageY <= endY; imageY++)
				{
					int baseAddr = this.RowIndices[imageY];
					for (int imageX = startX; imageX <= endX; imageX++)
					{
						// Row-major index into the kernel, centred on (CenterY, sourceImageX);
						// clipping keeps both offsets within 0 to KernelSize - 1.
						int kAddr = ((imageY - this.CenterY + half) * this.KernelSize + (imageX - sourceImageX + half));
						int weight = this.KernelWeights[kAddr];

						// Byte 2 feeds sumR and byte 0 feeds sumB, and they are written back to
						// those same positions below.
						sumR += weight * this.SourcePixels[baseAddr + imageX * 3 + 2];
						sumG += weight * this.SourcePixels[baseAddr + imageX * 3 + 1];
						sumB += weight * this.SourcePixels[baseAddr + imageX * 3 + 0];

						weightSum += weight;
					}
				}
				int targetArrayAddr = loopY * 3;

				// Dividing by the sum of the weights actually used renormalises a clipped window;
				// that sum must not be zero, since integer division by zero throws.
				this.DestPixels[targetArrayAddr + this.DestOffset] = (byte)(sumB / weightSum);
				this.DestPixels[targetArrayAddr + 1 + this.DestOffset] = (byte)(sumG / weightSum);
				this.DestPixels[targetArrayAddr + 2 + this.DestOffset] = (byte)(sumR / weightSum);
			}
		}

		private void DoNearestRender()
		{
			// Compute the new image
			for (int loopY = 0; loopY < this.TargetWidth; loopY++)
			{
				// Rounds as the kernel path does. The index then becomes a byte offset: with
				// SourceWidth 10, an index of 10 or more clamps to 27, the last pixel's offset.
				int sourceY = (int)(loopY * this.Scale + 0.5f);

				sourceY = (sourceY >= this.SourceWidth) ? ((this.SourceWidth - 1) * 3) : (sourceY * 3);

				this.DestPixels[(loopY * 3) + this.DestOffset] = this.SourcePixels[sourceY + this.SourceOffset];
				this.DestPixels[(loopY * 3) + 1 + this.DestOffset] = this.SourcePixels[sourceY + 1 + this.SourceOffset];
				this.DestPixels[(loopY * 3) + 2 + this.DestOffset] = this.SourcePixels[sourceY + 2 + this.SourceOffset];
			}
		}

		private void DoLinearRender()
		{
			for (int loopY = 0; loopY < this.TargetWidth; loopY++)
			{
				// Truncating rather than rounding picks the left of the two horizontal neighbours,
				// then converts it to a byte offset.
				int sourceX = (int)(loopY * this.Scale) * 3;
				int dstOffset = loopY * 3;

				// The right neighbour is 3 bytes further on, unless the position is at or past the
				// last pixel; there the offset is 0 and both samples come from the same pixel.
				int sourceAddr1 = (loopY * this.Scale) < this.SourceWidth - 1 ? 3 : 0;

				int sPtr1 = sourceX + this.SourceOffset;
				int sPtr2 = sourceAddr1 + sourceX + this.SourceOffset;

				// SecondOffset supplies the other row of the 2x2 neighbourhood, so sPtr3 and sPtr4
				// mirror sPtr1 and sPtr2 on that row.
				int sPtr3 = sourceX + this.SecondOffset;
				int sPtr4 = sourceAddr1 + sourceX + this.SecondOffset;

				// Left samples use WeightsX and right samples use WeightsY. The first row is
				// scaled by FractionX and the second by FractionY.
				float dx1 = this.WeightsX[loopY] * this.FractionX;
				float dx2 = this.WeightsY[loopY] * this.FractionX;

				float dy1 = this.WeightsX[loopY] * this.FractionY;
				float dy2 = this.WeightsY[loopY] * this.FractionY;

				// Runs once per byte of the pixel. Sums above 255 are clamped, and the cast drops
				// any fraction.
				for (int i = 0; i < 3; i++)
				{
					// extract RGB data from each of the four pixels
					byte A = this.SourcePixels[sPtr1 + i];
					int B = this.SourcePixels[sPtr2 + i];
					int C = this.SourcePixels[sPtr3 + i];
					int D = this.SourcePixels[sPtr4 + i];

					// calculate weighted average

					int AverageMap = (int)(A * dx1 + B * dx2 + C * dy1 + D * dy2);

					// copy map data to destination image
					this.DestPixels[dstOffset + this.DestOffset + i] = (byte)((AverageMap > 255) ? 255 : AverageMap);
				}
			}
		}
	}
}
