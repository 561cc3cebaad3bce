/*
 * Smooths each pixel toward the mean of its neighbours but pulls it back toward its own value in
 * proportion to how far it stands out, so strong edges survive. Each channel is done separately:
 * rolling column sums cover the interior, then a second pass fills both end pixels.
 */
using System;
using App.Pipeline;

namespace ImageFilters
{
    /// <summary>
    /// Edge-preserving 3x3 smoothing of one row of 3-byte pixels, using the row above, the centre
    /// row and the row below, each read from its own offset. Output receives Length pixels.
    /// </summary>
    internal sealed class AnisotropicSmoother : IRunnable
    {
        public int Shift { get; set; }

        public int RowAboveOffset { get; set; }

        public int RowCentreOffset { get; set; }

        public int RowBelowOffset { get; set; }

        public int OffsetOut { get; set; }

        public byte[] RowAbove { get; set; }

        public byte[] RowCentre { get; set; }

        public byte[] RowBelow { get; set; }

        public byte[] Output { get; set; }

        public bool Clamp { get; set; }

        public int Length { get; set; }

        public void Run()
        {
            this.Smooth();
        }

        public void Smooth()
        {
            // With Clamp set, the divisor loses 3 for interior pixels and 5 instead of 3 for end
            // pixels. Flat input of 100 then gives 800 / 5 = 160 in the interior.
            int centreBias = (this.Clamp ? -3 : 0);
            int edgeBias = (this.Clamp ? -5 : -3);
            for (uint channel = 0u; channel < 3; channel++)
            {
                uint first = channel;
                uint second = first + 3;
                uint centre = this.RowCentre[second + this.RowCentreOffset];
                // Column sums for pixels 0 and 1 seed the window. Each step adds only the next
                // column and shifts the other two along.
                uint previousSum = (uint)this.RowBelow[first + this.RowBelowOffset] + (uint)this.RowCentre[first + this.RowCentreOffset] + (uint)this.RowAbove[first + this.RowAboveOffset];
                uint currentSum = this.RowBelow[second + this.RowBelowOffset] + centre + this.RowAbove[second + this.RowAboveOffset];
                // This loop writes pixels 1 through Length-2; the end pixels are left to the loop
                // below.
                for (uint i = 0u; i < this.Length - 2; i++)
                {
                    uint next = (i + 2) * 3 + channel;
                    uint target = (i + 1) * 3 + channel;
                    uint nextCentre = this.RowCentre[next + this.RowCentreOffset];
                    uint nextSum = this.RowBelow[next + this.RowBelowOffset] + nextCentre + this.RowAbove[next + this.RowAboveOffset];
                    // The 3x3 block minus the centre, so the sum of the eight neighbours.
                    uint neighbourhood = previousSum + currentSum + nextSum - centre;
                    // Eight times the centre minus the neighbour sum measures how far the centre
                    // is from their average; Shift scales this weight down.
                    int weight = Math.Abs((int)(centre << 3) - (int)neighbourhood) >> this.Shift;
                    // Example with Shift 4 and no Clamp: neighbours of 100 and a centre of 200
                    // give weight 50, and (800 + 10000) / 58 = 186.
                    uint value = (uint)((neighbourhood + centre * weight) / (8 + weight + centreBias));
                    this.Output[target + this.OffsetOut] = (byte)value;
                    previousSum = currentSum;
                    currentSum = nextSum;
                    centre = nextCentre;
                }
            }
            for (uint channel = 0u; channel < 3; channel++)
            {
                for (uint side = 0u; side < 2; side++)
                {
                    // Side 0 reads columns 0 and 1 and writes pixel 0. Side 1 reads columns
                    // Length-2 and Length-1 and writes pixel Length-1. The sum covers five
                    // neighbours, so a zero weight without Clamp divides by 5.
                    uint first = (uint)(side * (this.Length - 2)) * side * 3 + channel;
                    uint second = first + 3;
                    uint target = first + side * 3;
                    int edge = this.RowCentre[first + side * 3 + this.RowCentreOffset];
                    uint sum = (uint)this.RowBelow[first + this.RowBelowOffset] + (uint)this.RowCentre[first + this.RowCentreOffset] + (uint)this.RowAbove[first + this.RowAboveOffset] + (uint)this.RowBelow[second + this.RowBelowOffset] + (uint)this.RowCentre[second + this.RowCentreOffset] + (uint)this.RowAbove[second + this.RowAboveOffset] - (uint)edge;
                    int weight = Math.Abs((int)((edge << 3) - sum)) >> this.Shift;
                    uint value = (uint)((sum + edge * weight) / (8 + weight + edgeBias));
                    this.Output[target + this.OffsetOut] = (byte)value;
                }
            }
        }
    }
}
