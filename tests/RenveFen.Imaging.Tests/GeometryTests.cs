/*
 * Checks the geometric operations of the imaging library on tiny images whose pixels are known,
 * comparing the exact grey levels each operation returns. FromGreys, Greys and Colours from
 * TestImages turn lists of levels into images and back, read row by row from the top left. Each
 * test also passes one out-of-range argument to show that the operation throws instead of
 * producing an image.
 */
using System;
using System.Linq;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void ReflectMirrorsAcrossEitherAxis()
        {
            // Three columns by two rows, so the rows are 1,2,3 and 4,5,6; Vertical reverses each
            // row and Horizontal swaps the two rows.
            var image = FromGreys(3, 2, 1, 2, 3, 4, 5, 6);
            Assert.Equal(new[] { 3, 2, 1, 6, 5, 4 }, Greys(image.Reflect(Axis.Vertical)));
            Assert.Equal(new[] { 4, 5, 6, 1, 2, 3 }, Greys(image.Reflect(Axis.Horizontal)));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.Reflect((Axis)5));
        }

        [Fact]
        public void ResizeSamplesByEachInterpolation()
        {
            // The top-left pixel is 0 and the rest are 200, so any mixing of samples shows up as a
            // level between them.
            var image = FromGreys(2, 2, 0, 200, 200, 200);
            Assert.Equal(new[] { 0, 200, 200, 200, 200, 200, 200, 200 }, Greys(image.Resize(4, 2, ResizeInterpolation.NearestNeighbour)));
            // Doubling gives 4×4, and the expected levels fit reading the source at half the
            // output coordinate: output (1,0) lies midway between 0 and 200 for 100, output (1,1)
            // averages all four pixels for 150, and the last row and column stay at the edge
            // values.
            Assert.Equal(new[]
            {
                0, 100, 200, 200,
                100, 150, 200, 200,
                200, 200, 200, 200,
                200, 200, 200, 200,
            }, Greys(image.Resize(2f, ResizeInterpolation.Bilinear)));

            // Box sampling averages a 5×5 window: 12 of the 25 checkerboard cells are white.
            var checkerboard = FromGreys(6, 6, Enumerable.Range(0, 36).Select(i => (i % 6 + i / 6) % 2 * 255).ToArray());
            // Twelve of 25 cells at 255 average 122.4, expected as 122.
            Assert.Equal(122, checkerboard.Resize(3, 3, ResizeInterpolation.BoxSample).IntensityAt(1, 1));

            // Resizing to the same size gives back the same levels.
            Assert.Equal(Greys(image), Greys(image.Resize(2, 2, ResizeInterpolation.Bilinear)));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.Resize(-1, 2, ResizeInterpolation.Bilinear));
        }

        [Fact]
        public void RotateTurnsClockwiseAndKeepsAllOfANonSquareImage()
        {
            var image = FromGreys(3, 2, 1, 2, 3, 4, 5, 6);
            // A 90° turn makes the 3×2 image 2×3: the old bottom row becomes the left column, read
            // top to bottom.
            Assert.Equal(new[] { 4, 1, 5, 2, 6, 3 }, Greys(image.Rotate(90, Interpolation.NearestNeighbour)));
            Assert.Equal(new[] { 6, 5, 4, 3, 2, 1 }, Greys(image.Rotate(-180, Interpolation.Bilinear)));
            Assert.Equal(new[] { 3, 6, 2, 5, 1, 4 }, Greys(image.Rotate(270, Interpolation.NearestNeighbour)));

            // Both a wide and a tall block are turned, so the output canvas has to grow in each
            // direction to keep the whole shape.
            foreach (var (width, height) in new[] { (40, 20), (20, 40) })
            {
                var block = BitmapImage.Create(width, height);
                block.RectFill(0, 0, width, height, 0xff0000);
                var turned = block.Rotate(30, 0x0000ff, Interpolation.NearestNeighbour);
                // The block has 800 red pixels; the range allows for pixels gained or lost along
                // the slanted edges, and a count far below it would mean corners were cut off.
                Assert.InRange(Colours(turned).Count(c => c == 0xff0000), 760, 900);
                // The canvas corner lies outside the turned block, so it takes the given fill
                // colour.
                Assert.Equal(0x0000ff, turned.ColourCodeAt(0, 0));
                // Without a fill colour the uncovered corner comes out white.
                Assert.Equal(0xffffff, block.Rotate(30, Interpolation.Bilinear).ColourCodeAt(0, 0));
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => image.Rotate(361, Interpolation.Bilinear));
        }

        [Fact]
        public void ReduceDistortionSamplesAlongTheRadius()
        {
            // Each column's level is 20 times its x, so a sample's level shows which source column
            // it came from, and strength 0 leaves every pixel in place.
            var image = FromGreys(9, 9, Enumerable.Range(0, 81).Select(i => i % 9 * 20).ToArray());
            Assert.Equal(Greys(image), Greys(image.ReduceDistortion(0f, Interpolation.Bilinear)));

            // Half a radius out, 0.5 maps 2 pixels from the centre to 2 × 1.6 = 3.2.
            var corrected = image.ReduceDistortion(0.5f, Interpolation.NearestNeighbour);
            // (6,4) reads 3.2 right of the centre at x 7.2, nearest column 7 for 140; (2,4) reads
            // x 0.8, column 1 for 20; the centre does not move.
            Assert.Equal((80, 140, 20), (corrected.IntensityAt(4, 4), corrected.IntensityAt(6, 4), corrected.IntensityAt(2, 4)));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.ReduceDistortion(1.5f, Interpolation.Bilinear));
        }

        [Fact]
        public void ChangePerspectiveNarrowsRowsOrColumnsStepByStep()
        {
            // Both rows hold 0,100,200,250; with 2 the first row is kept and the second reads a
            // narrower span, x 1 to 2.5, spread over four pixels, so 1.5 gives 150 and 2.5 gives
            // 225.
            var rows = FromGreys(4, 2, 0, 100, 200, 250, 0, 100, 200, 250);
            Assert.Equal(new[] { 0, 100, 200, 250, 100, 150, 200, 225 }, Greys(rows.ChangePerspective(Axis.Horizontal, 2f)));

            var columns = FromGreys(2, 4, 0, 0, 100, 100, 200, 200, 250, 250);
            // The same narrowing runs down the columns, and the negative factor applies it to the
            // first column rather than the second.
            Assert.Equal(new[] { 100, 0, 150, 100, 200, 200, 225, 250 }, Greys(columns.ChangePerspective(Axis.Vertical, -2f)));
            Assert.Throws<ArgumentOutOfRangeException>(() => rows.ChangePerspective((Axis)2, 1f));
        }

        [Fact]
        public void FindDeSkewAngleGivesTheAngleThatUndoesARotation()
        {
            var page = BitmapImage.Create(600, 400);
            page.RectFill(0, 0, 600, 400, 0xffffff);
            // A fixed seed keeps the word lengths, and so the page layout, the same on every run.
            var random = new Random(1);
            for (var y = 40; y < 360; y += 30)
            {
                for (var x = 40; x < 540; x += 12)
                {
                    // Each word is three to seven 7×12 letters 10 pixels apart, and the outer step
                    // adds 12 more before the next word, giving lines of text-like blocks 30
                    // pixels apart.
                    for (var letters = random.Next(3, 8); letters > 0 && x < 540; letters--, x += 10)
                    {
                        page.RectFill(x, y, 7, 12, 0);
                    }
                }
            }

            Assert.Equal(0d, page.FindDeSkewAngle());
            // Turning by 3 should give an angle near -3, the turn that undoes it; the range allows
            // a degree either way.
            Assert.InRange(page.Rotate(3, Interpolation.Bilinear).FindDeSkewAngle(), -4d, -2d);
            // The overload with an argument also finds the undoing angle, while 40 is refused as
            // that argument.
            Assert.InRange(page.Rotate(-2, Interpolation.Bilinear).FindDeSkewAngle(150), 1d, 3d);
            Assert.Throws<ArgumentOutOfRangeException>(() => page.FindDeSkewAngle(40));

            // Runs that reach the right edge count towards the orientation the angle is read in.
            var stripes = BitmapImage.Create(400, 200);
            for (var y = 10; y < 190; y += 30)
            {
                stripes.RectFill(0, y, 400, 6, 0xffffff);
            }
            // Full-width white stripes on black give exactly -3.
            Assert.Equal(-3d, stripes.Rotate(3, Interpolation.Bilinear).FindDeSkewAngle());
        }

        [Fact]
        public void GetBlocksRegionCentresWholeBlocks()
        {
            // 100 pixels hold 12 whole blocks of 8, 96 wide, leaving 4 split as 2 each side; 50
            // hold 6 blocks, 48 high, with 1 above and below; the tuple reads x, y, width, height.
            Assert.Equal((2, 1, 96, 48), BitmapImage.Create(100, 50).GetBlocksRegion(8));
        }
    }
}
