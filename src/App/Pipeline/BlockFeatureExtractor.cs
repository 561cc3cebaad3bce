using System;

namespace App.Pipeline
{
    /// <summary>
    /// Computes the normalized features of the blocks of a row.
    /// </summary>
    internal sealed class BlockFeatureExtractor : IRunnable
    {
        /// <summary>
        /// Represents the features of the image.
        /// </summary>
        private Single[] features;

        /// <summary>
        /// Represents the number of features in a row.
        /// </summary>
        private int rowStride;

        /// <summary>
        /// Represents the row index.
        /// </summary>
        private int row;

        /// <summary>
        /// Represents the number of features of a block.
        /// </summary>
        private int cellLength;

        /// <summary>
        /// Represents the cells that this instance contains.
        /// </summary>
        private GridNode[] cells;

        /// <summary>
        /// Represents the number of cells in a row.
        /// </summary>
        private int cellsPerRow;

        /// <summary>
        /// Represents the number of blocks in a row.
        /// </summary>
        private int columns;

        /// <summary>
        /// Gets the features of the image.
        /// </summary>
        /// <value>An array of values.</value>
        public Single[] Features()
        {
            return features;
        }

        /// <summary>
        /// Sets the features of the image.
        /// </summary>
        /// <value>An array of values.</value>
        public void Features(Single[] value)
        {
            features = value;
        }

        /// <summary>
        /// Gets the number of features in a row.
        /// </summary>
        /// <value>An int.</value>
        public int RowStride()
        {
            return rowStride;
        }

        /// <summary>
        /// Sets the number of features in a row.
        /// </summary>
        /// <value>An int.</value>
        public void RowStride(int value)
        {
            rowStride = value;
        }

        /// <summary>
        /// Gets the row index.
        /// </summary>
        /// <value>An int.</value>
        public int Row()
        {
            return row;
        }

        /// <summary>
        /// Sets the row index.
        /// </summary>
        /// <value>An int.</value>
        public void Row(int value)
        {
            row = value;
        }

        /// <summary>
        /// Gets the number of features of a block.
        /// </summary>
        /// <value>An int.</value>
        public int CellLength()
        {
            return cellLength;
        }

        /// <summary>
        /// Sets the number of features of a block.
        /// </summary>
        /// <value>An int.</value>
        public void CellLength(int value)
        {
            cellLength = value;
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
        /// Gets the number of cells in a row.
        /// </summary>
        /// <value>An int.</value>
        public int CellsPerRow()
        {
            return cellsPerRow;
        }

        /// <summary>
        /// Sets the number of cells in a row.
        /// </summary>
        /// <value>An int.</value>
        public void CellsPerRow(int value)
        {
            cellsPerRow = value;
        }

        /// <summary>
        /// Gets the number of blocks in a row.
        /// </summary>
        /// <value>An int.</value>
        public int Columns()
        {
            return columns;
        }

        /// <summary>
        /// Sets the number of blocks in a row.
        /// </summary>
        /// <value>An int.</value>
        public void Columns(int value)
        {
            columns = value;
        }

        /// <summary>
        /// Computes the normalized features of the blocks.
        /// </summary>
        public void Run()
        {
            int grid = this.Row();

            // Each block is the 2×2 group of cells at row and row + 1, columns j and j + 1. So
            // Columns must be at most CellsPerRow − 1.
            Int32[] cells = new Int32[4];

            for (int j = 0; j < this.Columns(); j++)
            {
                // For example, with CellsPerRow 8, Row 1 and j 0, the block reads cells 8, 9, 16
                // and 17.
                int topLeftIndex = this.CellsPerRow() * grid + j;
                int topRightIndex = this.CellsPerRow() * grid + j + 1;
                int bottomLeftIndex = this.CellsPerRow() * (grid + 1) + j;
                int bottomRightIndex = this.CellsPerRow() * (grid + 1) + j + 1;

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

                length = (Single)Math.Sqrt(vector);
                // For an all-zero block nothing is written, so its feature slots keep whatever
                // they held before. Callers that reuse Features must clear it themselves.
                if (length != 0)
                {
                    // Each block writes CellLength values, starting at Row × RowStride + j ×
                    // CellLength. CellLength must equal four times the bin count of a cell, or
                    // neighbouring blocks overlap. For example, with 9 bins, CellLength is 36.
                    int cellIndex = this.Row() * this.RowStride() + j * this.CellLength();

                    // Store the normalized bins.
                    for (int i = 0; i < cells.Length; i++)
                    {
                        GridNode point = this.Cells()[cells[i]];
                        for (int k = 0; k < point.GetBins().Length; k++)
                        {
                            Single score = point.GetBins()[k] / length;
                            // The values are written in the fixed order top-left, top-right,
                            // bottom-left, bottom-right, with bins in order inside each cell.
                            this.Features()[cellIndex++] = score;
                        }
                    }
                }
            }
        }
    }
}
