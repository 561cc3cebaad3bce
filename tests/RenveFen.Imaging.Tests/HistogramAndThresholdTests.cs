/*
 * Checks histograms and the threshold operations on one-row images whose levels are chosen so each
 * count, statistic and cut-off can be worked by hand. Histograms are built for the channels a
 * ColourChannel value selects, optionally over a region, and give counts, minimum, maximum, mean
 * and median. The threshold methods take percentages of the 0–255 range, and the colour thresholds
 * map each pixel to a palette entry.
 */
using System;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class HistogramAndThresholdTests
    {
        /// <summary>
        /// Two pixels of (10,20,30), one pure red and one black; their intensities 18, 18, 76 and 0
        /// are what the intensity tests below rely on.
        /// </summary>
        private static readonly IBitmapImage Image = FromColours(4, 1, 0x0a141e, 0x0a141e, 0xff0000, 0x000000);

        [Fact]
        public void GetHistogramsCountsTheChosenChannels()
        {
            var rgb = Image.GetHistograms(ColourChannel.RGB);
            Assert.Equal((2u, 1u, 1u), (rgb.HistogramR.Data[10], rgb.HistogramR.Data[255], rgb.HistogramR.Data[0]));
            Assert.Equal((2u, 2u), (rgb.HistogramG.Data[20], rgb.HistogramG.Data[0]));
            Assert.Equal((2u, 2u), (rgb.HistogramB.Data[30], rgb.HistogramB.Data[0]));
            // Asking for RGB alone leaves the intensity histogram empty rather than null.
            Assert.Equal(0, rgb.HistogramI.Count());

            var intensity = Image.GetHistograms(ColourChannel.Intensity);
            Assert.Equal((1u, 2u, 1u), (intensity.HistogramI.Data[0], intensity.HistogramI.Data[18], intensity.HistogramI.Data[76]));
            Assert.Equal(0, intensity.HistogramR.Count());

            var both = Image.GetHistograms(ColourChannel.IntensityAndRGB);
            Assert.Equal((4, 4), (both.HistogramI.Count(), both.HistogramB.Count()));

            // The region starts at x 1 and is 2 wide and 1 high, so it covers only the second and
            // third pixels.
            var region = Image.GetHistograms(ColourChannel.Intensity, 1, 0, 2, 1);
            Assert.Equal((1u, 1u, 2), (region.HistogramI.Data[18], region.HistogramI.Data[76], region.HistogramI.Count()));

            // A region starting past the 4-pixel width, or 2 rows high in a 1-row image, is
            // refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => Image.GetHistograms(ColourChannel.RGB, 4, 0, 1, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => Image.GetHistograms(ColourChannel.RGB, 0, 0, 1, 2));
        }

        [Fact]
        public void HistogramsGiveTheirStatistics()
        {
            var histogram = Image.GetHistograms(ColourChannel.Intensity).HistogramI;
            // Counting between 1 and 100 or between 100 and 1 gives the same 3 (levels 18, 18,
            // 76), so the bounds may come in either order.
            Assert.Equal((4, 3, 3), (histogram.Count(), histogram.Count(1, 100), histogram.Count(100, 1)));
            // The mean is (0+18+18+76)/4 = 28, and the median of 0, 18, 18, 76 is 18.
            Assert.Equal((0, 76, 28, 18), (histogram.Min(), histogram.Max(), histogram.Mean(), histogram.Median()));
            Assert.Equal(256, histogram.ToTuples().Count);
            Assert.Equal((18, 2), histogram.ToTuples()[18]);
            // Both bounds must lie within 0–255.
            Assert.Throws<ArgumentOutOfRangeException>(() => histogram.Count(-1, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => histogram.Count(0, 256));

            // With an even count the lower of the two middle levels is taken: 0,1,2,3 gives 1.
            Assert.Equal(1, FromGreys(4, 1, 0, 1, 2, 3).GetHistograms(ColourChannel.Intensity).HistogramI.Median());
            Assert.Equal(200, FromGreys(1, 1, 200).GetHistograms(ColourChannel.Intensity).HistogramI.Median());
            var empty = Image.GetHistograms(ColourChannel.RGB).HistogramI;
            // An empty histogram gives 0 for every statistic rather than throwing.
            Assert.Equal((0, 0, 0, 0), (empty.Min(), empty.Max(), empty.Mean(), empty.Median()));
        }

        [Fact]
        public void StatisticsTextHasAHeadingAndALinePerLevel()
        {
            var text = Image.GetHistograms(ColourChannel.IntensityAndRGB).ToString();
            // One heading line plus one line for each level 0–255.
            Assert.Equal(257, text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
        }

        [Fact]
        public void ThresholdsSetLevelsAboveAndBelowAndPassTheRest()
        {
            var image = FromGreys(6, 1, 10, 51, 52, 150, 204, 255);
            // 20% of 255 is 51, so 10 and 51 become 10% of 255, 25.5, held as 25; 80% is 204, so
            // 204 and 255 become 90%, 229.5, held as 229; 52 and 150 pass unchanged.
            Assert.Equal(new[] { 25, 25, 52, 150, 229, 229 }, Greys(image.Threshold(20, 10, 80, 90)));
            // A lower cut-off above the upper one is an argument error.
            Assert.Throws<ArgumentException>(() => image.Threshold(60, 0, 40, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.Threshold(0, 0, 101, 0));

            var levels = FromGreys(4, 1, 0, 126, 127, 200);
            // Half of 255 is 127.5: 126 falls to 0 and 127 rises to 255, and true inverts the
            // result.
            Assert.Equal(new[] { 0, 0, 255, 255 }, Greys(levels.ThresholdBinary(50)));
            Assert.Equal(new[] { 0, 0, 255, 255 }, Greys(levels.ThresholdBinary(50, false)));
            Assert.Equal(new[] { 255, 255, 0, 0 }, Greys(levels.ThresholdBinary(50, true)));
            Assert.Throws<ArgumentOutOfRangeException>(() => levels.ThresholdBinary(101));

            Assert.Equal(new[] { 0, 100, 152, 255 }, Greys(FromGreys(4, 1, 0, 100, 152, 153).ThresholdCeiling(60)));
            Assert.Equal(new[] { 0, 103, 254, 255 }, Greys(FromGreys(4, 1, 102, 103, 254, 255).ThresholdFloor(40)));
            Assert.Throws<ArgumentOutOfRangeException>(() => levels.ThresholdFloor(-1));
        }

        [Fact]
        public void ThresholdColourPicksTheNearestPaletteColour()
        {
            var image = FromColours(3, 1, 0xff0000, 0xfefefe, 0x646464);
            // Without a palette a built-in one is used, and these three expected colours come from
            // it.
            Assert.Equal(new[] { 0xed1c24, 0xffffff, 0x7f7f7f }, Colours(image.ThresholdColour()));
            // The near-white pixel goes to orange, far closer in RGB than black; grey 100 is 30000
            // from black in squared distance and 34809 from orange, so it goes to black.
            Assert.Equal(new[] { 0xff8000, 0xff8000, 0x000000 }, Colours(image.ThresholdColour(new[] { 0xff8000, 0x000000 })));
            Assert.Equal(new[] { 0xc80000, 0x0000c8 }, Colours(FromColours(2, 1, 0xff0000, 0x3232a0).ThresholdColour(new[] { (200, 0, 0), (0, 0, 200) })));
            // A palette with only one colour is refused here, though the overloads with an
            // accuracy below accept one.
            Assert.Throws<ArgumentException>(() => image.ThresholdColour(new[] { 0 }));
        }

        [Fact]
        public void ThresholdColourWithAccuracyFallsBackToTheDefaultColour()
        {
            var image = FromColours(2, 1, 0xff8000, 0x0000ff);
            // The exact orange stays; blue is too far from the only palette colour at accuracy
            // 0.9, so it takes the default colour.
            Assert.Equal(new[] { 0xff8000, 0x00ff80 }, Colours(image.ThresholdColour(new[] { 0xff8000 }, 0.9f, 0x00ff80)));
            Assert.Equal(new[] { 0x0000ff, 0x102030 }, Colours(FromColours(2, 1, 0x0000ff, 0xff0000).ThresholdColour(new[] { (0, 0, 255) }, 0.9f, (16, 32, 48))));
            // An accuracy of 2 is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => image.ThresholdColour(new[] { (0, 0, 255) }, 2f, (0, 0, 0)));
        }
    }
}
