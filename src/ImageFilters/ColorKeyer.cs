/*
 * Keys each packed 3-byte source pixel against the matching pixel of the mask buffer. The pixel is
 * copied only when every channel differs from the mask by more than Threshold; otherwise FillColor
 * is written instead.
 */
using App.Pipeline;

namespace ImageFilters
{
    internal sealed class ColorKeyer : IRunnable
    {
        public int SourceOffset { get; set; }

        public int MaskOffset { get; set; }

        public int DestOffset { get; set; }

        public byte[] SourcePixels { get; set; }

        public byte[] MaskPixels { get; set; }

        public byte[] DestPixels { get; set; }

        public int PixelCount { get; set; }

        public int Threshold { get; set; }

        public int FillColor { get; set; }

        public void Run()
        {
            // FillColor's low byte goes to the first position and bits 16-23 go to the third. For
            // example, 0x102030 is written as the bytes 0x30, 0x20, 0x10.
            byte fillHigh = (byte)((this.FillColor & 0xFF0000) >> 16);
            byte fillMiddle = (byte)((this.FillColor & 0xFF00) >> 8);
            byte fillLow = (byte)(this.FillColor & 0xFF);
            int thresholdSquared = this.Threshold * this.Threshold;
            for (int pixel = 0; pixel < this.PixelCount; pixel++)
            {
                int index = this.SourceOffset + pixel * 3;
                int maskIndex = this.MaskOffset + pixel * 3;
                int first = this.SourcePixels[index++];
                int second = this.SourcePixels[index++];
                int third = this.SourcePixels[index];
                int firstDelta = first - this.MaskPixels[maskIndex++];
                int secondDelta = second - this.MaskPixels[maskIndex++];
                int thirdDelta = third - this.MaskPixels[maskIndex];
                // Source, mask and destination each advance 3 bytes per pixel from their own
                // offsets.
                index = this.DestOffset + pixel * 3;
                // Comparing squares avoids taking absolute values. A pixel that stays close in
                // even one channel gets the fill: with Threshold 10, deltas of 40, 40 and 5 are
                // filled.
                if (firstDelta * firstDelta > thresholdSquared && secondDelta * secondDelta > thresholdSquared && thirdDelta * thirdDelta > thresholdSquared)
                {
                    this.DestPixels[index++] = (byte)first;
                    this.DestPixels[index++] = (byte)second;
                    this.DestPixels[index] = (byte)third;
                }
                else
                {
                    this.DestPixels[index++] = fillLow;
                    this.DestPixels[index++] = fillMiddle;
                    this.DestPixels[index] = fillHigh;
                }
            }
        }
    }
}
