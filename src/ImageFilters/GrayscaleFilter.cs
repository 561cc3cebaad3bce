/*
 * Converts PixelCount packed three-byte pixels to gray, reading each pixel from SourcePixels at
 * SourceOffset and writing the same gray value into all three channels of the matching destination
 * pixel at DestOffset.
 */
namespace ImageFilters
{
    internal sealed class GrayscaleFilter : App.Pipeline.IRunnable
    {
        private int destOffset;

        private int sourceOffset;

        private byte[] sourcePixels;

        private byte[] destPixels;

        private int pixelCount;

        public int DestOffset
        {
            get { return this.destOffset; }
            set { this.destOffset = value; }
        }

        public int SourceOffset
        {
            get { return this.sourceOffset; }
            set { this.sourceOffset = value; }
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

        public void Run()
        {
            for (int i = 0; i < this.PixelCount; i++)
            {
                int index = this.SourceOffset + i * 3;
                uint blue = this.SourcePixels[index++];
                uint green = this.SourcePixels[index++];
                uint red = this.SourcePixels[index];
                // The weights 7, 38 and 19 sum to 64, so adding 32 and shifting right by 6 gives a
                // rounded weighted average. White gives (16320 + 32) >> 6 = 255, and pure green
                // 255 gives 9722 >> 6 = 151, so the result never exceeds 255.
                uint gray = (7u * blue + 38u * green + 19u * red + 32u) >> 6;
                index = this.DestOffset + i * 3;
                this.DestPixels[index++] = (byte)gray;
                this.DestPixels[index++] = (byte)gray;
                this.DestPixels[index] = (byte)gray;
            }
        }
    }
}
