using System;

namespace App.Pipeline
{
    /// <summary>
    /// Accumulates the weighted votes of each cell.
    /// </summary>
    internal sealed class CellVoteAccumulator : IRunnable
    {
        /// <summary>
        /// Represents the size of a block.
        /// </summary>
        private int blockSize;

        /// <summary>
        /// Represents the cells that this instance contains.
        /// </summary>
        private GridNode[] cells;

        /// <summary>
        /// Represents the stride between rows.
        /// </summary>
        private int stride;

        /// <summary>
        /// Represents the offset of the first value.
        /// </summary>
        private int offset;

        /// <summary>
        /// Represents the values of the image.
        /// </summary>
        private Byte[] values;

        /// <summary>
        /// Represents the weights of the image.
        /// </summary>
        private Byte[] weights;

        /// <summary>
        /// Gets the size of a block.
        /// </summary>
        /// <value>An int.</value>
        public int BlockSize()
        {
            return blockSize;
        }

        /// <summary>
        /// Sets the size of a block.
        /// </summary>
        /// <value>An int.</value>
        public void BlockSize(int value)
        {
            blockSize = value;
        }

        /// <summary>
        /// Gets the cells that this instance contains.
        /// </summary>
        /// <value>An array of cells.</value>
        public GridNode[] Cells()
        {
            return cells;
        }

        /// <summary>
        /// Sets the cells that this instance contains.
        /// </summary>
        /// <value>An array of cells.</value>
        public void Cells(GridNode[] value)
        {
            cells = value;
        }

        /// <summary>
        /// Gets the stride between rows.
        /// </summary>
        /// <value>An int.</value>
        public int Stride()
        {
            return stride;
        }

        /// <summary>
        /// Sets the stride between rows.
        /// </summary>
        /// <value>An int.</value>
        public void Stride(int value)
        {
            stride = value;
        }

        /// <summary>
        /// Gets the offset of the first value.
        /// </summary>
        /// <value>An int.</value>
        public int Offset()
        {
            return offset;
        }

        /// <summary>
        /// Sets the offset of the first value.
        /// </summary>
        /// <value>An int.</value>
        public void Offset(int value)
        {
            offset = value;
        }

        /// <summary>
        /// Gets the values of the image.
        /// </summary>
        /// <value>An array of values.</value>
        public Byte[] Values()
        {
            return values;
        }

        /// <summary>
        /// Sets the values of the image.
        /// </summary>
        /// <value>An array of values.</value>
        public void Values(Byte[] value)
        {
            values = value;
        }

        /// <summary>
        /// Gets the weights of the image.
        /// </summary>
        /// <value>An array of values.</value>
        public Byte[] Weights()
        {
            return weights;
        }

        /// <summary>
        /// Sets the weights of the image.
        /// </summary>
        /// <value>An array of values.</value>
        public void Weights(Byte[] value)
        {
            weights = value;
        }

        /// <summary>
        /// Adds the weighted values to each cell.
        /// </summary>
        public void Run()
        {
            // Cell j covers a square of BlockSize × BlockSize pixels, starting j × BlockSize
            // pixels to the right of Offset. The cells lie side by side along one row band.
            for (int j = 0; j < this.Cells().Length; j++)
            {
                GridNode point = this.Cells()[j];
                for (int i = 0; i < this.BlockSize(); i++)
                {
                    // For example, with Stride 100, Offset 200, BlockSize 8 and j 2, pixel row i
                    // starts at index 100i + 216. Values and Weights must both reach past the last
                    // index that is read.
                    Int32 pathIndex = this.Stride() * i + this.Offset() + j * this.BlockSize();

                    for (int h = pathIndex; h < pathIndex + this.BlockSize(); h++)
                    {
                        UInt32 contour = this.Values()[h];
                        UInt32 region = this.Weights()[h];

                        // Each pixel is passed to its cell as a pair of unsigned values. Values
                        // are indexed the same way as Weights, so the two arrays must share one
                        // layout.
                        point.AddWeight(contour, region);
                    }
                }
            }
        }
    }
}
