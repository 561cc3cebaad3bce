/*
 * Six row-at-a-time image workers share one pattern: a caller fills each object through its setter
 * pairs and then calls Run, which reads packed pixels from a source array and writes results at a
 * given offset in a target. RGB buffers use three bytes per pixel, and the per-pixel neighbourhood
 * and intensity planes use one byte per pixel. Row offsets, window centres and output offsets are
 * plain fields, so they must be set before Run; none of the Run methods checks them. Most workers
 * write one output row per call, while the histogram worker merges its counts into an array that
 * several instances may share.
 */
using System;
using System.Runtime.CompilerServices;
using App.Pipeline;
using RenveFen.Imaging;

namespace ImageFilters
{
    /// <summary>
    /// Fills one output row by pulling each pixel from a radially distorted position in the source
    /// image, using either nearest-neighbour or bilinear sampling.
    /// </summary>
    internal sealed class RadialWarpFilter : IRunnable
    {
        public float Amount;
        /// <summary>
        /// Cubic and Linear are the coefficients of the distortion polynomial applied to the
        /// normalised radius in both sampling paths.
        /// </summary>
        public float Cubic;
        public float Offset;
        public float Linear;
        /// <summary>
        /// Width and Height bound the source coordinates; a sample whose integer position falls
        /// outside them is written as black.
        /// </summary>
        public int Width;
        public int Height;
        /// <summary>
        /// Divides offsets from the centre before the polynomial and multiplies them back
        /// afterwards, so Cubic acts on radii measured in units of Scale pixels. With Scale 100, a
        /// pixel 50 px right of the centre has dx 0.5.
        /// </summary>
        public int Scale;
        /// <summary>
        /// CenterX and CenterY are the distortion centre, in pixels of both the output row and the
        /// source image.
        /// </summary>
        public float CenterX;
        public float CenterY;
        /// <summary>
        /// Only NearestNeighbour is tested for; every other value selects bilinear sampling.
        /// </summary>
        private Interpolation sampler;
        private ImageSource source;
        /// <summary>
        /// Byte index in the target array where the first pixel of this row is written; each later
        /// column adds 3.
        /// </summary>
        private int outputOffset;
        /// <summary>
        /// Maps a source row y to the byte index of that row's first pixel in the source array, so
        /// rows may be padded or stored out of order.
        /// </summary>
        private int[] rowOffsets;
        /// <summary>
        /// The output y coordinate shared by every pixel processed in one Run call.
        /// </summary>
        private int row;
        private byte[] sourcePixels;
        private byte[] targetPixels;
        /// <summary>
        /// Number of output columns to fill; the column is the loop index, so output always starts
        /// at x = 0.
        /// </summary>
        private int pixelCount;

        public Interpolation GetSampler()
        {
            return sampler;
        }

        public void SetSampler(Interpolation value)
        {
            sampler = value;
        }

        public ImageSource GetSource()
        {
            return source;
        }

        public void SetSource(ImageSource value)
        {
            source = value;
        }

        public int GetOutputOffset()
        {
            return outputOffset;
        }

        public void SetOutputOffset(int value)
        {
            outputOffset = value;
        }

        public int[] GetRowOffsets()
        {
            return rowOffsets;
        }

        public void SetRowOffsets(int[] value)
        {
            rowOffsets = value;
        }

        public int GetRow()
        {
            return row;
        }

        public void SetRow(int value)
        {
            row = value;
        }

        public byte[] GetSourcePixels()
        {
            return sourcePixels;
        }

        public void SetSourcePixels(byte[] value)
        {
            sourcePixels = value;
        }

        public byte[] GetTargetPixels()
        {
            return targetPixels;
        }

        public void SetTargetPixels(byte[] value)
        {
            targetPixels = value;
        }

        public int GetPixelCount()
        {
            return pixelCount;
        }

        public void SetPixelCount(int value)
        {
            pixelCount = value;
        }

        /// <summary>
        /// The sampler is chosen per Run call; any value other than NearestNeighbour takes the
        /// bilinear path.
        /// </summary>
        public void Run()
        {
            if (GetSampler() == Interpolation.NearestNeighbour)
            {
                RunNearest();
            }
            else
            {
                RunBilinear();
            }
        }

        /// <summary>
        /// Maps each output pixel back into the source and blends the 2×2 block at the truncated
        /// source position, weighting each corner by its distance from the fractional position.
        /// </summary>
        private void RunBilinear()
        {
            int currentRow = GetRow();
            for (int index = 0; index < GetPixelCount(); index++)
            {
                int column = index;
                int target = GetOutputOffset() + index * 3;
                // The two offsets are normalised by Scale and shared by the radius and by the
                // final source position.
                float dx = (column - CenterX) / Scale;
                float dy = (currentRow - CenterY) / Scale;
                float radius = (float)System.Math.Sqrt((double)(dx * dx + dy * dy));
                // The distorted radius is (Cubic·r² + Linear)·r, so the factor r / distorted is
                // 1 / |Cubic·r² + Linear|, taken in that form so the centre (r = 0) maps to itself.
                // With Cubic 0 and Linear 1 the mapping is the identity; with Linear 0.5 the factor
                // is 2, so a pixel 10 px from the centre samples 20 px out. Abs keeps the sample on
                // the same side of the centre when the polynomial turns negative.
                float factor = (float)System.Math.Abs(1f / (Cubic * radius * radius + Linear));
                // Scaling the offset by the factor and undoing the normalisation gives the source
                // position. With factor 2 and Scale 100, dx 0.5 lands 100 px from the centre.
                float sourceX = CenterX + dx * factor * Scale;
                float sourceY = CenterY + dy * factor * Scale;
                // On the last column or row the step is 0, so the right or lower neighbour repeats
                // the same pixel and the read stays inside the image. The vertical step counts
                // rows because it indexes the row offset table, while the horizontal step counts
                // bytes.
                int stepX = ((int)sourceX < Width - 1) ? 3 : 0;
                int stepY = ((int)sourceY < Height - 1) ? 1 : 0;
                // The fractions are the distances past the truncated coordinate, and their
                // complements weight the near side.
                float fractionX = sourceX - (int)sourceX;
                float inverseX = 1f - fractionX;
                float fractionY = sourceY - (int)sourceY;
                float inverseY = 1f - fractionY;
                // The four weights sum to 1. For a source position (10.25, 4.5) they are 0.375
                // top-left, 0.125 top-right, 0.375 bottom-left and 0.125 bottom-right.
                float weightTopLeft = inverseX * inverseY;
                float weightTopRight = fractionX * inverseY;
                float weightBottomLeft = inverseX * fractionY;
                float weightBottomRight = fractionX * fractionY;
                int x0 = (int)sourceX;
                int y0 = (int)sourceY;

                // Only the top-left corner is range-checked; the step values above keep the other
                // three corners inside the image.
                if (x0 >= 0 && y0 >= 0 && x0 < Width && y0 < Height)
                {
                    int sourceIndex = GetRowOffsets()[y0] + x0 * 3;
                    int topLeft0 = GetSourcePixels()[sourceIndex];
                    int topLeft1 = GetSourcePixels()[sourceIndex + 1];
                    int topLeft2 = GetSourcePixels()[sourceIndex + 2];
                    sourceIndex += stepX;
                    int topRight0 = GetSourcePixels()[sourceIndex];
                    int topRight1 = GetSourcePixels()[sourceIndex + 1];
                    int topRight2 = GetSourcePixels()[sourceIndex + 2];
                    // Starts again from the left column of the lower row, because the row offset
                    // table allows rows that are not evenly spaced.
                    sourceIndex = GetRowOffsets()[y0 + stepY] + x0 * 3;
                    int bottomLeft0 = GetSourcePixels()[sourceIndex];
                    int bottomLeft1 = GetSourcePixels()[sourceIndex + 1];
                    int bottomLeft2 = GetSourcePixels()[sourceIndex + 2];
                    sourceIndex += stepX;
                    int bottomRight0 = GetSourcePixels()[sourceIndex];
                    int bottomRight1 = GetSourcePixels()[sourceIndex + 1];
                    int bottomRight2 = GetSourcePixels()[sourceIndex + 2];
                    // Each channel is blended on its own, and the cast truncates toward zero, so
                    // 200.9 becomes 200.
                    GetTargetPixels()[target++] = (byte)(topLeft0 * weightTopLeft + topRight0 * weightTopRight + bottomLeft0 * weightBottomLeft + bottomRight0 * weightBottomRight);
                    GetTargetPixels()[target++] = (byte)(topLeft1 * weightTopLeft + topRight1 * weightTopRight + bottomLeft1 * weightBottomLeft + bottomRight1 * weightBottomRight);
                    GetTargetPixels()[target] = (byte)(topLeft2 * weightTopLeft + topRight2 * weightTopRight + bottomLeft2 * weightBottomLeft + bottomRight2 * weightBottomRight);
                }
                else
                {
                    // Source positions outside the image produce a black pixel rather than a
                    // clamped edge colour.
                    GetTargetPixels()[target++] = 0;
                    GetTargetPixels()[target++] = 0;
                    GetTargetPixels()[target] = 0;
                }
            }
        }

        /// <summary>
        /// Maps each output pixel back into the source exactly as the bilinear path does, then
        /// copies the single nearest source pixel.
        /// </summary>
        private void RunNearest()
        {
            int currentRow = GetRow();
            for (int index = 0; index < GetPixelCount(); index++)
            {
                int column = index;
                int target = GetOutputOffset() + index * 3;
                float dx = (column - CenterX) / Scale;
                float dy = (currentRow - CenterY) / Scale;
                float radius = (float)System.Math.Sqrt((double)(dx * dx + dy * dy));
                float factor = (float)System.Math.Abs(1f / (Cubic * radius * radius + Linear));
                float sourceX = CenterX + dx * factor * Scale;
                float sourceY = CenterY + dy * factor * Scale;
                // Adding 0.5 before truncating rounds non-negative coordinates to the nearest
                // pixel, so 10.6 picks column 11 and 10.4 picks column 10.
                int x = (int)(sourceX + 0.5f);
                int y = (int)(sourceY + 0.5f);

                if (x >= 0 && y >= 0 && x < Width && y < Height)
                {
                    int sourceIndex = GetRowOffsets()[y] + x * 3;
                    GetTargetPixels()[target++] = GetSourcePixels()[sourceIndex++];
                    GetTargetPixels()[target++] = GetSourcePixels()[sourceIndex++];
                    GetTargetPixels()[target] = GetSourcePixels()[sourceIndex];
                }
                else
                {
                    GetTargetPixels()[target++] = 0;
                    GetTargetPixels()[target++] = 0;
                    GetTargetPixels()[target] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Applies an integer kernel to a one-byte-per-pixel input around a single input row and writes
    /// either a clamped grey pixel or the raw sum for each output column.
    /// </summary>
    internal sealed class ConvolutionFilter : IRunnable
    {
        private int outputOffset;
        private byte[] outputPixels;
        private int[] outputValues;
        private int rowCount;
        /// <summary>
        /// Row-major weights of KernelWidth × KernelHeight entries, indexed relative to the
        /// top-left of the window.
        /// </summary>
        private int[] kernel;
        /// <summary>
        /// The input row the kernel is centred on. The window reads rows KernelCenterY − half to
        /// KernelCenterY + half, so those rows must exist in the input.
        /// </summary>
        private int kernelCenterY;
        private int bias;
        private byte[] inputPixels;
        /// <summary>
        /// Length of one input row in values. It is larger than RowCount by the horizontal padding
        /// that keeps the window inside the row.
        /// </summary>
        private int inputStride;
        private int kernelWidth;
        private int kernelHeight;
        /// <summary>
        /// Chooses how negative sums are handled when grey pixels are written.
        /// </summary>
        private bool inverted;
        /// <summary>
        /// Multiplier for negative sums. Run sets it before every pass, and WriteGray reads it.
        /// </summary>
        private int negativeFactor;

        public int GetOutputOffset()
        {
            return outputOffset;
        }

        public void SetOutputOffset(int value)
        {
            outputOffset = value;
        }

        public byte[] GetOutputPixels()
        {
            return outputPixels;
        }

        public void SetOutputPixels(byte[] value)
        {
            outputPixels = value;
        }

        public int[] GetOutputValues()
        {
            return outputValues;
        }

        public void SetOutputValues(int[] value)
        {
            outputValues = value;
        }

        public int GetRowCount()
        {
            return rowCount;
        }

        public void SetRowCount(int value)
        {
            rowCount = value;
        }

        public int[] GetKernel()
        {
            return kernel;
        }

        public void SetKernel(int[] value)
        {
            kernel = value;
        }

        public int GetKernelCenterY()
        {
            return kernelCenterY;
        }

        public void SetKernelCenterY(int value)
        {
            kernelCenterY = value;
        }

        public int GetBias()
        {
            return bias;
        }

        public void SetBias(int value)
        {
            bias = value;
        }

        public byte[] GetInputPixels()
        {
            return inputPixels;
        }

        public void SetInputPixels(byte[] value)
        {
            inputPixels = value;
        }

        public int GetInputStride()
        {
            return inputStride;
        }

        public void SetInputStride(int value)
        {
            inputStride = value;
        }

        public int GetKernelWidth()
        {
            return kernelWidth;
        }

        public void SetKernelWidth(int value)
        {
            kernelWidth = value;
        }

        public int GetKernelHeight()
        {
            return kernelHeight;
        }

        public void SetKernelHeight(int value)
        {
            kernelHeight = value;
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
            // Without inversion a negative sum is negated to its magnitude, so −40 becomes 40.
            // With inversion it is multiplied by 0, so −40 becomes 0.
            negativeFactor = GetInverted() ? 0 : -1;
            Convolve();
        }

        private void Convolve()
        {
            Action<int, int> write;

            // A byte output array selects three-channel grey pixels with clamping. Otherwise each
            // raw sum goes into the int array, with no clamping.
            if (GetOutputPixels() != null)
            {
                write = WriteGray;
            }
            else
            {
                write = WriteValue;
            }

            // The window spans 2·half + 1 cells in each direction, which matches the kernel's size
            // only when its width and height are odd.
            int halfWidth = GetKernelWidth() / 2;
            int halfHeight = GetKernelHeight() / 2;
            for (int column = 0; column < GetRowCount(); column++)
            {
                // The input carries (InputStride − RowCount)/2 extra columns on each side, so output
                // column c is centred on input column c + that padding, whatever the kernel's width,
                // and the window is never clipped.
                int center = column + (GetInputStride() - GetRowCount()) / 2;
                int left = center - halfWidth;
                int right = center + halfWidth;
                // top and bottom are absolute input rows; the window is never clipped vertically,
                // so KernelCenterY must be at least halfHeight.
                int top = GetKernelCenterY() - halfHeight;
                int bottom = GetKernelCenterY() + halfHeight;
                int sum = 0;

                for (int y = top; y <= bottom; y++)
                {
                    int rowStart = y * GetInputStride();
                    for (int x = left; x <= right; x++)
                    {
                        // Converts the absolute input cell back to a kernel cell. For a 3×3
                        // kernel, the top-left cell of the window gives index 0, the centre gives
                        // 4 and the bottom-right gives 8.
                        int kernelIndex = (y - GetKernelCenterY() + halfHeight) * GetKernelWidth() + (x - center + halfWidth);
                        int weight = GetKernel()[kernelIndex];
                        sum += weight * GetInputPixels()[rowStart + x];
                    }
                }

                // The write delegate is chosen once per row, so the inner loops carry no branch on
                // the output kind.
                write(column, sum);
            }
        }

        /// <summary>
        /// Turns a sum into a grey RGB pixel by handling negatives, capping at 255 and writing the
        /// same value to all three channels.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void WriteGray(int index, int value)
        {
            int target = GetOutputOffset() + index * 3;
            int first = 0;
            int second = 0;
            int third = 0;

            // Only negative sums are affected, and the result depends on negativeFactor, so Run
            // must have been called first.
            if (value < 0)
            {
                value *= negativeFactor;
            }

            // Only the upper bound is capped here; negatives were already made zero or positive.
            if (value > 255)
            {
                value = 255;
            }

            first = value;
            second = value;
            third = value;
            GetOutputPixels()[target++] = (byte)first;
            GetOutputPixels()[target++] = (byte)second;
            GetOutputPixels()[target] = (byte)third;
        }

        /// <summary>
        /// Writes one int per column, so for this output OutputOffset counts ints, not bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void WriteValue(int index, int value)
        {
            int target = GetOutputOffset() + index;
            GetOutputValues()[target] = value;
        }
    }

    /// <summary>
    /// For each pixel of one row, looks through a mask window for the masked neighbour with the
    /// lowest weighted intensity and copies that neighbour's colour.
    /// </summary>
    internal sealed class MaskedNearestFill : IRunnable
    {
        private byte[] sourcePixels;
        private ImageSource input;
        private int height;
        private int width;
        private int centerY;
        /// <summary>
        /// Locates rows in the RGB source, while Stride locates rows in the separate one-byte
        /// intensity plane.
        /// </summary>
        private int[] rowOffsets;
        private int outputOffset;
        private byte[] outputPixels;
        private byte[] intensities;
        private int stride;
        /// <summary>
        /// Row-major weights of MaskWidth × MaskHeight; cells with weight 0 are ignored, and
        /// nonzero weights scale the intensity before comparison.
        /// </summary>
        private int[] mask;
        private int maskWidth;
        private int maskHeight;

        public byte[] GetSourcePixels()
        {
            return sourcePixels;
        }

        public void SetSourcePixels(byte[] value)
        {
            sourcePixels = value;
        }

        public ImageSource GetInput()
        {
            return input;
        }

        public void SetInput(ImageSource value)
        {
            input = value;
        }

        public int GetHeight()
        {
            return height;
        }

        public void SetHeight(int value)
        {
            height = value;
        }

        public int GetWidth()
        {
            return width;
        }

        public void SetWidth(int value)
        {
            width = value;
        }

        public int GetCenterY()
        {
            return centerY;
        }

        public void SetCenterY(int value)
        {
            centerY = value;
        }

        public int[] GetRowOffsets()
        {
            return rowOffsets;
        }

        public void SetRowOffsets(int[] value)
        {
            rowOffsets = value;
        }

        public int GetOutputOffset()
        {
            return outputOffset;
        }

        public void SetOutputOffset(int value)
        {
            outputOffset = value;
        }

        public byte[] GetOutputPixels()
        {
            return outputPixels;
        }

        public void SetOutputPixels(byte[] value)
        {
            outputPixels = value;
        }

        public byte[] GetIntensities()
        {
            return intensities;
        }

        public void SetIntensities(byte[] value)
        {
            intensities = value;
        }

        public int GetStride()
        {
            return stride;
        }

        public void SetStride(int value)
        {
            stride = value;
        }

        public int[] GetMask()
        {
            return mask;
        }

        public void SetMask(int[] value)
        {
            mask = value;
        }

        public int GetMaskWidth()
        {
            return maskWidth;
        }

        public void SetMaskWidth(int value)
        {
            maskWidth = value;
        }

        public int GetMaskHeight()
        {
            return maskHeight;
        }

        public void SetMaskHeight(int value)
        {
            maskHeight = value;
        }

        public void Run()
        {
            Fill();
        }

        /// <summary>
        /// Each column's window is clipped to the image. Scores are compared across the window, and
        /// the winning cell's RGB triple is copied to the output column.
        /// </summary>
        private void Fill()
        {
            int halfWidth = GetMaskWidth() / 2;
            int halfHeight = GetMaskHeight() / 2;
            for (int index = 0; index < GetWidth(); index++)
            {
                int column = index;
                // Clipping moves only the loop bounds. The mask index below stays relative to the
                // column, so clipped mask cells are skipped rather than shifted.
                int left = column - halfWidth < 0 ? 0 : column - halfWidth;
                int right = column + halfWidth >= GetWidth() ? GetWidth() - 1 : column + halfWidth;
                int top = GetCenterY() - halfHeight < 0 ? 0 : GetCenterY() - halfHeight;
                int bottom = GetCenterY() + halfHeight >= GetHeight() ? GetHeight() - 1 : GetCenterY() + halfHeight;
                int lowest = int.MaxValue;
                bool found = false;
                int bestY = GetCenterY();
                int bestX = column;

                for (int y = top; y <= bottom; y++)
                {
                    int rowStart = y * GetStride();
                    for (int x = left; x <= right; x++)
                    {
                        // At column 0 with MaskWidth 5, halfWidth is 2 and left is 0, so x = 0
                        // reads mask column 2; mask columns 0 and 1 fall outside the image.
                        int maskIndex = (y - GetCenterY() + halfHeight) * GetMaskWidth() + (x - column + halfWidth);
                        int weight = GetMask()[maskIndex];

                        if (weight != 0)
                        {
                            // The first masked cell is recorded even before scoring. If no mask
                            // cell in the window is nonzero, the pixel keeps its own colour.
                            if (!found)
                            {
                                found = true;
                                bestX = x;
                                bestY = y;
                            }

                            int intensityIndex = rowStart + x;
                            // Negative weights produce negative scores, and those win over any
                            // positive score.
                            int score = weight * GetIntensities()[intensityIndex];

                            // The strict comparison keeps the first cell reached in the
                            // top-to-bottom, left-to-right scan when scores tie.
                            if (score < lowest)
                            {
                                lowest = score;
                                bestX = x;
                                bestY = y;
                            }
                        }
                    }
                }

                // Copies the winner's colour from the RGB source, whose row layout comes from the
                // offset table rather than from Stride.
                int sourceIndex = GetRowOffsets()[bestY] + bestX * 3;
                int target = GetOutputOffset() + column * 3;
                GetOutputPixels()[target++] = GetSourcePixels()[sourceIndex++];
                GetOutputPixels()[target++] = GetSourcePixels()[sourceIndex++];
                GetOutputPixels()[target] = GetSourcePixels()[sourceIndex];
            }
        }
    }

    /// <summary>
    /// Equalizes each pixel against its own 3×3 neighbourhood and scales the pixel's three channels
    /// by the ratio of the equalized level to the centre value.
    /// </summary>
    internal sealed class LocalEqualizationFilter : IRunnable
    {
        private int inputOffset;
        private int outputOffset;
        private byte[] inputPixels;
        private byte[] outputPixels;
        private int pixelCount;
        /// <summary>
        /// One-byte-per-pixel plane holding the neighbourhood values; it is separate from the RGB
        /// input.
        /// </summary>
        private byte[] neighborhoodPixels;
        /// <summary>
        /// RowAbove, RowCurrent and RowBelow are the plane offsets of the three rows. Index − 1 is
        /// read at column 0, so each offset must be at least 1 and each row needs one value beyond
        /// PixelCount.
        /// </summary>
        private int rowAbove;
        private int rowCurrent;
        private int rowBelow;
        /// <summary>
        /// These scratch arrays are instance state reused for every pixel, so one instance must not
        /// run on two threads at once.
        /// </summary>
        private byte[] neighborhood = new byte[9];
        /// <summary>
        /// counts is all zero between pixels; the level loop clears every entry it used.
        /// </summary>
        private byte[] counts = new byte[256];
        private byte[] levels = new byte[256];

        public int GetInputOffset()
        {
            return inputOffset;
        }

        public void SetInputOffset(int value)
        {
            inputOffset = value;
        }

        public int GetOutputOffset()
        {
            return outputOffset;
        }

        public void SetOutputOffset(int value)
        {
            outputOffset = value;
        }

        public byte[] GetInputPixels()
        {
            return inputPixels;
        }

        public void SetInputPixels(byte[] value)
        {
            inputPixels = value;
        }

        public byte[] GetOutputPixels()
        {
            return outputPixels;
        }

        public void SetOutputPixels(byte[] value)
        {
            outputPixels = value;
        }

        public int GetPixelCount()
        {
            return pixelCount;
        }

        public void SetPixelCount(int value)
        {
            pixelCount = value;
        }

        public byte[] GetNeighborhoodPixels()
        {
            return neighborhoodPixels;
        }

        public void SetNeighborhoodPixels(byte[] value)
        {
            neighborhoodPixels = value;
        }

        public int GetRowAbove()
        {
            return rowAbove;
        }

        public void SetRowAbove(int value)
        {
            rowAbove = value;
        }

        public int GetRowCurrent()
        {
            return rowCurrent;
        }

        public void SetRowCurrent(int value)
        {
            rowCurrent = value;
        }

        public int GetRowBelow()
        {
            return rowBelow;
        }

        public void SetRowBelow(int value)
        {
            rowBelow = value;
        }

        public void Run()
        {
            for (int index = 0; index < GetPixelCount(); index++)
            {
                int target = GetOutputOffset() + index * 3;
                int source = GetInputOffset() + index * 3;
                uint first = GetInputPixels()[source++];
                uint second = GetInputPixels()[source++];
                uint third = GetInputPixels()[source];
                // Gathers the 3×3 window around column index, row by row.
                neighborhood[0] = GetNeighborhoodPixels()[index + GetRowAbove() - 1];
                neighborhood[1] = GetNeighborhoodPixels()[index + GetRowAbove()];
                neighborhood[2] = GetNeighborhoodPixels()[index + GetRowAbove() + 1];
                neighborhood[3] = GetNeighborhoodPixels()[index + GetRowCurrent() - 1];
                neighborhood[4] = GetNeighborhoodPixels()[index + GetRowCurrent()];
                neighborhood[5] = GetNeighborhoodPixels()[index + GetRowCurrent() + 1];
                neighborhood[6] = GetNeighborhoodPixels()[index + GetRowBelow() - 1];
                neighborhood[7] = GetNeighborhoodPixels()[index + GetRowBelow()];
                neighborhood[8] = GetNeighborhoodPixels()[index + GetRowBelow() + 1];
                // The centre value is saved first because Array.Sort reorders the neighbourhood in
                // place.
                int center = neighborhood[4];
                Array.Sort(neighborhood);
                uint cumulative;

                // Counts each of the nine values, so duplicates add up in one bin.
                for (int k = 0; k < 9; k++)
                {
                    counts[neighborhood[k]]++;
                }

                cumulative = 0u;
                // Walking the sorted values, a value's first occurrence adds its whole count and
                // later occurrences add 0 after the bin is cleared. cumulative therefore becomes
                // the number of neighbours at or below that value. If the centre is the third
                // smallest of nine distinct values, its level is 255·3/9 = 85.
                for (uint k = 0u; k < 9u; k++)
                {
                    cumulative += counts[neighborhood[k]];
                    counts[neighborhood[k]] = 0;
                    uint level = 255u * cumulative / 9u;
                    levels[neighborhood[k]] = (byte)level;
                }

                // The centre's level is always written by the loop above, because the centre is
                // one of the nine values.
                byte equalized = levels[center];
                // Each channel is multiplied by the level and by the table entry for the centre
                // value, and the product is shifted right by 16, so the entry acts as a 16-bit
                // fixed-point factor; results above 255 are capped.
                first = (equalized * first * MathUtil.ReciprocalTable[center]) >> 16;

                if (first > 255u)
                {
                    first = 255u;
                }

                second = (equalized * second * MathUtil.ReciprocalTable[center]) >> 16;

                if (second > 255u)
                {
                    second = 255u;
                }

                third = (equalized * third * MathUtil.ReciprocalTable[center]) >> 16;

                if (third > 255u)
                {
                    third = 255u;
                }

                GetOutputPixels()[target++] = (byte)first;
                GetOutputPixels()[target++] = (byte)second;
                GetOutputPixels()[target] = (byte)third;
            }
        }
    }

    /// <summary>
    /// Counts the lengths of runs of non-black pixels in one row and adds them to a histogram that
    /// callers may share.
    /// </summary>
    internal sealed class RunLengthHistogram : IRunnable
    {
        private int inputOffset;
        private byte[] inputPixels;
        private int pixelCount;
        private int[] histogram;

        public int GetInputOffset()
        {
            return inputOffset;
        }

        public void SetInputOffset(int value)
        {
            inputOffset = value;
        }

        public byte[] GetInputPixels()
        {
            return inputPixels;
        }

        public void SetInputPixels(byte[] value)
        {
            inputPixels = value;
        }

        public int GetPixelCount()
        {
            return pixelCount;
        }

        public void SetPixelCount(int value)
        {
            pixelCount = value;
        }

        public int[] GetHistogram()
        {
            return histogram;
        }

        public void SetHistogram(int[] value)
        {
            histogram = value;
        }

        public void Run()
        {
            // Counts go into a private array first, so the shared histogram is locked once per row
            // instead of once per run.
            int[] local = new int[GetHistogram().Length];
            int runLength = 0;

            for (int index = 0; index < GetPixelCount(); index++)
            {
                int source = GetInputOffset() + index * 3;
                // A pixel belongs to a run when any of its three channels is nonzero.
                if (GetInputPixels()[source++] + GetInputPixels()[source++] + GetInputPixels()[source] > 0)
                {
                    runLength++;
                }
                else
                {
                    // A run is recorded when a dark pixel or the end of the row ends it, so the
                    // histogram must be longer than the row.
                    if (runLength > 0)
                    {
                        local[runLength]++;
                    }

                    runLength = 0;
                }
            }
            // Records a run that reaches the last pixel, which no dark pixel ended. A fully lit
            // row of 5 pixels adds one count at index 5.
            if (runLength > 0)
            {
                local[runLength]++;
            }

            // Locking the shared array's SyncRoot lets several instances that share one histogram
            // merge at the same time without losing updates.
            lock (GetHistogram().SyncRoot)
            {
                for (int k = 0; k < local.Length; k++)
                {
                    GetHistogram()[k] += local[k];
                }
            }
        }
    }

    /// <summary>
    /// Copies PixelCount three-byte pixels unchanged from one buffer position to another.
    /// </summary>
    internal sealed class PixelCopyFilter : IRunnable
    {
        private int inputOffset;
        private int outputOffset;
        private byte[] inputPixels;
        private byte[] outputPixels;
        private int pixelCount;

        public int GetInputOffset()
        {
            return inputOffset;
        }

        public void SetInputOffset(int value)
        {
            inputOffset = value;
        }

        public int GetOutputOffset()
        {
            return outputOffset;
        }

        public void SetOutputOffset(int value)
        {
            outputOffset = value;
        }

        public byte[] GetInputPixels()
        {
            return inputPixels;
        }

        public void SetInputPixels(byte[] value)
        {
            inputPixels = value;
        }

        public byte[] GetOutputPixels()
        {
            return outputPixels;
        }

        public void SetOutputPixels(byte[] value)
        {
            outputPixels = value;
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
            // Each byte goes to its matching channel at the same column, shifted only by the two
            // offsets.
            for (int index = 0; index < GetPixelCount(); index++)
            {
                int target = GetOutputOffset() + index * 3;
                int source = GetInputOffset() + index * 3;
                GetOutputPixels()[target++] = GetInputPixels()[source++];
                GetOutputPixels()[target++] = GetInputPixels()[source++];
                GetOutputPixels()[target] = GetInputPixels()[source];
            }
        }
    }
}
