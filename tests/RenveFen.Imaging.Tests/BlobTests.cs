/*
 * Checks connected-component labelling under both supported PerformancePriority values. A small
 * image with three blobs is labelled, and the tests check the per-pixel id map, the bounding
 * regions with their percentage fields, the row-grouped compacted regions and the text form. They
 * also check conversion of id maps back to grey images, the 4096-label band case and refusal of
 * the Precision priority.
 */
using System;
using System.Linq;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class BlobTests
    {
        /// <summary>
        /// Three blobs of 8-connected lit pixels: a 2×2 square, two diagonal pixels and a line.
        /// </summary>
        private static IBitmapImage ThreeBlobs()
        {
            var image = BitmapImage.Create(8, 6);
            // The 2×2 square covers x 1–2 and y 1–2.
            image.RectFill(1, 1, 2, 2, 0xffffff);
            image.Plot(5, 1);
            // (5,1) and (6,2) touch only at a corner, so they form one blob only if diagonal
            // neighbours connect.
            image.Plot(6, 2);
            // The line is mid grey, so any non-black pixel counts as lit.
            image.RectFill(1, 4, 6, 1, 0x808080);
            return image;
        }

        [Theory]
        [InlineData(PerformancePriority.Range)]
        [InlineData(PerformancePriority.Speed)]
        public void ExtractBlobsLabelsConnectedPixelsAndFindsTheirRegions(PerformancePriority priority)
        {
            var image = ThreeBlobs();
            Assert.Equal(3, image.CountBlobs(priority));
            var blobs = image.ExtractBlobs(priority);
            Assert.Equal((3, 8, 6), (blobs.BlobCount, blobs.Width, blobs.Height));

            // BlobIdMap is row-major with the image width 8, and id 0 marks the background.
            int Id(int x, int y) => blobs.BlobIdMap[y * 8 + x];
            Assert.Equal(0, Id(0, 0));
            Assert.Equal(new[] { Id(1, 1), Id(1, 1), Id(1, 1) }, new[] { Id(2, 1), Id(1, 2), Id(2, 2) });
            Assert.Equal(Id(5, 1), Id(6, 2));
            Assert.Equal(3, new[] { Id(1, 1), Id(5, 1), Id(1, 4) }.Distinct().Count());

            var square = blobs.GetBlobRegions().Single(r => r.BlobId == Id(1, 1));
            // End coordinates are inclusive, so a square starting at 1 with size 2 ends at 2.
            Assert.Equal((1, 1, 2, 2, 4), (square.StartX, square.StartY, square.EndX, square.EndY, square.BlobArea));
            Assert.Equal((2, 2, 1, 1), (square.Width, square.Height, square.CenterX, square.CenterY));
            // Width 2 of 8 gives 25%, and centre x 1 of 8 gives 12.5%.
            Assert.Equal((25f, 12.5f), (square.WidthPc, square.CenterXPc));
            var line = blobs.GetBlobRegions().Single(r => r.BlobId == Id(1, 4));
            Assert.Equal((6, 1, 6), (line.Width, line.Height, line.BlobArea));

            // Regions whose rows overlap share a row group: the square and the diagonal pair both
            // span rows 1–2, and the line sits alone in row 4.
            var rows = blobs.GetBlobRegionMapCompacted();
            Assert.Equal(new[] { Id(1, 1), Id(5, 1) }, rows[0].Select(r => r.BlobId));
            Assert.Equal(new[] { Id(1, 4) }, rows[1].Select(r => r.BlobId));
            // The text form joins the ids in each row group with commas and ends every group with
            // a newline.
            Assert.Equal($"{Id(1, 1)},{Id(5, 1)}{Environment.NewLine}{Id(1, 4)}{Environment.NewLine}", blobs.ToString());
        }

        [Fact]
        public void BlobMapsBecomeGreyImages()
        {
            var blobs = ThreeBlobs().ExtractBlobs(PerformancePriority.Range);
            // The mapped values are clamped to 0–255, so 300 becomes 255 and -5 becomes 0, which
            // matches lit and unlit pixels of the source.
            Assert.Equal(Greys(ThreeBlobs()).Select(g => g > 0 ? 255 : 0), Greys(blobs.ToGreyScaleImage(id => id > 0 ? 300 : -5)));

            // The window starts at (1,1) and is 3 wide and 2 high, so its last column is x = 3,
            // which is outside the square.
            var region = blobs.ToGreyScaleImage(1, 1, 3, 2, id => id * 10);
            Assert.Equal((3, 2), (region.Width, region.Height));
            // Index 9 is 1 × 8 + 1, which is pixel (1,1) in the square.
            var id = blobs.BlobIdMap[9];
            Assert.Equal(new[] { id * 10, id * 10, 0, id * 10, id * 10, 0 }, Greys(region));

            Assert.Throws<ArgumentNullException>(() => blobs.ToGreyScaleImage(null));
            // x = 8 is past the width, and a height of 7 from row 0 passes the 6 rows.
            Assert.Throws<ArgumentOutOfRangeException>(() => blobs.ToGreyScaleImage(8, 0, 1, 1, i => i));
            Assert.Throws<ArgumentOutOfRangeException>(() => blobs.ToGreyScaleImage(0, 0, 8, 7, i => i));
        }

        [Theory]
        [InlineData(PerformancePriority.Range)]
        [InlineData(PerformancePriority.Speed)]
        public void BlobsCountAllOf4096InTheLastBand(PerformancePriority priority)
        {
            // Every band of rows gets 4096 labels; the dots sit in the last row, so the last band
            // uses all of its labels.
            var image = BitmapImage.Create(8192, 64);
            for (var x = 0; x < 8192; x += 2)
            {
                image.Plot(x, 63);
            }
            Assert.Equal(4096, image.CountBlobs(priority));
        }

        [Fact]
        public void ExtractBlobsRefusesOtherPriorities()
        {
            // Only Range and Speed are accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => ThreeBlobs().ExtractBlobs(PerformancePriority.Precision));
            Assert.Throws<ArgumentOutOfRangeException>(() => ThreeBlobs().CountBlobs(PerformancePriority.Precision));
        }
    }
}
