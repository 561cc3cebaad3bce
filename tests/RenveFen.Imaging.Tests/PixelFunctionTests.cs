/*
 * Checks the per-pixel function overloads, which call a delegate with a pixel's intensity or
 * channels, optionally its coordinates and its eight neighbours, and write the returned values
 * into a new image or, for the overloads taking only coordinates, into the image itself. Results
 * are truncated and clamped to 0–255, and neighbours outside the image read as a caller-given
 * value; 40000 and -32769 are refused as that value.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class PixelFunctionTests
    {
        // Levels 32, 64 and 128 scale back to a new intensity without rounding.
        private static readonly IBitmapImage Levels = FromGreys(3, 2, 64, 128, 32, 128, 64, 32);

        /// <summary>
        /// Nine levels 10 to 90 laid out row by row, so the centre pixel's neighbours are all the
        /// other eight.
        /// </summary>
        private static readonly IBitmapImage Tens = FromGreys(3, 3, 10, 20, 30, 40, 50, 60, 70, 80, 90);

        [Fact]
        public void ForEachIPixelSetsNewIntensitiesFromAFunction()
        {
            Assert.Equal(new[] { 32, 64, 16, 64, 32, 16 }, Greys(Levels.ForEachIPixel(i => i / 2)));
            // 64×1.5+0.9 is 96.9, written as 96: results are truncated, not rounded.
            Assert.Equal(new[] { 96, 192, 48, 192, 96, 48 }, Greys(Levels.ForEachIPixel(i => i * 1.5f + 0.9f)));
            // At (1,1) the level 64 gains 10+20 to give 94.
            Assert.Equal(new[] { 64, 138, 52, 148, 94, 72 }, Greys(Levels.ForEachIPixel((i, x, y) => i + x * 10 + y * 20)));
            // 1000 clamps to 255 and -3 to 0.
            Assert.Equal(new[] { 255, 255, 0, 255, 255, 0 }, Greys(Levels.ForEachIPixel((i, x, y) => i > 60 ? 1000 : -3)));

            var colour = FromColours(1, 1, 0x402080).ForEachIPixel(i => i * 2);
            // Doubling the intensity of (64,32,128) gives channels just under double, 0x40 to 0x7f
            // and 0x20 to 0x3f, with blue clamped at 0xff.
            Assert.Equal(0x7f3fff, colour.ColourCodeAt(0, 0));

            var seen = new ConcurrentBag<(int, int, int)>();
            Levels.ForEachIPixel((i, x, y) => seen.Add((i, x, y)));
            // The calls are gathered in a ConcurrentBag and sorted before comparing, so the test
            // does not depend on their order.
            Assert.Equal(new[] { (32, 2, 0), (32, 2, 1), (64, 0, 0), (64, 1, 1), (128, 0, 1), (128, 1, 0) }, seen.OrderBy(s => s));

            Assert.Throws<ArgumentNullException>(() => Levels.ForEachIPixel((Func<int, int>)null));
        }

        [Fact]
        public void ForEachIPixelWithNeighboursSeesTheEightAroundEachPixel()
        {
            // Every pixel of this 3×2 image has a 128 among its neighbours, so an outside value of
            // 5 changes nothing, while 255 outside wins everywhere because every pixel touches the
            // border.
            Assert.Equal(new[] { 128, 128, 128, 128, 128, 128 }, Greys(Levels.ForEachIPixel((i, n) => n.Max())));
            Assert.Equal(new[] { 128, 128, 128, 128, 128, 128 }, Greys(Levels.ForEachIPixel((i, n) => n.Max(), 5)));
            Assert.Equal(new[] { 255, 255, 255, 255, 255, 255 }, Greys(Levels.ForEachIPixel((i, n) => n.Max(), 255)));
            Assert.Equal(new[] { 0, 1, 2, 10, 11, 12 }, Greys(Levels.ForEachIPixel((i, x, y, n) => x + y * 10, 0)));

            Assert.Throws<ArgumentOutOfRangeException>(() => Levels.ForEachIPixel((i, n) => i, 40000));
        }

        [Fact]
        public void ForEachGsPixelWritesGreyResults()
        {
            var colour = FromColours(2, 1, 0x6432c8, 0xffffff);
            // Only the intensity reaches the function: (100,50,200) reads as 81, so 255−81 = 174
            // is written as grey 0xae.
            Assert.Equal(new[] { 0xaeaeae, 0 }, Colours(colour.ForEachGsPixel(i => 255 - i)));
            Assert.Equal(new[] { 0x515151, 0x0a0a0a }, Colours(colour.ForEachGsPixel((i, x, y) => x == 0 ? i : 10)));
            Assert.Equal(new[] { 0xffffff, 0 }, Colours(colour.ForEachGsPixel((i, x, y) => x == 0 ? 999 : -1)));

            int[] around = null;
            // The neighbours of the centre come clockwise from the pixel above: 20 above, 30
            // above-right, 60 right, and so round to 10 above-left.
            Tens.ForEachGsPixel((i, x, y, n) => { if (x == 1 && y == 1) around = (int[])n.Clone(); return i; }, -1);
            Assert.Equal(new[] { 20, 30, 60, 90, 80, 70, 40, 10 }, around);
            // n[2] is the right neighbour, so each pixel takes the larger of itself and the pixel
            // to its right, with 0 past the right edge.
            Assert.Equal(new[] { 20, 30, 30, 50, 60, 60, 80, 90, 90 }, Greys(Tens.ForEachGsPixel((i, n) => Math.Max(i, n[2]), 0)));
            // Along the top row the pixel above is outside and reads as -1, which marks those
            // three pixels.
            Assert.Equal(new[] { 7, 7, 7, 40, 50, 60, 70, 80, 90 }, Greys(Tens.ForEachGsPixel((i, n) => n[0] < 0 ? 7 : i, -1)));

            // -32769, just below short.MinValue, is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => Tens.ForEachGsPixel((i, n) => i, short.MinValue - 1));
            Assert.Throws<ArgumentNullException>(() => Tens.ForEachGsPixel((Func<int, int>)null));
        }

        [Fact]
        public void ForEachRgbPixelMapsChannels()
        {
            var image = FromColours(2, 1, 0x6432c8, 0x010203);
            Assert.Equal(new[] { 0xc83264, 0x030201 }, Colours(image.ForEachRgbPixel((r, g, b) => (b, g, r))));
            Assert.Equal(new[] { 0x000064, 0x0a0001 }, Colours(image.ForEachRgbPixel((r, g, b, x, y) => (x * 10, y, r))));
            // Fractions are truncated here too: 50.9 becomes 50, 255.9 becomes 255 and 0.5 becomes
            // 0.
            Assert.Equal(new[] { 0x3232ff, 0x0002ff }, Colours(image.ForEachRgbPixel((r, g, b) => (r * 0.5f, g + 0.9f, 255.9f))));

            var seen = new ConcurrentBag<(int, int, int, int, int)>();
            image.ForEachRgbPixel((r, g, b, x, y) => seen.Add((r, g, b, x, y)));
            Assert.Equal(new[] { (1, 2, 3, 1, 0), (100, 50, 200, 0, 0) }, seen.OrderBy(s => s));

            Assert.Throws<ArgumentNullException>(() => image.ForEachRgbPixel((Action<int, int, int, int, int>)null));
        }

        [Fact]
        public void InPlaceFunctionsWriteIntoTheImageAndLaterFiltersSeeIt()
        {
            var grey = FromGreys(3, 1, 10, 20, 30);
            // Erode gives each pixel the lowest level among itself and its neighbours, so 10,20,30
            // becomes 10,10,20.
            Assert.Equal(new[] { 10, 10, 20 }, Greys(grey.Erode()));
            // This overload passes only coordinates and writes the results back into grey itself,
            // as the next assertion shows.
            grey.ForEachGsPixel((x, y) => 100 - x);
            Assert.Equal(new[] { 100, 99, 98 }, Greys(grey));
            // Erode now works on the rewritten levels 100,99,98.
            Assert.Equal(new[] { 99, 98, 98 }, Greys(grey.Erode()));

            var colour = FromColours(3, 1, 0x0a0a0a, 0x141414, 0x1e1e1e);
            Assert.Equal(new[] { 20, 30, 30 }, Greys(colour.Dilate()));
            colour.ForEachRgbPixel((x, y) => (200 - x, 0, x));
            Assert.Equal(new[] { 0xc80000, 0xc70001, 0xc60002 }, Colours(colour));
            // Dilate hands each pixel a whole neighbouring colour, not per-channel maxima: the
            // middle pixel takes 0xc80000 from its left, not 0xc80002.
            Assert.Equal(new[] { 0xc80000, 0xc80000, 0xc70001 }, Colours(colour.Dilate()));
        }
    }
}
