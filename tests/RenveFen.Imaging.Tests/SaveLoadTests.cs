using System.IO;
using RenveFen.Imaging;
using Xunit;

namespace RenveFen.Imaging.Tests
{
    public class SaveLoadTests
    {
        [Fact]
        public void SaveToBitmapStreamAndLoadBackKeepsColoursSizeAndDpi()
        {
            var image = BitmapImage.Create(5, 3, true, 150);
            image.Plot(0, 0, 255, 0, 0);
            image.Plot(4, 2, 10, 20, 30);
            image.Plot(2, 1, 0x123456);

            var stream = new MemoryStream();
            image.Save(stream);
            Assert.Equal(image.GetRawFileSize(), (int)stream.Length);
            stream.Position = 0;
            var loaded = BitmapImage.Load(stream);

            Assert.Equal((5, 3, 150), (loaded.Width, loaded.Height, loaded.Dpi));
            Assert.Equal((255, 0, 0), loaded.ColourAt(0, 0));
            Assert.Equal((10, 20, 30), loaded.ColourAt(4, 2));
            Assert.Equal(0x123456, loaded.ColourCodeAt(2, 1));
            Assert.Equal((0, 0, 0), loaded.ColourAt(1, 1));
        }

        [Fact]
        public void SavePngAndSaveJpegToStreamsLoadAgain()
        {
            var image = BitmapImage.Create(8, 6);
            image.RectFill(0, 0, 8, 6, 0x2040c0);
            image.RectFill(0, 0, 4, 6, 0xf0f0f0);

            var png = new MemoryStream();
            image.SavePng(png);
            png.Position = 0;
            var fromPng = BitmapImage.Load(png);
            Assert.Equal((8, 6), (fromPng.Width, fromPng.Height));
            Assert.Equal(0x2040c0, fromPng.ColourCodeAt(6, 3));
            Assert.Equal(0xf0f0f0, fromPng.ColourCodeAt(1, 3));

            var jpeg = new MemoryStream();
            image.SaveJpeg(jpeg, 100);
            jpeg.Position = 0;
            var fromJpeg = BitmapImage.Load(jpeg);
            Assert.Equal((8, 6), (fromJpeg.Width, fromJpeg.Height));
            Assert.InRange(fromJpeg.ColourAt(0, 0).r, 230, 255);
            Assert.InRange(fromJpeg.ColourAt(7, 5).b, 170, 215);
        }
    }
}
