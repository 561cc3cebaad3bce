/*
 * Checks image creation, raw 24-bit and 8-bit import, binary thresholding, pixel reads, the
 * grey-scale test, copying, cropping, blank images and pasting. Pixels are checked with the
 * TestImages helpers Colours and Greys. The tests trace row padding and stored byte order,
 * including the reversed rows of bottom-up images. Paste is checked at full and half opacity, with
 * a source rectangle, with a key colour and with clipping at the destination start.
 */
using System;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class CreateAndCopyTests
    {
        [Fact]
        public void CreateMakesTopDownOrBottomUpImagesWithPaddedRows()
        {
            var topDown = BitmapImage.Create(3, 2);
            // A row of 3 pixels takes 9 bytes and is padded to 12, a multiple of 4.
            Assert.Equal((3, 2, 12, 96, true), (topDown.Width, topDown.Height, topDown.Stride, topDown.Dpi, topDown.IsTopDown));
            // The size is 54 header bytes plus 2 rows of 12 bytes.
            Assert.Equal(54 + 24, topDown.GetRawFileSize());

            var bottomUp = BitmapImage.Create(3, 2, false, 72);
            // In a bottom-up image row 0 is stored last, so pixel (0,0) sits at offset 12, with
            // its bytes in blue, green, red order.
            bottomUp.Plot(0, 0, 1, 2, 3);
            Assert.Equal((false, 72), (bottomUp.IsTopDown, bottomUp.Dpi));
            Assert.Equal(new byte[] { 3, 2, 1 }, bottomUp.GetImageData()[12..15]);
            Assert.Equal((1, 2, 3), bottomUp.ColourAt(0, 0));

            Assert.Throws<ArgumentOutOfRangeException>(() => BitmapImage.Create(-1, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => BitmapImage.Create(2, 40000));
        }

        [Fact]
        public void CreateFromRawDataReadsRowsInTheGivenOrder()
        {
            // Each 2-pixel row has 6 colour bytes in blue, green, red order plus 2 padding bytes.
            var data = new byte[] { 10, 20, 30, 40, 50, 60, 0, 0, 70, 80, 90, 100, 110, 120, 0, 0 };
            var topDown = BitmapImage.CreateFrom24bpp(data, 2, 2, true, 96);
            // Top-down data puts row 0 first, so bytes 10, 20, 30 read back as red 30, green 20,
            // blue 10.
            Assert.Equal((30, 20, 10), topDown.ColourAt(0, 0));
            Assert.Equal((120, 110, 100), topDown.ColourAt(1, 1));
            // Read bottom-up, the second stored row becomes row 0, giving (90, 80, 70).
            Assert.Equal((90, 80, 70), BitmapImage.CreateFrom24bpp(data, 2, 2, false, 96).ColourAt(0, 0));
            // Two padded rows need 16 bytes, so 8 bytes are refused.
            Assert.Throws<ArgumentException>(() => BitmapImage.CreateFrom24bpp(new byte[8], 2, 2, true, 96));

            var grey = BitmapImage.CreateFrom8bpp(new byte[] { 0, 50, 100, 150, 200, 250 }, 3, 2, false, 96);
            // Each grey byte becomes an equal red, green and blue triple.
            Assert.Equal((250, 250, 250), grey.ColourAt(2, 1));
            Assert.Equal((50, 50, 50), grey.ColourAt(1, 0));
        }

        [Fact]
        public void CreateAsBinaryThresholdsInvertsAndPads()
        {
            // With the default threshold, values above 0 become white and 0 or below become black.
            var binary = BitmapImage.CreateAsBinary(new[] { -1, 0, 1, 5 }, 2, 2, true);
            Assert.Equal(new[] { 0, 0, 0xffffff, 0xffffff }, Colours(binary));

            // Between 10 (exclusive) and 30 (inclusive) is white, which toInverse turns black.
            var padded = BitmapImage.CreateAsBinary(new[] { 10, 20, 30, 40 }, 2, 2, false, 10, 30, true, true);
            // Padding adds a one-pixel border on each side, so 2×2 grows to 4×4, and the border
            // stays black while the inside is inverted.
            Assert.Equal((4, 4), (padded.Width, padded.Height));
            Assert.Equal(new[]
            {
                0, 0, 0, 0,
                0, 255, 0, 0,
                0, 0, 255, 0,
                0, 0, 0, 0,
            }, Greys(padded));
        }

        [Fact]
        public void PixelAccessReadsColoursIntensitiesAndData()
        {
            var image = FromColours(3, 2, 0x6432c8, 0xffffff, 0x000000, 0x808080, 0xff0000, 0x00ff00);

            Assert.Equal((100, 50, 200), image.ColourAt(0, 0));
            Assert.Equal(0x00ff00, image.ColourCodeAt(2, 1));
            // Intensity weights the channels, so pure red gives 76 and pure green gives 151, as
            // the next line shows.
            Assert.Equal(81, image.IntensityAt(0, 0));
            Assert.Equal(new[] { 81, 255, 0, 128, 76, 151 }, Greys(image));
            // Stored bytes are blue, green, red, so 0x6432c8 appears as 200, 50, 100.
            Assert.Equal(new byte[] { 200, 50, 100 }, image.GetImageData()[0..3]);
            // Offset 12 is the start of row 1 with stride 12, which is pixel (0,1), 0x808080.
            Assert.Equal(new byte[] { 128, 128, 128 }, image.GetImageData()[12..15]);
        }

        [Fact]
        public void IsGreyScaleTellsGreyFromColourAlsoForImagesItShrinks()
        {
            // Bin counts are compared with a tolerance of 5 pixels.
            Assert.True(FromGreys(3, 1, 0, 90, 255).IsGreyScale());
            Assert.False(FromColours(6, 1, 0x2080ff, 0x2080ff, 0x2080ff, 0x2080ff, 0x2080ff, 0x2080ff).IsGreyScale());

            var wide = BitmapImage.Create(300, 4);
            wide.RectFill(0, 0, 150, 4, 0x404040);
            wide.RectFill(150, 0, 150, 4, 0xc0c0c0);
            // Two flat grey halves count as grey-scale; painting the top two rows orange below
            // makes the check fail.
            Assert.True(wide.IsGreyScale());
            wide.RectFill(0, 0, 300, 2, 0xff4000);
            Assert.False(wide.IsGreyScale());
        }

        [Fact]
        public void CopyCropAndBlankImageGiveNewImages()
        {
            var image = FromColours(4, 3,
                0x000001, 0x000002, 0x000003, 0x000004,
                0x000005, 0x000006, 0x000007, 0x000008,
                0x000009, 0x00000a, 0x00000b, 0x00000c);

            var copy = image.Copy();
            // Plotting on the copy leaves the source unchanged, so the copy has its own pixel
            // buffer.
            copy.Plot(0, 0, 0xffffff);
            Assert.Equal(1, image.ColourCodeAt(0, 0));
            Assert.Equal(Colours(image)[1..], Colours(copy)[1..]);

            // The crop at (1,1) of size 2×2 picks values 6, 7, 10 and 11.
            Assert.Equal(new[] { 6, 7, 0xa, 0xb }, Colours(image.Crop(1, 1, 2, 2)));
            // A start at x = 4 or a width of 5 leaves the 4-pixel width.
            Assert.Throws<ArgumentOutOfRangeException>(() => image.Crop(4, 0, 1, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => image.Crop(0, 0, 5, 1));

            var blank = image.CreateBlankImage();
            // The blank image keeps the size, stride and dpi but every pixel is black.
            Assert.Equal((4, 3, image.Stride, image.Dpi), (blank.Width, blank.Height, blank.Stride, blank.Dpi));
            Assert.All(Colours(blank), c => Assert.Equal(0, c));
        }

        [Fact]
        public void PasteCopiesAtFullOpacityAndBlendsOrSkipsOtherwise()
        {
            var source = FromColours(2, 2, 0xc8c8c8, 0x000000, 0x0000ff, 0xff0000);

            var full = Filled(4, 3, 0x646464);
            // At opacity 1 every source pixel is copied, the black one too.
            full.Paste(source, 1, 1);
            Assert.Equal(new[] { 0x646464, 0xc8c8c8, 0x000000, 0x646464 }, Colours(full)[4..8]);
            Assert.Equal(new[] { 0x0000ff, 0xff0000 }, Colours(full)[9..11]);

            var half = Filled(4, 3, 0x646464);
            half.Paste(source, 1, 1, 0.5f, true);
            // At opacity 0.5 with the flag set, grey 200 over 100 blends to 150 (0x96), and the
            // black source pixel is skipped, so 0x646464 stays.
            Assert.Equal(new[] { 0x969696, 0x646464 }, Colours(half)[5..7]);
            // Blue over 0x646464 blends to red 50, green 50 and blue (255 + 100) / 2 = 177.5,
            // truncated to 177 (0xb1).
            Assert.Equal(0x3232b1, half.ColourCodeAt(1, 2));

            // An opacity of 1.5 is out of range, and so is a start at x = 4.
            Assert.Throws<ArgumentOutOfRangeException>(() => half.Paste(source, 1, 1, 1.5f, false));
            Assert.Throws<ArgumentOutOfRangeException>(() => half.Paste(source, 4, 0));
        }

        [Fact]
        public void PasteTakesTheGivenSourceRectangleAndClipsAtTheDestinationStart()
        {
            var source = FromColours(2, 2, 0xc8c8c8, 0x000000, 0x0000ff, 0xff0000);

            var column = Filled(4, 3, 0x646464);
            // The source rectangle at (1,0), 1 wide and 2 high, is the right column, black over
            // red, placed at destination (3,0).
            column.Paste(source, 1, 0, 1, 2, 3, 0, 1f);
            Assert.Equal((0x000000, 0xff0000), (column.ColourCodeAt(3, 0), column.ColourCodeAt(3, 1)));
            Assert.Equal(0x646464, column.ColourCodeAt(2, 0));

            var keyed = Filled(4, 3, 0x646464);
            // Source row 1 is blue then red placed at (2,0); blue matches the key colour and is
            // skipped, so (2,0) keeps the background.
            keyed.Paste(source, 0, 1, 2, 1, 2, 0, 1f, 0x0000ff, 1f);
            Assert.Equal(new[] { 0x646464, 0x646464, 0x646464, 0xff0000 }, Colours(keyed)[0..4]);

            var clipped = Filled(4, 3, 0x646464);
            // A start at (-1,-1) clips away all but the bottom-right source pixel, which lands at
            // (0,0).
            clipped.Paste(source, -1, -1);
            Assert.Equal(new[] { 0xff0000, 0x646464 }, Colours(clipped)[0..2]);
        }

        private static IBitmapImage Filled(int width, int height, int colour)
        {
            var image = BitmapImage.Create(width, height);
            image.RectFill(0, 0, width, height, colour);
            return image;
        }
    }
}
