/*
 * Builds small test bitmaps from flat, row-major lists of colour codes or grey levels, and reads
 * images back into flat integer arrays in the same order.
 */
using System.Linq;
using RenveFen.Imaging;

namespace RenveFen.Imaging.Tests
{
    /// <summary>
    /// Small images for the tests, from colour codes (0xRRGGBB) or grey levels listed row by row.
    /// </summary>
    internal static class TestImages
    {
        internal static IBitmapImage FromColours(int width, int height, params int[] colours)
        {
            var image = BitmapImage.Create(width, height);
            for (var i = 0; i < colours.Length; i++)
            {
                // Index i maps to column i % width and row i / width, so with width 3 the index 4
                // lands at (1, 1).
                image.Plot(i % width, i / width, colours[i]);
            }
            return image;
        }

        internal static IBitmapImage FromGreys(int width, int height, params int[] greys)
        {
            // Each grey is cast to a byte, so values outside 0–255 wrap, e.g. 256 becomes 0.
            return BitmapImage.CreateFrom8bpp(greys.Select(g => (byte)g).ToArray(), width, height, true, 96);
        }

        internal static int[] Colours(IBitmapImage image)
        {
            // Visits pixels row by row, in the order FromColours writes them.
            return Enumerable.Range(0, image.Width * image.Height).Select(i => image.ColourCodeAt(i % image.Width, i / image.Width)).ToArray();
        }

        internal static int[] Greys(IBitmapImage image)
        {
            return image.GetIntensityData().Select(b => (int)b).ToArray();
        }
    }
}
