/*
 * Copies packed 3-byte source pixels to the destination and blacks out every pixel whose mask
 * pixel has any non-zero byte.
 */
using App.Pipeline;

namespace ImageFilters
{
    internal sealed class InvertedMaskedBlend : IRunnable
    {
        public int DestOffset { get; set; }

        public int SourceOffset { get; set; }

        public int MaskOffset { get; set; }

        public byte[] SourcePixels { get; set; }

        public byte[] MaskPixels { get; set; }

        public byte[] DestPixels { get; set; }

        public int PixelCount { get; set; }

        public void Run()
        {
            for (int pixel = 0; pixel < this.PixelCount; pixel++)
            {
                int index = this.SourceOffset + pixel * 3;
                int maskIndex = this.MaskOffset + pixel * 3;
                // The bytes are summed as ints, so the test is true exactly when some mask byte is
                // non-zero. The 0 or 255 result is ANDed into each channel, which clears it or
                // keeps it.
                int bits = ((this.MaskPixels[maskIndex++] + this.MaskPixels[maskIndex++] + this.MaskPixels[maskIndex] > 0) ? 0 : 255);
                byte first = (byte)(this.SourcePixels[index++] & bits);
                byte second = (byte)(this.SourcePixels[index++] & bits);
                byte third = (byte)(this.SourcePixels[index] & bits);
                index = this.DestOffset + pixel * 3;
                this.DestPixels[index++] = first;
                this.DestPixels[index++] = second;
                this.DestPixels[index] = third;
            }
        }
    }
}
