/*
 * Checks the filters on tiny grey and colour images built with the TestImages helpers. The filters
 * covered are smoothing, sharpening, median and adaptive noise reduction, edge convolution and
 * edge images, dilation and erosion, and Euclidean distance maps. Expected values come from
 * tracing each filter by hand, including how windows behave at image borders. Kernel arguments are
 * checked for length, weights and null.
 */
using System;
using System.Linq;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// A 3×3 image, black but for 240 in the centre, used by several calls below.
        /// </summary>
        private static readonly IBitmapImage Dot = FromGreys(3, 3, 0, 0, 0, 0, 240, 0, 0, 0, 0);

        [Fact]
        public void SmoothAveragesByTheKernelOverTheWindowInsideTheImage()
        {
            Assert.Equal(new[] { 14, 24, 14, 24, 120, 24, 14, 24, 14 }, Greys(Dot.Smooth()));
            // With nine equal weights the centre averages 240 / 9 = 26.67, which is truncated to
            // 26.
            Assert.Equal(26, Dot.Smooth(KernelType.Size3x3, Enumerable.Repeat(1, 9).ToArray()).IntensityAt(1, 1));
            // A 5×5 window around any pixel of a 3×3 image covers all nine pixels, so every result
            // is 26.
            Assert.All(Greys(Dot.Smooth(KernelType.Size5x5, Enumerable.Repeat(1, 25).ToArray())), g => Assert.Equal(26, g));

            // The kernel length must match the kernel size, negative weights are refused, and so
            // is null.
            Assert.Throws<ArgumentException>(() => Dot.Smooth(KernelType.Size5x5, new int[9]));
            Assert.Throws<ArgumentException>(() => Dot.Smooth(KernelType.Size3x3, new[] { 1, 1, 1, 1, -1, 1, 1, 1, 1 }));
            Assert.Throws<ArgumentNullException>(() => Dot.Smooth(KernelType.Size3x3, null));
        }

        [Fact]
        public void SharpenBrightensPixelsAboveTheirNeighbours()
        {
            var image = FromGreys(3, 3, 100, 100, 100, 100, 120, 100, 100, 100, 100);
            // By default the centre's 20-step rise over its neighbours becomes 40, so 120 turns
            // into 140.
            Assert.Equal(new[] { 100, 100, 100, 100, 140, 100, 100, 100, 100 }, Greys(image.Sharpen()));
            // Level 3 drives the centre past 255, and the result is clamped, while level 4 is out
            // of range.
            Assert.Equal(255, image.Sharpen(3).IntensityAt(1, 1));
            Assert.Equal(new[] { 1, 2 }, Greys(FromGreys(2, 1, 1, 2).Sharpen(2)));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.Sharpen(4));
        }

        [Fact]
        public void ReduceNoiseMedianTakesTheMedianOfEachNeighbourhood()
        {
            var image = FromGreys(4, 3, 10, 20, 30, 40, 50, 250, 60, 70, 80, 90, 100, 110);
            // Around (1,1) the nine values sorted are 10, 20, 30, 50, 60, 80, 90, 100, 250, so the
            // spike of 250 is replaced by the median, 60.
            var reduced = image.ReduceNoiseMedian();
            Assert.Equal((60, 70, 80, 20), (reduced.IntensityAt(1, 1), reduced.IntensityAt(2, 1), reduced.IntensityAt(0, 1), reduced.IntensityAt(1, 0)));
            Assert.Equal(new[] { 5, 6 }, Greys(FromGreys(1, 2, 5, 6).ReduceNoiseMedian()));
        }

        [Fact]
        public void ReduceNoiseAdaptiveSmoothsLessWhereAPixelStandsOut()
        {
            var greys = Enumerable.Repeat(100, 25).ToArray();
            greys[12] = 180;
            var reduced = FromGreys(5, 5, greys).ReduceNoiseAdaptive();
            // The pixel that stands out keeps most of its level, 180 going to 172, while its
            // neighbours only rise from 100 to 104.
            Assert.Equal((172, 104, 104, 104), (reduced.IntensityAt(2, 2), reduced.IntensityAt(1, 2), reduced.IntensityAt(2, 1), reduced.IntensityAt(3, 3)));
            Assert.Equal(new[] { 5, 6 }, Greys(FromGreys(2, 1, 5, 6).ReduceNoiseAdaptive()));
        }

        [Fact]
        public void FindEdgesConvolvesTheIntensitiesWithEdgesRepeated()
        {
            var columns = FromGreys(3, 3, 10, 50, 200, 10, 50, 200, 10, 50, 200);
            // A kernel of 0, 1, 0 copies the intensities unchanged in both directions; FindEdges
            // returns the values as an array.
            Assert.Equal(new[] { 10, 50, 200 }, columns.FindEdges(EdgeKernelType.Size1x3, new[] { 0, 1, 0 })[0..3]);
            Assert.Equal(new[] { 10, 50, 200 }, columns.FindEdges(EdgeKernelType.Size3x1, new[] { 0, 1, 0 })[0..3]);
            // On row 1 each cell is right minus left, with the edge pixel repeated outside: 50 -
            // 10 = 40, 200 - 10 = 190 and 200 - 50 = 150.
            Assert.Equal(new[] { 40, 190, 150 }, columns.FindEdges(EdgeKernelType.Size3x1, new[] { -1, 0, 1 })[3..6]);

            var rows = FromGreys(2, 3, 10, 10, 20, 20, 40, 40);
            // Taken down the columns, rows 10, 20, 40 give 20 - 10 = 10, 40 - 10 = 30 and 40 - 20
            // = 20.
            Assert.Equal(new[] { 10, 10, 30, 30, 20, 20 }, rows.FindEdges(EdgeKernelType.Size1x3, new[] { -1, 0, 1 }));
            var centre = new int[25];
            centre[12] = 1;
            // A single 1 at the centre of a 5×5 kernel leaves the image unchanged.
            Assert.Equal(Greys(rows), rows.FindEdges(EdgeKernelType.Size5x5, centre));

            // A weight of 128 and the kernel 0, -1, 0 are refused too.
            Assert.Throws<ArgumentException>(() => rows.FindEdges(EdgeKernelType.Size5x5, new int[9]));
            Assert.Throws<ArgumentException>(() => rows.FindEdges(EdgeKernelType.Size3x1, new[] { 0, 128, 0 }));
            Assert.Throws<ArgumentException>(() => rows.FindEdges(EdgeKernelType.Size3x1, new[] { 0, -1, 0 }));
            Assert.Throws<ArgumentNullException>(() => rows.FindEdges(EdgeKernelType.Size3x1, null));
        }

        [Fact]
        public void EdgeImagesTakeNegativeResponsesAsMagnitudeOrAsBlack()
        {
            var columns = FromGreys(3, 1, 10, 50, 200);
            var kernel = new[] { 1, 0, -1 };
            // Here left minus right is negative everywhere (10 - 50 = -40 and so on);
            // FindEdges1AsImage keeps the size, while FindEdges2AsImage turns every value black.
            Assert.Equal(new[] { 40, 190, 150 }, Greys(columns.FindEdges1AsImage(EdgeKernelType.Size3x1, kernel)));
            Assert.Equal(new[] { 0, 0, 0 }, Greys(columns.FindEdges2AsImage(EdgeKernelType.Size3x1, kernel)));

            // The Laplacian of a single 100 dot shows 100 around it and 0 at the dot.
            Assert.Equal(new[] { 100, 100, 100, 100, 0, 100, 100, 100, 100 }, Greys(FromGreys(3, 3, 0, 0, 0, 0, 100, 0, 0, 0, 0).FindEdgesLaplacian()));
            Assert.Equal(new[] { 0, 180, 180, 0, 180, 180 }, Greys(FromGreys(3, 2, 0, 0, 255, 0, 0, 255).FindEdgesSobel()));
        }

        [Fact]
        public void DilateAndErodeTakeTheBrightestOrDarkestMaskedNeighbour()
        {
            var colours = FromColours(3, 1, 0x0000ff, 0xff0000, 0x00ff00);
            // The chosen neighbour's whole colour is copied, not a per-channel maximum; green
            // (intensity 151) beats red (76).
            Assert.Equal(new[] { 0xff0000, 0x00ff00, 0x00ff00 }, Colours(colours.Dilate(MorphologyKernelType.Size3x1, new[] { 1, 1, 1 })));
            Assert.Equal(new[] { 0x0000ff, 0x0000ff, 0xff0000 }, Colours(colours.Erode(MorphologyKernelType.Size3x1, new[] { 1, 1, 1 })));

            var line = FromGreys(5, 3, 0, 0, 0, 0, 0, 0, 0, 200, 0, 0, 0, 0, 0, 0, 0);
            // The default kernel includes diagonals, so the 200 at (2,1) spreads to x 1–3 of row
            // 0.
            Assert.Equal(new[] { 0, 200, 200, 200, 0 }, Greys(line.Dilate())[0..5]);
            // A vertical 1×3 kernel spreads the pixel only up and down.
            Assert.Equal(new[] { 0, 0, 200, 0, 0, 0, 0, 200, 0, 0, 0, 0, 200, 0, 0 }, Greys(line.Dilate(MorphologyKernelType.Size1x3, new[] { 1, 1, 1 })));
            // Dilating and then eroding with the same row kernel brings row 1 back to the single
            // pixel.
            Assert.Equal(new[] { 0, 0, 200, 0, 0 }, Greys(line.Dilate(MorphologyKernelType.Size3x1, new[] { 1, 1, 1 }).Erode(MorphologyKernelType.Size3x1, new[] { 1, 1, 1 }))[5..10]);
            // The default erosion removes the lone bright pixel.
            Assert.All(Greys(line.Erode()), g => Assert.Equal(0, g));

            // Looking only to the right, the last column has no masked cell and keeps its level.
            var rightOnly = new[] { 0, 0, 1 };
            Assert.Equal(new[] { 20, 30, 30 }, Greys(FromGreys(3, 1, 10, 20, 30).Erode(MorphologyKernelType.Size3x1, rightOnly)));
            Assert.Equal(new[] { 20, 10, 10 }, Greys(FromGreys(3, 1, 30, 20, 10).Dilate(MorphologyKernelType.Size3x1, rightOnly)));

            // A 3×3 kernel needs nine weights, so three are refused.
            Assert.Throws<ArgumentException>(() => line.Dilate(MorphologyKernelType.Size3x3, new[] { 1, 1, 1 }));
            Assert.Throws<ArgumentNullException>(() => line.Erode(MorphologyKernelType.Size3x3, null));
        }

        [Fact]
        public void DistanceMapsScaleTheDistanceToTheNearestBlackPixel()
        {
            var greys = Enumerable.Repeat(255, 81).ToArray();
            greys[4 * 9 + 4] = 0;
            var image = FromGreys(9, 9, greys);

            // Distances are scaled so that 4 maps to 255, truncated: 2 gives 127, 3 gives 191 and
            // the diagonal √2 gives 90. The corner, about 5.66 away, is clamped to 255.
            var map = image.CreateEuclideanDistanceMap(4);
            Assert.Equal((0, 127, 191, 255, 90, 255), (map[4 * 9 + 4], map[4 * 9 + 6], map[4 * 9 + 7], map[4 * 9 + 8], map[5 * 9 + 5], map[0]));
            Assert.Equal(map.Select(b => (int)b).ToArray(), Greys(image.CreateEuclideanDistanceMapImage(4)));

            // 3 and 17 are outside the accepted range of maximum distances.
            Assert.Throws<ArgumentOutOfRangeException>(() => image.CreateEuclideanDistanceMap(3));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.CreateEuclideanDistanceMapImage(17));
        }
    }
}
