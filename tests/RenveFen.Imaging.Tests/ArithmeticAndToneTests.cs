/*
 * Checks the arithmetic, mask and tone operations of BitmapImage on tiny images built by the
 * TestImages helpers, comparing exact output colours and the exception each bad argument raises.
 * Colours are written 0xRRGGBB, as the greyscale case bears out.
 */
using System;
using System.Linq;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class ArithmeticAndToneTests
    {
        [Fact]
        public void AddSumsChannelsScaledAndCapped()
        {
            var first = FromColours(2, 1, 0x6464c8, 0x0a1428);
            var second = FromColours(2, 1, 0x3c3c64, 0x010203);
            // Channels add and cap: 0x64 + 0x3c = 0xa0, while blue 0xc8 + 0x64 = 300 is capped at
            // 0xff.
            Assert.Equal(new[] { 0xa0a0ff, 0x0b162b }, Colours(first.Add(second)));
            // At factor 0.5 the second image is halved first, truncating: 0xc8 + 0x32 = 0xfa, and
            // 0x03 adds only 1.
            Assert.Equal(new[] { 0x8282fa, 0x0a1529 }, Colours(first.Add(second, 0.5f)));

            Assert.Throws<ArgumentOutOfRangeException>(() => first.Add(second, 2.5f));
            // A size mismatch raises ArgumentException here, while Difference raises
            // InvalidOperationException for it.
            Assert.Throws<ArgumentException>(() => first.Add(BitmapImage.Create(1, 1)));
            Assert.Throws<ArgumentNullException>(() => first.Add(null));
        }

        [Fact]
        public void SubtractAndDifferenceTakeChannelsApart()
        {
            var first = FromColours(2, 1, 0xc86432, 0x102030);
            var second = FromColours(2, 1, 0x6464c8, 0x203010);
            // Subtraction floors at zero per channel: 0x32 − 0xc8 gives 0.
            Assert.Equal(new[] { 0x640000, 0x000020 }, Colours(first.Subtract(second)));
            // The second image is halved first: 0xc8 − 0x32 = 0x96 and 0x30 − 0x08 = 0x28.
            Assert.Equal(new[] { 0x963200, 0x000828 }, Colours(first.Subtract(second, 0.5f)));
            Assert.Equal(new[] { 0x640096, 0x101020 }, Colours(first.Difference(second)));

            Assert.Throws<ArgumentOutOfRangeException>(() => first.Subtract(second, -1f));
            Assert.Throws<ArgumentOutOfRangeException>(() => first.Subtract(second, 3.5f));
            Assert.Throws<InvalidOperationException>(() => first.Difference(BitmapImage.Create(2, 2)));
        }

        [Fact]
        public void LogicalAndXorAndDifferenceUseTheSecondImageAsAMask()
        {
            var image = FromColours(3, 1, 0x102030, 0x405060, 0x708090);
            var mask = FromColours(3, 1, 0x000000, 0x000100, 0xffffff);
            // A pixel is kept where its mask pixel is non-zero, not by bitwise AND: 0x000100 keeps
            // all of 0x405060.
            Assert.Equal(new[] { 0, 0x405060, 0x708090 }, Colours(image.LogicalAnd(mask)));
            Assert.Equal(new[] { 0x102030, 0, 0 }, Colours(image.LogicalXor(mask)));

            // Pixels whose channels are all more than the tolerance apart keep their colour.
            var other = FromColours(3, 1, 0x112131, 0x405061, 0x000000);
            Assert.Equal(new[] { 0, 0, 0x708090 }, Colours(image.LogicalDifference(other)));
            // With tolerance 1f the first pixel, one step apart in every channel, keeps its
            // colour; only the second, two of whose channels match exactly, takes the given colour
            // 0xff0000.
            Assert.Equal(new[] { 0x102030, 0xff0000, 0x708090 }, Colours(image.LogicalDifference(other, 1f, 0xff0000)));

            Assert.Throws<ArgumentOutOfRangeException>(() => image.LogicalDifference(other, 2f, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.LogicalDifference(other, 1f, -1));
            Assert.Throws<ArgumentException>(() => image.LogicalAnd(BitmapImage.Create(1, 1)));
        }

        [Fact]
        public void ToGreyScaleAndToInverse()
        {
            var image = FromColours(2, 1, 0x6432c8, 0x000000);
            // Intensity (7×0xc8 + 38×0x32 + 19×0x64 + 32) >> 6 = 5232 >> 6 = 81 = 0x51.
            Assert.Equal(new[] { 0x515151, 0 }, Colours(image.ToGreyScale()));
            Assert.Equal(new[] { 0x9bcd37, 0xffffff }, Colours(image.ToInverse()));
        }

        [Fact]
        public void ChangeBrightnessScalesIntensity()
        {
            var image = FromGreys(3, 1, 100, 200, 0);
            // Results fall just below 1.5 times: 100 gives 149, and 200 gives 254 rather than the
            // cap.
            Assert.Equal(new[] { 149, 254, 0 }, Greys(image.ChangeBrightness(1.5f)));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.ChangeBrightness(-1f));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.ChangeBrightness(4f));
        }

        [Fact]
        public void ApplyLutMapsIntensityOrEachChannel()
        {
            var image = FromColours(2, 1, 0x6432c8, 0x808080);
            var halves = Enumerable.Range(0, 256).Select(i => (uint)(i / 2)).ToArray();
            var inverse = Enumerable.Range(0, 256).Select(i => (uint)(255 - i)).ToArray();
            var seven = Enumerable.Repeat(7u, 256).ToArray();

            // One table maps intensity 81 to 40 and each channel is scaled by 40/81, truncated:
            // 100 gives 49 = 0x31.
            Assert.Equal(new[] { 0x311862, 0x404040 }, Colours(image.ApplyLut(halves)));
            // Three tables act per channel in argument order red, green, blue: 100/2 = 0x32, 255 −
            // 50 = 0xcd, blue 7.
            Assert.Equal(new[] { 0x32cd07, 0x407f07 }, Colours(image.ApplyLut(halves, inverse, seven)));

            Assert.Throws<ArgumentException>(() => image.ApplyLut(new uint[255]));
            Assert.Throws<ArgumentException>(() => image.ApplyLut(halves, inverse, Enumerable.Repeat(256u, 256).ToArray()));
        }

        [Fact]
        public void AutoContrastStretchesFromTheHistogram()
        {
            // Two dark pixels are more than 1.5% of 100, so the black bound stops below them at 4;
            // the white bound moves in to its cap of 242.
            var greys = Enumerable.Repeat(100, 100).ToArray();
            greys[0] = greys[1] = 5;
            var stretched = Greys(FromGreys(10, 10, greys).AutoContrast());
            // A linear stretch of 4..242 to 0..255 takes grey 100 to 96 × 255 / 238 = 102.9,
            // truncated to 102.
            Assert.Equal(new[] { 0, 0, 102 }, stretched[0..3]);
        }

        [Fact]
        public void HEqualizeSpreadsLevelsByTheirShare()
        {
            var image = FromGreys(4, 1, 0, 100, 100, 200);
            Assert.Equal(new[] { 0, 189, 189, 253 }, Greys(image.HEqualize()));
            // Factor 0.5 lands halfway between original and full result: (100 + 189) / 2 = 144.5
            // gives 144.
            Assert.Equal(new[] { 0, 144, 144, 226 }, Greys(image.HEqualize(0.5f)));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.HEqualize(1.5f));
        }

        [Fact]
        public void HEqualizeLocalEqualizesEachPixelAgainstItsNeighbours()
        {
            var image = FromGreys(3, 3, 100, 100, 100, 100, 200, 100, 100, 100, 100);
            var equalized = Greys(image.HEqualizeLocal());
            Assert.Equal((225, 254), (equalized[0], equalized[4]));
            // An all-black image has nothing to spread and stays black.
            Assert.All(Greys(BitmapImage.Create(2, 5).HEqualizeLocal()), g => Assert.Equal(0, g));
        }
    }
}
