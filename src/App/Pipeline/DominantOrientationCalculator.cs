using System;

namespace App.Pipeline
{
    /// <summary>
    /// Computes the dominant orientation of each block of cells of a row.
    /// </summary>
    internal sealed class DominantOrientationCalculator : IRunnable
    {
        /// <summary>
        /// Represents the row index.
        /// </summary>
        private int row;

        /// <summary>
        /// Represents the cells that this instance contains.
        /// </summary>
        private GridNode[] cells;

        /// <summary>
        /// Represents the width of the grid.
        /// </summary>
        private int width;

        /// <summary>
        /// Represents the number of blocks in a row.
        /// </summary>
        private int height;

        /// <summary>
        /// Represents the orientations of the blocks.
        /// </summary>
        private (float, float)[] orientations;

        /// <summary>
        /// Gets the row index.
        /// </summary>
        /// <value>An int32.</value>
        public int Row()
        {
            return row;
        }

        /// <summary>
        /// Sets the row index.
        /// </summary>
        /// <value>An int32.</value>
        public void Row(int value)
        {
            row = value;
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
        /// Gets the width of the grid.
        /// </summary>
        /// <value>An int.</value>
        public int Width()
        {
            return width;
        }

        /// <summary>
        /// Sets the width of the grid.
        /// </summary>
        /// <value>An int.</value>
        public void Width(int value)
        {
            width = value;
        }

        /// <summary>
        /// Gets the number of blocks in a row.
        /// </summary>
        /// <value>An int.</value>
        public int Height()
        {
            return height;
        }

        /// <summary>
        /// Sets the number of blocks in a row.
        /// </summary>
        /// <value>An int.</value>
        public void Height(int value)
        {
            height = value;
        }

        /// <summary>
        /// Gets the orientations of the blocks.
        /// </summary>
        /// <value>An array of values.</value>
        public (float, float)[] Orientations()
        {
            return orientations;
        }

        /// <summary>
        /// Sets the orientations of the blocks.
        /// </summary>
        /// <value>An array of values.</value>
        public void Orientations((float, float)[] value)
        {
            orientations = value;
        }

        /// <summary>
        /// Computes the orientation of the cells.
        /// </summary>
        public void Run()
        {
            // Grid is a row of cells, and each block is made of that row and the row below it. The
            // cells array must therefore hold at least Row + 2 rows of Width cells each.
            int grid = this.Row();

            Int32[] cells = new Int32[4];
            // The output slot starts at Row × Height and advances by one for each block. Height is
            // used here as the number of blocks per row, so Orientations must hold at least (Row +
            // 1) × Height entries.
            int cellIndex = this.Row() * this.Height();

            for (int j = 0; j < this.Height(); j++)
            {
                // A block is a 2×2 group of cells. For example, with Width 10, Row 2 and j 3, the
                // block uses cells 23, 24, 33 and 34. So j + 1 must be less than Width.
                int topLeftIndex = this.Width() * grid + j;
                int topRightIndex = this.Width() * grid + j + 1;
                int bottomLeftIndex = this.Width() * (grid + 1) + j;
                int bottomRightIndex = this.Width() * (grid + 1) + j + 1;

                cells[0] = topLeftIndex;
                cells[1] = topRightIndex;
                cells[2] = bottomLeftIndex;
                cells[3] = bottomRightIndex;

                Single length = 0;
                Single vector = 0;

                // Sum the squared bins of the block.
                for (int i = 0; i < cells.Length; i++)
                {
                    GridNode point = this.Cells()[cells[i]];
                    for (int k = 0; k < point.GetBins().Length; k++)
                    {
                        UInt32 value = point.GetBins()[k];
                        vector += (Single)value * value;
                    }
                }
                int directionIndex = 0;
                Single maximumScore = 0;

                length = (Single)Math.Sqrt(vector);
                // An empty block keeps an orientation of 0 and a score of 0. Without this check,
                // dividing by zero would fill the scores with NaN.
                if (length != 0)
                {
                    // Find the strongest normalized bin.
                    for (int i = 0; i < cells.Length; i++)
                    {
                        GridNode point = this.Cells()[cells[i]];
                        for (int k = 0; k < point.GetBins().Length; k++)
                        {
                            // The strongest bin is picked across all four cells, and k is the bin
                            // index within its own cell. So only the bin position is kept, not
                            // which cell it came from.
                            Single score = point.GetBins()[k] / length;
                            if (score > maximumScore)
                            {
                                maximumScore = score;
                                directionIndex = k;
                            }
                        }
                    }
                }

                // Each bin covers 20 degrees, and 0.017453292 converts degrees to radians. For
                // example, bin 4 gives 80° = 1.396 radians. The score is the bin divided by the L2
                // norm of the block, so it lies between 0 and 1.
                this.Orientations()[cellIndex++] = (directionIndex * 20 * 0.017453292f, maximumScore);
            }
        }
    }
}
