/*
 * Blurs one image row, the row at CenterRow, by averaging each pixel's neighbourhood with a square
 * integer kernel, then writes Width three-byte pixels into DestPixels at DestOffset. Source rows
 * are located through RowOffsets, so they need not be contiguous in SourcePixels. The window
 * around each pixel is clipped to Width and Height, and the sum is divided only by the weights
 * actually used, so edge pixels are renormalised rather than darkened. Run simply forwards to this
 * per-row pass.
 */
namespace ImageFilters
{
    internal sealed class KernelBlurFilter : App.Pipeline.IRunnable
    {
        /// <summary>
        /// Starting byte offset of each source row, indexed by row number from 0 to Height-1.
        /// </summary>
        private int[] rowOffsets;

        private int destOffset;

        private byte[] destPixels;

        private int width;

        private byte[] sourcePixels;

        /// <summary>
        /// KernelSize by KernelSize weights, stored row by row.
        /// </summary>
        private int[] kernel;

        private int kernelSize;

        private int centerRow;

        private int height;

        private App.Pipeline.ImageSource reporter;

        public int[] RowOffsets
        {
            get { return this.rowOffsets; }
            set { this.rowOffsets = value; }
        }

        public int DestOffset
        {
            get { return this.destOffset; }
            set { this.destOffset = value; }
        }

        public byte[] DestPixels
        {
            get { return this.destPixels; }
            set { this.destPixels = value; }
        }

        public int Width
        {
            get { return this.width; }
            set { this.width = value; }
        }

        public byte[] SourcePixels
        {
            get { return this.sourcePixels; }
            set { this.sourcePixels = value; }
        }

        public int[] Kernel
        {
            get { return this.kernel; }
            set { this.kernel = value; }
        }

        public int KernelSize
        {
            get { return this.kernelSize; }
            set { this.kernelSize = value; }
        }

        public int CenterRow
        {
            get { return this.centerRow; }
            set { this.centerRow = value; }
        }

        public int Height
        {
            get { return this.height; }
            set { this.height = value; }
        }

        public App.Pipeline.ImageSource Reporter
        {
            get { return this.reporter; }
            set { this.reporter = value; }
        }

        public void Run()
        {
            this.BlurRow();
        }

        private void BlurRow()
        {
            // Radius is half the kernel size, rounded down. A 3-wide kernel gives radius 1, which
            // covers columns i-1..i+1 and rows CenterRow-1..CenterRow+1.
            int radius = this.KernelSize / 2;
            for (int i = 0; i < this.Width; i++)
            {
                int centerColumn = i;
                int firstColumn = centerColumn - radius;
                if (firstColumn < 0)
                {
                    firstColumn = 0;
                }
                int lastColumn = centerColumn + radius;
                if (lastColumn >= this.Width)
                {
                    lastColumn = this.Width - 1;
                }
                int firstRow = this.CenterRow - radius;
                if (firstRow < 0)
                {
                    firstRow = 0;
                }
                int lastRow = this.CenterRow + radius;
                if (lastRow >= this.Height)
                {
                    lastRow = this.Height - 1;
                }
                // weightSum collects only the weights of cells inside the image. At column 0 with
                // radius 1, for example, the kernel's left column is left out, and the division
                // below uses only the remaining weights.
                int weightSum = 0;
                int blueSum = 0;
                int greenSum = 0;
                int redSum = 0;
                for (int row = firstRow; row <= lastRow; row++)
                {
                    int rowOffset = this.RowOffsets[row];
                    for (int column = firstColumn; column <= lastColumn; column++)
                    {
                        // Maps an image cell to its kernel cell. With KernelSize 3, CenterRow 5,
                        // row 4, centerColumn 10 and column 11, the index is 0*3 + 2 = 2, the
                        // top-right weight. Cells clipped away at the edges are skipped rather
                        // than given a weight.
                        int kernelIndex = (row - this.CenterRow + radius) * this.KernelSize + (column - centerColumn + radius);
                        int weight = this.Kernel[kernelIndex];
                        blueSum += weight * this.SourcePixels[rowOffset + column * 3];
                        greenSum += weight * this.SourcePixels[rowOffset + column * 3 + 1];
                        redSum += weight * this.SourcePixels[rowOffset + column * 3 + 2];
                        weightSum += weight;
                    }
                }
                int destIndex = i * 3;
                // With non-negative weights, the quotient is a weighted average in 0..255. If the
                // used weights sum to zero, the integer division throws.
                this.DestPixels[destIndex + this.DestOffset] = (byte)(blueSum / weightSum);
                this.DestPixels[destIndex + 1 + this.DestOffset] = (byte)(greenSum / weightSum);
                this.DestPixels[destIndex + 2 + this.DestOffset] = (byte)(redSum / weightSum);
            }
        }
    }
}
