using System;

namespace App.Pipeline
{
    /// <summary>
    /// Normalizes a block of cells and computes its dominant orientation.
    /// </summary>
    internal sealed class BlockNormalizer : IRunnable
    {
        /// <summary>
        /// Represents the cells that this instance contains.
        /// </summary>
        private GridNode[] cells;

        /// <summary>
        /// Represents the normalized blocks that this instance contains.
        /// </summary>
        private ScoreCell[] blocks;

        /// <summary>
        /// Represents the orientations of the blocks.
        /// </summary>
        private (float, float)[] orientations;

        /// <summary>
        /// Represents the index of the block.
        /// </summary>
        private int index;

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
        /// Gets the normalized blocks that this instance contains.
        /// </summary>
        /// <value>An array of blocks.</value>
        public ScoreCell[] Blocks()
        {
            return blocks;
        }

        /// <summary>
        /// Sets the normalized blocks that this instance contains.
        /// </summary>
        /// <value>An array of blocks.</value>
        public void Blocks(ScoreCell[] value)
        {
            blocks = value;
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
        /// Gets the index of the block.
        /// </summary>
        /// <value>An int.</value>
        public int Index()
        {
            return index;
        }

        /// <summary>
        /// Sets the index of the block.
        /// </summary>
        /// <value>An int.</value>
        public void Index(int value)
        {
            index = value;
        }

        /// <summary>
        /// Computes the orientation of the cells.
        /// </summary>
        public void Run()
        {
            // One runner handles one block, made of all the cells in Cells. Blocks must have the
            // same length as Cells, with value arrays at least as long as the matching bins.
            Single length = 0;
            Single vector = 0;

            // Sum the squared bins of the block.
            for (int h = 0; h < this.Cells().Length; h++)
            {
                for (int i = 0; i < this.Cells()[h].GetBins().Length; i++)
                {
                    UInt32 value = this.Cells()[h].GetBins()[i];
                    vector += (Single)value * value;
                }
            }
            int directionIndex = 0;
            Single maximumScore = 0;

            length = (Single)Math.Sqrt(vector);
            // For an all-zero block, the values in Blocks keep whatever they held before, and the
            // orientation written is (0, 0).
            if (length != 0)
            {
                // Normalize the bins and find the strongest one.
                for (int h = 0; h < this.Cells().Length; h++)
                {
                    for (int i = 0; i < this.Cells()[h].GetBins().Length; i++)
                    {
                        Single score = this.Cells()[h].GetBins()[i] / length;
                        // Dividing by the L2 norm of the whole block makes the squares of all
                        // written values add up to 1 across every cell together.
                        this.Blocks()[h].GetValues()[i] = score;

                        if (score > maximumScore)
                        {
                            maximumScore = score;
                            // If two bins tie, the first one found is kept, because the comparison
                            // is strictly greater. The cell index is not kept.
                            directionIndex = i;
                        }
                    }
                }
            }

            // Bin index × 20° converted to radians. For example, bin 8 gives 160° ≈ 2.793.
            this.Orientations()[this.Index()] = (directionIndex * 20 * 0.017453292f, maximumScore);
        }
    }
}
