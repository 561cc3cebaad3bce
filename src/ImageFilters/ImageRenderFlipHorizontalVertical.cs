/*
 * Two line workers that each write PixelCount 3-byte pixels into DestPixels at DestOffset.
 * HorizontalFlipper reverses the pixel order of a run that is already in a byte array.
 * RowExtractor reads from an ImageSource instead, starting at the Height - 1 end and stepping back
 * one scanline per pixel.
 */
using System.Drawing.Imaging;
using App.Pipeline;

namespace ImageFilters
{
    internal sealed class HorizontalFlipper : IRunnable
    {
        public int SourceOffset { get; set; }
        public int DestOffset { get; set; }
        public byte[] SourcePixels { get; set; }
        public byte[] DestPixels { get; set; }
        public int PixelCount { get; set; }

        public void Run()
        {
            for (int loopY = 0; loopY < this.PixelCount; loopY++)
            {
                // Destination pixel loopY takes source pixel PixelCount - 1 - loopY, so with
                // PixelCount 4, dest 0 takes source 3 and dest 3 takes source 0.
                int sourceArrayCounter = this.SourceOffset + (this.PixelCount - 1 - loopY) * 3;
                int targetArrayCounter = this.DestOffset + loopY * 3;

                // Only whole pixels are reordered; the three bytes inside each pixel keep their
                // order.
                this.DestPixels[targetArrayCounter++] = this.SourcePixels[sourceArrayCounter++];
                this.DestPixels[targetArrayCounter++] = this.SourcePixels[sourceArrayCounter++];
                this.DestPixels[targetArrayCounter]   = this.SourcePixels[sourceArrayCounter];
            }
        }
    }

    internal sealed class RowExtractor : IRunnable
    {
        public int DestOffset { get; set; }
        public byte[] DestPixels { get; set; }
        public int PixelCount { get; set; }
        public int RowIndex { get; set; }
        public ImageSource Source { get; set; }

        public void Run()
        {
            byte[] scanLine = this.Source.GetPixels();
            // The step is negated for bottom-up buffers and is then subtracted on each pass below.
            int vScanlineStep = this.Source.Stride * ((this.Source.IsTopDown) ? 1 : -1);

            int vImageStartRow = this.RowIndex;

            // RowIndex is the other coordinate, so the first destination pixel comes from the
            // Height - 1 end of the image.
            int vStartAddress = this.Source.PixelIndex(vImageStartRow, this.Source.Height - 1);

            for (int vTargetRow = 0; vTargetRow < this.PixelCount; vTargetRow++)
            {
                int targetAddress = this.DestOffset + vTargetRow * 3;
                this.DestPixels[targetAddress]     = scanLine[vStartAddress];
                this.DestPixels[targetAddress + 1] = scanLine[vStartAddress + 1];
                this.DestPixels[targetAddress + 2] = scanLine[vStartAddress + 2];

                // Subtracting the signed step moves one scanline per pixel, in the opposite
                // direction to ColumnExtractor's walk.
                vStartAddress -= vScanlineStep;
            }
        }
    }
}
