/*
 * Applies a per-channel median filter to one line of Height packed 3-byte pixels, using three
 * parallel lines as the neighbourhood. Interior pixels take MathUtil.Median9 of their 3x3 block.
 * The first and last pixels, which lack a neighbour column, take a median of their six values.
 */
using System;
using App.Pipeline;

namespace ImageFilters
{
    internal sealed class MedianFilter : IRunnable
    {
        public int OffsetA { get; set; }

        public int OffsetB { get; set; }

        public int OffsetC { get; set; }

        public int OutputOffset { get; set; }

        public byte[] ArrayA { get; set; }

        public byte[] ArrayB { get; set; }

        public byte[] ArrayC { get; set; }

        public byte[] OutputArray { get; set; }

        public int Height { get; set; }

        public void Run()
        {
            // Scratch buffer for the end pixels; only its first six slots are used.
            int[] values = new int[9];
            for (int i = 0; i < this.Height - 2; i++)
            {
                // previous, current and next address pixels i, i+1 and i+2, and the result goes to
                // pixel i+1. This loop therefore writes pixels 1 to Height-2.
                int previous = i * 3;
                int current = previous + 3;
                int next = previous + 6;
                int target = previous + 3;
                for (int channel = 0; channel < 3; channel++)
                {
                    int median = MathUtil.Median9(this.ArrayC[previous + this.OffsetC], this.ArrayC[current + this.OffsetC], this.ArrayC[next + this.OffsetC], this.ArrayB[previous + this.OffsetB], this.ArrayB[current + this.OffsetB], this.ArrayB[next + this.OffsetB], this.ArrayA[previous + this.OffsetA], this.ArrayA[current + this.OffsetA], this.ArrayA[next + this.OffsetA]);
                    this.OutputArray[target + this.OutputOffset] = (byte)median;
                    // Stepping every index by one moves to the next channel byte of the same three
                    // pixels.
                    previous++;
                    current++;
                    next++;
                    target++;
                }
            }
            int first = 0;
            int second = 3;
            int outIndex = 0;
            for (int channel = 0; channel < 3; channel++)
            {
                values[0] = this.ArrayC[first + this.OffsetC];
                values[1] = this.ArrayC[second + this.OffsetC];
                values[2] = this.ArrayB[first + this.OffsetB];
                values[3] = this.ArrayB[second + this.OffsetB];
                values[4] = this.ArrayA[first + this.OffsetA];
                values[5] = this.ArrayA[second + this.OffsetA];
                // Only slots 0-5 are sorted. values[3] is the upper of the two middle values; for
                // example, 1,2,3,4,5,6 yields 4.
                System.Array.Sort<int>(values, 0, 6);
                int median = values[3];
                this.OutputArray[outIndex + this.OutputOffset] = (byte)median;
                first++;
                second++;
                outIndex++;
            }
            // Columns Height-2 and Height-1 feed the last pixel, which is written at Height-1.
            first = (this.Height - 2) * 3;
            second = first + 3;
            outIndex = first + 3;
            for (int channel = 0; channel < 3; channel++)
            {
                values[0] = this.ArrayC[first + this.OffsetC];
                values[1] = this.ArrayC[second + this.OffsetC];
                values[2] = this.ArrayB[first + this.OffsetB];
                values[3] = this.ArrayB[second + this.OffsetB];
                values[4] = this.ArrayA[first + this.OffsetA];
                values[5] = this.ArrayA[second + this.OffsetA];
                System.Array.Sort<int>(values, 0, 6);
                int median = values[3];
                this.OutputArray[outIndex + this.OutputOffset] = (byte)median;
                first++;
                second++;
                outIndex++;
            }
        }
    }
}
