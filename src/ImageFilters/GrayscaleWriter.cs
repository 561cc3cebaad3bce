/*
 * Computes a rounded gray value for each three-byte source pixel and stores it as a single element
 * per pixel. The value goes into ByteOutput when that array is set and into ShortOutput otherwise.
 */
namespace ImageFilters
{
    internal sealed class GrayscaleWriter : App.Pipeline.IRunnable
    {
        private byte[] byteOutput;

        private short[] shortOutput;

        private byte[] sourcePixels;

        private int outputOffset;

        private int sourceOffset;

        private int pixelCount;

        public byte[] ByteOutput
        {
            get { return this.byteOutput; }
            set { this.byteOutput = value; }
        }

        public short[] ShortOutput
        {
            get { return this.shortOutput; }
            set { this.shortOutput = value; }
        }

        public byte[] SourcePixels
        {
            get { return this.sourcePixels; }
            set { this.sourcePixels = value; }
        }

        public int OutputOffset
        {
            get { return this.outputOffset; }
            set { this.outputOffset = value; }
        }

        public int SourceOffset
        {
            get { return this.sourceOffset; }
            set { this.sourceOffset = value; }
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
                // Source positions step by three bytes per pixel while output positions step by
                // one element, so OutputOffset counts elements, not bytes.
                int index = this.SourceOffset + i * 3;
                uint blue = this.SourcePixels[index++];
                uint green = this.SourcePixels[index++];
                uint red = this.SourcePixels[index];
                // The 7, 38 and 19 weights sum to 64, and the +32 rounding keeps gray within
                // 0..255, so the value fits either output type unchanged.
                uint gray = (7u * blue + 38u * green + 19u * red + 32u) >> 6;
                // ByteOutput takes precedence when both outputs are set. When neither is set, the
                // loop still reads every source pixel but stores nothing.
                if (this.ByteOutput != null)
                {
                    this.ByteOutput[i + this.OutputOffset] = (byte)gray;
                }
                else if (this.ShortOutput != null)
                {
                    this.ShortOutput[i + this.OutputOffset] = (short)gray;
                }
            }
        }
    }
}
