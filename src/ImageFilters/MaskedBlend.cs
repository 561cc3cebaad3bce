/*
 * Copies packed 3-byte source pixels to the destination where the mask pixel has any non-zero
 * byte, and writes zeros where all three mask bytes are zero.
 */
using App.Pipeline;

namespace ImageFilters
{
    internal sealed class MaskedBlend : IRunnable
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
                // An all-zero mask pixel gives 0, which clears the channels. Any non-zero byte
                // gives 255, which passes the source through unchanged.
                int bits = ((this.MaskPixels[maskIndex++] + this.MaskPixels[maskIndex++] + this.MaskPixels[maskIndex] > 0) ? 255 : 0);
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
