/*
 * Writes PixelCount three-byte pixels in reverse order. Destination pixel i receives source pixel
 * PixelCount-1-i, and the three bytes inside each pixel keep their order.
 */
namespace ImageFilters
{
    internal sealed class ReverseFilter : App.Pipeline.IRunnable
    {
        private int sourceOffset;

        private int destOffset;

        private byte[] sourcePixels;

        private byte[] destPixels;

        private int pixelCount;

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

        public void Run()
        {
            for (int i = 0; i < this.PixelCount; i++)
            {
                int destIndex = this.DestOffset + i * 3;
                // With PixelCount 4, i = 0 reads source pixel 3 at SourceOffset + 9, and i = 3
                // reads pixel 0. A PixelCount of zero copies nothing.
                int sourceIndex = this.SourceOffset + (this.PixelCount - 1 - i) * 3;
                // Both indices advance together, so byte order within a pixel is preserved while
                // the order of the pixels flips.
                this.DestPixels[destIndex++] = this.SourcePixels[sourceIndex++];
                this.DestPixels[destIndex++] = this.SourcePixels[sourceIndex++];
                this.DestPixels[destIndex] = this.SourcePixels[sourceIndex];
            }
        }
    }
}
