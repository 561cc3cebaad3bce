/*
 * Sharpens PixelCount three-byte pixels using a separate Luminance buffer that holds one byte per
 * pixel. A 3x3 sum over three luminance rows measures how much brighter the centre is than its
 * eight neighbours. Where the centre is brighter, all three colour channels are scaled up by the
 * same ratio. The caller sets TopRowOffset, MiddleRowOffset and BottomRowOffset to the luminance
 * rows above, at and below the current row, and sets Shift to damp the gain. Pixels that are not
 * brighter than their surroundings are copied unchanged.
 */
namespace ImageFilters
{
    internal sealed class SharpenFilter : App.Pipeline.IRunnable
    {
        private int sourceOffset;

        private int destOffset;

        private byte[] sourcePixels;

        private byte[] destPixels;

        private int pixelCount;

        private byte[] luminance;

        private int topRowOffset;

        private int middleRowOffset;

        private int bottomRowOffset;

        private int shift;

        public int SourceOffset
        {
            get { return this.sourceOffset; }
            set { this.sourceOffset = value; }
        }

        public int DestOffset
        {
            get { return this.destOffset; }
            set { this.destOffset = value; }
        }

        public byte[] SourcePixels
        {
            get { return this.sourcePixels; }
            set { this.sourcePixels = value; }
        }

        public byte[] DestPixels
        {
            get { return this.destPixels; }
            set { this.destPixels = value; }
        }

        public int PixelCount
        {
            get { return this.pixelCount; }
            set { this.pixelCount = value; }
        }

        public byte[] Luminance
        {
            get { return this.luminance; }
            set { this.luminance = value; }
        }

        public int TopRowOffset
        {
            get { return this.topRowOffset; }
            set { this.topRowOffset = value; }
        }

        public int MiddleRowOffset
        {
            get { return this.middleRowOffset; }
            set { this.middleRowOffset = value; }
        }

        public int BottomRowOffset
        {
            get { return this.bottomRowOffset; }
            set { this.bottomRowOffset = value; }
        }

        public int Shift
        {
            get { return this.shift; }
            set { this.shift = value; }
        }

        public void Run()
        {
            for (int i = 0; i < this.PixelCount; i++)
            {
                int destIndex = this.DestOffset + i * 3;
                int sourceIndex = this.SourceOffset + i * 3;
                int blue = this.SourcePixels[sourceIndex++];
                int green = this.SourcePixels[sourceIndex++];
                int red = this.SourcePixels[sourceIndex];
                // Neighbours are read at i-1 and i+1 in each luminance row, so every row offset
                // must leave one element before the first pixel and one after the last.
                byte topLeft = this.Luminance[i + this.TopRowOffset - 1];
                int top = this.Luminance[i + this.TopRowOffset];
                int topRight = this.Luminance[i + this.TopRowOffset + 1];
                int left = this.Luminance[i + this.MiddleRowOffset - 1];
                int center = this.Luminance[i + this.MiddleRowOffset];
                int right = this.Luminance[i + this.MiddleRowOffset + 1];
                int bottomLeft = this.Luminance[i + this.BottomRowOffset - 1];
                int bottom = this.Luminance[i + this.BottomRowOffset];
                int bottomRight = this.Luminance[i + this.BottomRowOffset + 1];
                // Nine times the centre minus the eight neighbours. The gain computed below is
                // therefore 8*centre minus the sum of the neighbours.
                int sharpened = (topLeft + top + topRight + left + right + bottomLeft + bottom + bottomRight) * -1 + center * 9;
                int gain;
                // Gain can be positive only when centre is above zero, because the neighbours are
                // never negative. As a result, the divisions by centre below never divide by zero.
                if ((gain = sharpened - center) > 0)
                {
                    // Example: centre 100 with all neighbours at 90 gives sharpened 180 and gain
                    // 80. With Shift 2, sharpened becomes 100 + 20 = 120.
                    sharpened = center + (gain >> this.Shift);
                    if (sharpened > 255)
                    {
                        sharpened = 255;
                    }
                    // Each channel is scaled by sharpened/centre with integer truncation, so red
                    // 200 becomes 240 and blue 230 becomes 276, which is clamped below. The ratio
                    // is at least 1, so channels only grow.
                    red = red * sharpened / center;
                    green = green * sharpened / center;
                    blue = blue * sharpened / center;
                }
                // Without a positive gain, the source bytes pass through unchanged, since they
                // never exceed 255.
                this.DestPixels[destIndex++] = (byte)((blue > 255) ? 255 : blue);
                this.DestPixels[destIndex++] = (byte)((green > 255) ? 255 : green);
                this.DestPixels[destIndex] = (byte)((red > 255) ? 255 : red);
            }
        }

    }
}
