/*
 * Blends a run of packed 3-byte source pixels into the destination in place. The source is
 * weighted by Alpha/256 and the existing destination by the rest. When UseBounds is set, pixels
 * whose colour lies inside a box of per-channel limits are left as they are.
 */
using App.Pipeline;

namespace ImageFilters
{
    internal sealed class AlphaCompositor : IRunnable
    {
        public int SourceOffset { get; set; }

        public int DestOffset { get; set; }

        public byte[] SourcePixels { get; set; }

        public byte[] DestPixels { get; set; }

        public int PixelCount { get; set; }

        public int Alpha { get; set; }

        public int Channel3Max { get; set; }

        public int Channel3Min { get; set; }

        public int Channel2Max { get; set; }

        public int Channel2Min { get; set; }

        public int Channel1Max { get; set; }

        public int Channel1Min { get; set; }

        public bool UseBounds { get; set; }

        public void Run()
        {
            // The two weights always sum to 256. With Alpha in 0..256 the shifted result stays
            // within 0..255: 256 copies the source, and 0 keeps the destination.
            int inverseAlpha = 256 - this.Alpha;
            for (int pixel = 0; pixel < this.PixelCount; pixel++)
            {
                int index = pixel * 3;
                int first = this.SourcePixels[index + this.SourceOffset];
                int second = this.SourcePixels[index + 1 + this.SourceOffset];
                int third = this.SourcePixels[index + 2 + this.SourceOffset];
                // A pixel is skipped only when bounds are on and all three channels lie inside
                // their inclusive ranges. Channel1 limits test the first byte and Channel3 limits
                // test the third.
                if (!this.UseBounds || third < this.Channel3Min || third > this.Channel3Max || second < this.Channel2Min || second > this.Channel2Max || first < this.Channel1Min || first > this.Channel1Max)
                {
                    // Example: Alpha 128, source 200 and destination 100 give (25600 + 12800) >> 8
                    // = 150.
                    int blendedFirst = (first * this.Alpha + this.DestPixels[index + this.DestOffset] * inverseAlpha) >> 8;
                    int blendedSecond = (second * this.Alpha + this.DestPixels[index + 1 + this.DestOffset] * inverseAlpha) >> 8;
                    int blendedThird = (third * this.Alpha + this.DestPixels[index + 2 + this.DestOffset] * inverseAlpha) >> 8;
                    this.DestPixels[index + this.DestOffset] = (byte)blendedFirst;
                    this.DestPixels[index + 1 + this.DestOffset] = (byte)blendedSecond;
                    this.DestPixels[index + 2 + this.DestOffset] = (byte)blendedThird;
                }
            }
        }
    }
}
