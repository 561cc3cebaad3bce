/*
 * Copies a vertical run of 3-byte pixels from an ImageSource into a packed destination buffer. It
 * moves one scanline per pixel, so PixelCount successive source rows become consecutive
 * destination pixels starting at DestOffset.
 */
using System.Drawing.Imaging;
using App.Pipeline;

namespace ImageFilters
{
    internal sealed class ColumnExtractor : IRunnable
    {
        public int DestOffset { get; set; }
        public byte[] DestPixels { get; set; }
        public int PixelCount { get; set; }
        public int ColumnIndex { get; set; }
        public ImageSource Source { get; set; }

        public void Run()
        {
            byte[] scanLineA = this.Source.GetPixels();
            int vWidth = this.Source.Width - 1;

            // ColumnIndex is mirrored against Width - 1, so with Width 100 an index of 0 gives 99
            // and an index of 99 gives 0.
            int vImageStartRow = vWidth - this.ColumnIndex;

            int vStartAddress = this.Source.PixelIndex(vImageStartRow, 0);

            for (int vTargetRow = 0; vTargetRow < this.PixelCount; vTargetRow++)
            {
                this.DestPixels[this.DestOffset + vTargetRow * 3]     = scanLineA[vStartAddress];
                this.DestPixels[this.DestOffset + vTargetRow * 3 + 1] = scanLineA[vStartAddress + 1];
                this.DestPixels[this.DestOffset + vTargetRow * 3 + 2] = scanLineA[vStartAddress + 2];

                // The step's sign follows IsTopDown, so each pass lands on the adjacent scanline
                // whether rows are stored top-down or bottom-up.
                vStartAddress += this.Source.Stride * ((this.Source.IsTopDown) ? 1 : -1);
            }
        }
    }
}
