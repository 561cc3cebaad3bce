/*
 * Checks that images written by Save, SavePng and SaveJpeg load back through BitmapImage.Load with
 * their size, resolution and colours, exactly for bitmap and PNG and within a tolerance for JPEG.
 * Load is also fed a PNG with alpha, files picked by extension, JPEG 2000 files from the Data
 * folder and a JPEG carrying a hand-built EXIF block, whose property items survive Copy and print
 * through ToDelimitedString. The helpers at the end build the shared two-tone image, compare
 * colours within a tolerance and assemble that EXIF JPEG byte by byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenveFen.Imaging;
using Xunit;

namespace RenveFen.Imaging.Tests
{
    public class SaveLoadTests
    {
        [Fact]
        public void SaveToBitmapStreamAndLoadBackKeepsColoursSizeAndDpi()
        {
            // The 150 passed here must come back as Dpi after the round trip.
            var image = BitmapImage.Create(5, 3, true, 150);
            image.Plot(0, 0, 255, 0, 0);
            image.Plot(4, 2, 10, 20, 30);
            image.Plot(2, 1, 0x123456);

            var stream = new MemoryStream();
            image.Save(stream);
            // GetRawFileSize predicts the exact byte count Save writes.
            Assert.Equal(image.GetRawFileSize(), (int)stream.Length);
            // Writing leaves the memory stream at its end, so it is rewound before loading.
            stream.Position = 0;
            var loaded = BitmapImage.Load(stream);

            Assert.Equal((5, 3, 150), (loaded.Width, loaded.Height, loaded.Dpi));
            Assert.Equal((255, 0, 0), loaded.ColourAt(0, 0));
            Assert.Equal((10, 20, 30), loaded.ColourAt(4, 2));
            Assert.Equal(0x123456, loaded.ColourCodeAt(2, 1));
            // A pixel never plotted loads as black.
            Assert.Equal((0, 0, 0), loaded.ColourAt(1, 1));
        }

        [Fact]
        public void SavePngAndSaveJpegToStreamsLoadAgain()
        {
            var image = TwoToneImage();

            var png = new MemoryStream();
            image.SavePng(png);
            png.Position = 0;
            var fromPng = BitmapImage.Load(png);
            Assert.Equal((8, 6), (fromPng.Width, fromPng.Height));
            // PNG is lossless, so both halves come back exactly.
            Assert.Equal(0x2040c0, fromPng.ColourCodeAt(6, 3));
            Assert.Equal(0xf0f0f0, fromPng.ColourCodeAt(1, 3));

            var jpeg = new MemoryStream();
            image.SaveJpeg(jpeg, 100);
            jpeg.Position = 0;
            var fromJpeg = BitmapImage.Load(jpeg);
            // JPEG is lossy, so colours are compared within 12 or 20 per channel; an image created
            // without a resolution loads at 96.
            Assert.Equal((8, 6, 96), (fromJpeg.Width, fromJpeg.Height, fromJpeg.Dpi));
            AssertNear((0xf0, 0xf0, 0xf0), fromJpeg.ColourAt(0, 0), 12);
            AssertNear((0x20, 0x40, 0xc0), fromJpeg.ColourAt(7, 5), 20);
        }

        [Fact]
        public void LoadReadsImagesWithAnAlphaChannelAndDropsIt()
        {
            // A bitmap with alpha, written as PNG by System.Drawing rather than by the library.
            var argb = new System.Drawing.Bitmap(3, 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            argb.SetPixel(0, 0, System.Drawing.Color.FromArgb(128, 255, 0, 0));
            argb.SetPixel(2, 1, System.Drawing.Color.FromArgb(255, 10, 20, 30));
            var png = new MemoryStream();
            argb.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;

            var loaded = BitmapImage.Load(png);
            Assert.Equal((3, 2), (loaded.Width, loaded.Height));
            // The red pixel was half transparent yet loads as full red, so alpha is dropped rather
            // than blended.
            Assert.Equal((255, 0, 0), loaded.ColourAt(0, 0));
            Assert.Equal((10, 20, 30), loaded.ColourAt(2, 1));
            // The pixel never set is transparent black and loads as black.
            Assert.Equal((0, 0, 0), loaded.ColourAt(1, 0));
        }

        [Fact]
        public void LoadFromPathTakesJpegAndPngFilesAndRefusesOtherTypes()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var image = TwoToneImage();
                // The upper-case .PNG extension is still recognised when loading.
                image.SavePng(Path.Combine(dir, "a.PNG"));
                image.SaveJpeg(Path.Combine(dir, "b.jpeg"), 95);
                image.SaveJpeg(Path.Combine(dir, "c.jpg"), 95);

                Assert.Equal(0x2040c0, BitmapImage.Load(Path.Combine(dir, "a.PNG")).ColourCodeAt(7, 0));
                foreach (var name in new[] { "b.jpeg", "c.jpg" })
                {
                    var loaded = BitmapImage.Load(Path.Combine(dir, name));
                    AssertNear((0xf0, 0xf0, 0xf0), loaded.ColourAt(1, 1), 12);
                }
                File.WriteAllBytes(Path.Combine(dir, "d.gif"), new byte[] { 1 });
                // A .gif file is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => BitmapImage.Load(Path.Combine(dir, "d.gif")));
            }
            finally
            {
                // The temporary directory is removed even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SaveJpegHandsTheQualityToTheEncoderAndChecksItsArguments()
        {
            var noise = BitmapImage.Create(16, 16);
            // Multiplying and mixing coordinates gives a busy pattern that compresses poorly, so
            // the quality setting makes a clear difference to the size.
            noise.ForEachRgbPixel((x, y) => ((x * 97 + y * 31) * 13 % 256, x * y * 53 % 256, (x * 71 ^ y * 29) % 256));
            var low = new MemoryStream();
            var high = new MemoryStream();
            noise.SaveJpeg(low, 10);
            noise.SaveJpeg(high, 95);
            // A lower quality must give a smaller file, which shows the value reaches the encoder.
            Assert.True(low.Length < high.Length);

            var image = TwoToneImage();
            Assert.Throws<ArgumentOutOfRangeException>(() => image.SaveJpeg(new MemoryStream(), 101));
            Assert.Throws<ArgumentNullException>(() => image.SaveJpeg((Stream)null, 50));
            Assert.Throws<ArgumentNullException>(() => image.SavePng((Stream)null));
        }

        [Fact]
        public void LoadOfJpegFileKeepsExifItemsAndResolutionAndCopyKeepsThem()
        {
            // Written under a unique temporary name, loaded, then deleted before the assertions
            // run.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            File.WriteAllBytes(path, JpegWithExif());
            var loaded = BitmapImage.Load(path);
            File.Delete(path);

            // This image loads at 96 without the EXIF block, so the 150 comes from tag 282.
            Assert.Equal(150, loaded.Dpi);
            Assert.Equal("Test image", loaded.MetaData[270].GetString());
            Assert.Equal(ImgPropertyItemType.UInt16Array, loaded.MetaData[274].PropertyType);
            // The orientation is held as a short array and reads back as 1.
            Assert.Equal((ushort)1, loaded.MetaData[274].GetUInt16());
            // Rational values print as numerator/denominator.
            Assert.Equal("150/1", loaded.MetaData[282].ValueString);

            var copy = loaded.Copy();
            // Copy gives a dictionary of its own holding the same entries.
            Assert.NotSame(loaded.MetaData, copy.MetaData);
            Assert.Equal(loaded.MetaData.ToDelimitedString(), copy.MetaData.ToDelimitedString());

            // GDI+ on Linux cannot set the tags, which SaveJpeg skips; the image is still written.
            var resaved = new MemoryStream();
            copy.SaveJpeg(resaved, 90);
            resaved.Position = 0;
            Assert.Equal(8, BitmapImage.Load(resaved).Width);
        }

        [Fact]
        public void PropertyItemsGiveTheirValuesAsText()
        {
            var items = new Dictionary<int, ImgPropertyItem>();
            // Set adds an item under its id and replaces one already there.
            items.Set(new ImgPropertyItem(9, new byte[] { 1, 2 }));
            items.Set(new ImgPropertyItem(3, "abc"));
            items.Set(new ImgPropertyItem(5, new ushort[] { 7, 8 }));
            items.Set(new ImgPropertyItem(1, 4000000000u));
            items.Set(new ImgPropertyItem(2, new[] { Tuple.Create(1u, 2u), Tuple.Create(3u, 4u) }));
            items.Set(new ImgPropertyItem(4, -5));
            items.Set(new ImgPropertyItem(6, Tuple.Create(-1, 3)));
            items.Set(new ImgPropertyItem(3, "replaced"));

            // Seven ids remain, since the second item with id 3 replaced the first.
            Assert.Equal(7, items.Count);
            Assert.Equal(4000000000u, items[1].GetUInt32());
            Assert.Equal(Tuple.Create(-1, 3), items[6].GetInt32Pair());
            var lines = items.ToDelimitedString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Lines come out in id order, not insertion order, as id, type and value separated by
            // backticks; arrays join with commas and pairs with a slash.
            Assert.Equal(new[]
            {
                "1`UInt32Array`4000000000",
                "2`UInt32PairArray`1/2,3/4",
                "3`String`replaced",
                "4`Int32Array`-5",
                "5`UInt16Array`7,8",
                "6`Int32PairArray`-1/3",
                "9`ByteArray`1,2",
            }, lines);
        }

        [Fact]
        public void LoadOfJpeg2000FilesGivesTheirPixels()
        {
            // The file is read from the Data folder under the test's base directory, and every
            // pixel of the 4×3 image is checked.
            var colour = BitmapImage.Load(Path.Combine(AppContext.BaseDirectory, "Data", "colour.j2k"));
            Assert.Equal((4, 3, 96), (colour.Width, colour.Height, colour.Dpi));
            var expected = new[]
            {
                0xff0000, 0x00ff00, 0x0000ff, 0xffffff,
                0x000000, 0x804020, 0x0ac85a, 0xffff00,
                0x00ffff, 0xff00ff, 0x3c3c3c, 0xc86432,
            };
            for (var i = 0; i < expected.Length; i++)
            {
                // i % 4 is the column and i / 4 the row, so the table reads row by row.
                Assert.Equal(expected[i], colour.ColourCodeAt(i % 4, i / 4));
            }

            var grey = BitmapImage.Load(Path.Combine(AppContext.BaseDirectory, "Data", "grey.j2k"));
            Assert.Equal((3, 2), (grey.Width, grey.Height));
            // A greyscale file loads with equal channels.
            Assert.Equal((100, 100, 100), grey.ColourAt(1, 0));
            Assert.Equal((200, 200, 200), grey.ColourAt(2, 1));
        }

        [Fact]
        public void LoadOfDamagedJpeg2000FileThrowsTheDecodersException()
        {
            var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "colour.j2k"));
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".j2k");
            // Only the first 40 bytes are kept, cutting the file off partway.
            File.WriteAllBytes(path, bytes.Take(40).ToArray());
            try
            {
                // Assert.Throws needs the exact type, so Load lets the decoder's
                // InvalidDataException through rather than wrapping it.
                Assert.Throws<InvalidDataException>(() => BitmapImage.Load(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// 8×6, left four columns 0xf0f0f0 and right four 0x2040c0; the second fill overwrites the
        /// left half of the first.
        /// </summary>
        internal static IBitmapImage TwoToneImage()
        {
            var image = BitmapImage.Create(8, 6);
            image.RectFill(0, 0, 8, 6, 0x2040c0);
            image.RectFill(0, 0, 4, 6, 0xf0f0f0);
            return image;
        }

        /// <summary>
        /// Passes when each channel is within the tolerance of the expected one, inclusive at both
        /// ends.
        /// </summary>
        internal static void AssertNear((int r, int g, int b) expected, (int r, int g, int b) actual, int tolerance)
        {
            Assert.InRange(actual.r, expected.r - tolerance, expected.r + tolerance);
            Assert.InRange(actual.g, expected.g - tolerance, expected.g + tolerance);
            Assert.InRange(actual.b, expected.b - tolerance, expected.b + tolerance);
        }

        /// <summary>
        /// A JPEG written by SaveJpeg with an EXIF block put in after its JFIF segment: an image
        /// description, an orientation and an X resolution of 150/1.
        /// </summary>
        private static byte[] JpegWithExif()
        {
            // TIFF data for the EXIF block, little-endian as the "II" header declares.
            var tiff = new List<byte>();
            void U16(int v) { tiff.Add((byte)v); tiff.Add((byte)(v >> 8)); }
            // A 32-bit value is written as its low then high 16 bits, which keeps little-endian
            // order.
            void U32(uint v) { U16((int)(v & 0xffff)); U16((int)(v >> 16)); }
            tiff.AddRange("II*\0"u8.ToArray());
            // The first IFD begins right after the 8-byte header.
            U32(8);
            // Three entries of 12 bytes each: tag, type, count, then the value or an offset into
            // this TIFF data.
            U16(3);
            // The description is ASCII (type 2), 11 bytes with its terminator, too long for the
            // entry, so it sits at offset 50: 8 header + 2 count + 36 entries + 4 next-IFD.
            U16(270); U16(2); U32(11); U32(50);
            // A single SHORT (type 3) fits in the entry itself, padded to four bytes.
            U16(274); U16(3); U32(1); U16(1); U16(0);
            // The RATIONAL (type 5) sits at 62, just after the description padded to 12 bytes.
            U16(282); U16(5); U32(1); U32(62);
            // Zero marks that no further IFD follows.
            U32(0);
            tiff.AddRange("Test image\0\0"u8.ToArray());
            U32(150); U32(1);
            // The segment length is big-endian and counts its own 2 bytes and the 6-byte
            // "Exif\0\0" header as well as the TIFF data.
            var length = tiff.Count + 8;
            var segment = new List<byte> { 0xff, 0xe1, (byte)(length >> 8), (byte)length };
            segment.AddRange("Exif\0\0"u8.ToArray());
            segment.AddRange(tiff);

            var jpeg = new MemoryStream();
            TwoToneImage().SaveJpeg(jpeg, 90);
            var bytes = jpeg.ToArray();
            // The JPEG opens with a 2-byte start marker and a 2-byte APP0 marker; the big-endian
            // length at bytes 4–5 counts itself, so the JFIF segment ends at 4 plus that length.
            var afterJfif = 4 + (bytes[4] << 8 | bytes[5]);
            // The EXIF segment goes in there, between the JFIF segment and the rest of the file.
            return bytes.Take(afterJfif).Concat(segment).Concat(bytes.Skip(afterJfif)).ToArray();
        }
    }
}
