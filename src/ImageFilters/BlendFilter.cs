/*
 * Combines a source and an overlay of packed three-byte pixels by subtracting each overlay channel
 * from the matching source channel and writing the result into a destination buffer, each buffer
 * addressed from its own byte offset. The caller sets the arrays, offsets, PixelCount and Alpha
 * through the properties and then calls Run. Run picks an unscaled pass when Alpha is 255 and a
 * scaled pass for any other value. Both passes walk PixelCount pixels in step across the three
 * buffers and clamp every channel at zero.
 */
namespace ImageFilters
{
    internal sealed class BlendFilter : App.Pipeline.IRunnable
    {
        private int sourceOffset;

        private int overlayOffset;

        private int destOffset;

        private byte[] sourcePixels;

        private byte[] overlayPixels;

        private byte[] destPixels;

        private int pixelCount;

        /// <summary>
        /// Strength of the overlay. Exactly 255 selects the unscaled subtraction in Run, and any
        /// other value scales the overlay before subtracting it.
        /// </summary>
        private int alpha;

        public int SourceOffset
        {
            get { return this.sourceOffset; }
            set { this.sourceOffset = value; }
        }

        public int OverlayOffset
        {
            get { return this.overlayOffset; }
            set { this.overlayOffset = value; }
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

        public byte[] OverlayPixels
        {
            get { return this.overlayPixels; }
            set { this.overlayPixels = value; }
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

        public int Alpha
        {
            get { return this.alpha; }
            set { this.alpha = value; }
        }

        public void Run()
        {
            if (this.Alpha == 255)
            {
                this.SubtractOpaque();
                return;
            }
            this.SubtractScaled();
        }

        /// <summary>
        /// Subtracts overlay channels directly. For example, source 100 minus overlay 150 gives
        /// -50, which is stored as 0. A byte minus a byte never exceeds 255, so only the lower
        /// bound needs clamping.
        /// </summary>
        private void SubtractOpaque()
        {
            for (int i = 0; i < this.PixelCount; i++)
            {
                int sourceIndex = this.SourceOffset + i * 3;
                int overlayIndex = this.OverlayOffset + i * 3;
                // All three source bytes of a pixel are read before any destination byte is
                // written, so a destination equal to the source at the same offset still receives
                // the correct pixel.
                byte blue = this.SourcePixels[sourceIndex++];
                int green = this.SourcePixels[sourceIndex++];
                int red = this.SourcePixels[sourceIndex];
                int newBlue = blue - this.OverlayPixels[overlayIndex++];
                int newGreen = green - this.OverlayPixels[overlayIndex++];
                int newRed = red - this.OverlayPixels[overlayIndex];
                sourceIndex = this.DestOffset + i * 3;
                this.DestPixels[sourceIndex++] = (byte)((newBlue < 0) ? 0 : newBlue);
                this.DestPixels[sourceIndex++] = (byte)((newGreen < 0) ? 0 : newGreen);
                this.DestPixels[sourceIndex] = (byte)((newRed < 0) ? 0 : newRed);
            }
        }

        private void SubtractScaled()
        {
            for (int i = 0; i < this.PixelCount; i++)
            {
                int sourceIndex = this.SourceOffset + i * 3;
                int overlayIndex = this.OverlayOffset + i * 3;
                byte blue = this.SourcePixels[sourceIndex++];
                int green = this.SourcePixels[sourceIndex++];
                int red = this.SourcePixels[sourceIndex];
                // Each overlay channel is multiplied by Alpha and by the table entry at index 255.
                // That product is cast to int and shifted right by 16 bits before it is subtracted
                // from the source channel.
                int newBlue = blue - ((int)(this.OverlayPixels[overlayIndex++] * this.Alpha * App.Pipeline.MathUtil.ReciprocalTable[255]) >> 16);
                int newGreen = green - ((int)(this.OverlayPixels[overlayIndex++] * this.Alpha * App.Pipeline.MathUtil.ReciprocalTable[255]) >> 16);
                int newRed = red - ((int)(this.OverlayPixels[overlayIndex] * this.Alpha * App.Pipeline.MathUtil.ReciprocalTable[255]) >> 16);
                newBlue = ((newBlue < 0) ? 0 : newBlue);
                newGreen = ((newGreen < 0) ? 0 : newGreen);
                newRed = ((newRed < 0) ? 0 : newRed);
                sourceIndex = this.DestOffset + i * 3;
                // A result can exceed 255 only when the subtracted term is negative. This upper
                // bound keeps the byte cast from wrapping in that case.
                this.DestPixels[sourceIndex++] = (byte)((newBlue > 255) ? 255 : newBlue);
                this.DestPixels[sourceIndex++] = (byte)((newGreen > 255) ? 255 : newGreen);
                this.DestPixels[sourceIndex] = (byte)((newRed > 255) ? 255 : newRed);
            }
        }
    }
}
