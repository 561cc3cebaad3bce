/*
 * Checks drawing on new images: points, lines, filled rectangles and styled text. Plot, PlotLine
 * and RectFill count rows from the top. The G-prefixed versions count rows from the bottom. Lines
 * and rectangles that reach past the image are refused before anything is drawn. DrawText is
 * checked for margin, colours, bold, italic, underline, entities and markup errors.
 */
using System;
using System.Linq;
using RenveFen.Imaging;
using Xunit;
using static RenveFen.Imaging.Tests.TestImages;

namespace RenveFen.Imaging.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// These text tests depend on this font being installed where they run.
        /// </summary>
        private const string Font = "DejaVu Sans";

        [Fact]
        public void PlotWritesAtTopCountedRowsAndGPlotAtBottomCountedRows()
        {
            var image = BitmapImage.Create(3, 3);
            // Plot without a colour draws white.
            image.Plot(0, 0);
            image.Plot(1, 0, 0x102030);
            image.Plot(2, 0, 1, 2, 3);
            // GPlot counts y from the bottom, so y = 0 lands in the last row and y = 1 in the
            // middle row.
            image.GPlot(0, 0);
            image.GPlot(1, 0, 0x405060);
            image.GPlot(2, 1, 4, 5, 6);

            Assert.Equal(new[]
            {
                0xffffff, 0x102030, 0x010203,
                0, 0, 0x040506,
                0xffffff, 0x405060, 0,
            }, Colours(image));
        }

        [Fact]
        public void PlotLineDrawsShallowSteepAndVerticalLinesAndAngledOnes()
        {
            var shallow = BitmapImage.Create(5, 4);
            // Going from (0,0) to (4,2) gives one pixel per column, with y rounded along the
            // slope.
            shallow.PlotLine(0, 0, 4, 2, 0xffffff);
            Assert.Equal(new[]
            {
                255, 0, 0, 0, 0,
                0, 255, 255, 0, 0,
                0, 0, 0, 255, 255,
                0, 0, 0, 0, 0,
            }, Greys(shallow));

            var steep = BitmapImage.Create(3, 4);
            // A steep line gives one pixel per row instead.
            steep.PlotLine(1, 3, 0, 0, 0xffffff);
            steep.PlotLine(2, 3, 2, 1, 0xffffff);
            Assert.Equal(new[]
            {
                255, 0, 0,
                255, 0, 255,
                0, 255, 255,
                0, 255, 255,
            }, Greys(steep));

            var angled = BitmapImage.Create(5, 5);
            // From a start point, an angle and a length, the end point is returned; angle 0 runs
            // down the rows, so (1,0) with length 3 ends at (1,3).
            Assert.Equal((1, 3), angled.PlotLine(1, 0, 0f, 3, 0xffffff));
            // At 30 degrees with length 4, x moves by 4 × sin 30° = 2 to 4 and y by 4 × cos 30° ≈
            // 3.46, which gives 3.
            Assert.Equal((4, 3), angled.PlotLine(2, 0, (float)(Math.PI / 6), 4, 0xffffff));
            Assert.Equal(255, angled.IntensityAt(1, 2));
            Assert.Equal(255, angled.IntensityAt(3, 2));
        }

        [Fact]
        public void GPlotLineCountsRowsFromTheBottom()
        {
            var image = BitmapImage.Create(4, 3);
            // Row 0 of GPlotLine is the bottom row.
            image.GPlotLine(0, 0, 3, 0, 0xffffff);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0, 255, 255, 255, 255 }, Greys(image));
            // In bottom-counted rows, angle 0 runs upward, so (0,0) to (0,2) ends in the top row,
            // which IntensityAt reads as row 0.
            Assert.Equal((0, 2), image.GPlotLine(0, 0, 0f, 2, 0x808080));
            Assert.Equal(128, image.IntensityAt(0, 0));
        }

        [Fact]
        public void LinesMustEndInsideTheImage()
        {
            var image = BitmapImage.Create(4, 3);
            // x = 4 is past a width of 4 and y = 3 past a height of 3.
            Assert.Throws<ArgumentException>(() => image.PlotLine(0, 0, 4, 0, 0xffffff));
            Assert.Throws<ArgumentException>(() => image.PlotLine(0, 0, 0, 3, 0xffffff));
            Assert.Throws<ArgumentException>(() => image.GPlotLine(0, 0, 0, 3, 0xffffff));
            // The refused calls draw nothing at all.
            Assert.All(Greys(image), g => Assert.Equal(0, g));
        }

        [Fact]
        public void RectFillFillsFromTheTopAndGRectFillFromTheBottom()
        {
            var image = BitmapImage.Create(4, 3);
            image.RectFill(1, 0, 2, 2, 0xffffff);
            image.GRectFill(0, 0, 2, 1, 0x808080);
            // GRectFill at y = 0 fills the bottom row.
            Assert.Equal(new[] { 0, 255, 255, 0, 0, 255, 255, 0, 128, 128, 0, 0 }, Greys(image));
            // x 3 plus width 2 passes the width, and y 2 plus height 2 passes the height.
            Assert.Throws<ArgumentException>(() => image.RectFill(3, 0, 2, 1, 0));
            Assert.Throws<ArgumentException>(() => image.GRectFill(0, 2, 1, 2, 0));
        }

        [Fact]
        public void DrawTextDrawsTheRunsInTheirColoursInsideTheMargin()
        {
            // The arguments are the text, font, size, text colour, background colour and margin.
            var text = BitmapImage.DrawText("<B>Hi</B> there", Font, 24, 0x2040ff, 0xffff00, 5);
            var plain = BitmapImage.DrawText("Hi there", Font, 24, 0x2040ff, 0xffff00, 5);

            // The bold run makes the image wider than the plain one.
            Assert.True(text.Width > plain.Width);
            Assert.InRange(text.Height, 24, 60);
            for (var x = 0; x < text.Width; x++)
            {
                for (var y = 0; y < text.Height; y++)
                {
                    // Pixels within the 5-pixel margin stay the background colour.
                    if (x < 5 || y < 5 || x >= text.Width - 5 || y >= text.Height - 5)
                    {
                        Assert.Equal(0xffff00, text.ColourCodeAt(x, y));
                    }
                }
            }
            Assert.Contains(0x2040ff, Colours(text));
            Assert.Equal(96, text.Dpi);
            text.SavePng(new System.IO.MemoryStream());
        }

        [Fact]
        public void DrawTextStylesAndEntities()
        {
            var plain = BitmapImage.DrawText("H", Font, 20, 0, 0xffffff, 2);
            var italic = BitmapImage.DrawText("<i>H</i>", Font, 20, 0, 0xffffff, 2);
            var underline = BitmapImage.DrawText("<U>H</U>", Font, 20, 0, 0xffffff, 2);
            Assert.NotEqual(Colours(plain), Colours(italic));
            // Underlining adds dark pixels below the letter.
            Assert.True(Greys(underline).Count(g => g < 128) > Greys(plain).Count(g => g < 128));

            // Entities are decoded before drawing, so &amp; draws the same as & and &gt; the same
            // as >.
            Assert.Equal(Colours(BitmapImage.DrawText("&", Font, 20, 0, 0xffffff, 2)), Colours(BitmapImage.DrawText("&amp;", Font, 20, 0, 0xffffff, 2)));
            Assert.Equal(Colours(BitmapImage.DrawText(">", Font, 20, 0, 0xffffff, 2)), Colours(BitmapImage.DrawText("&gt;", Font, 20, 0, 0xffffff, 2)));
            Assert.Equal(BitmapImage.DrawText(">", Font, 20, 0, 0xffffff, 2).Width, BitmapImage.DrawText("&lt;", Font, 20, 0, 0xffffff, 2).Width);
        }

        [Fact]
        public void DrawTextRefusesBadMarkup()
        {
            // Assert.Throws needs the exact type, so the unknown tag, the bad opening tag, the
            // mismatched close and the unfinished close each throw a plain Exception.
            Assert.Throws<Exception>(() => BitmapImage.DrawText("<X>a</X>", Font, 12, 0, 0xffffff, 1));
            Assert.Throws<Exception>(() => BitmapImage.DrawText("<Ba>", Font, 12, 0, 0xffffff, 1));
            Assert.Throws<Exception>(() => BitmapImage.DrawText("<B>a</I>", Font, 12, 0, 0xffffff, 1));
            Assert.Throws<Exception>(() => BitmapImage.DrawText("<B>a</Bb", Font, 12, 0, 0xffffff, 1));
            // Closing a tag that was never opened gives InvalidOperationException, and nesting one
            // tag inside another gives ArgumentOutOfRangeException.
            Assert.Throws<InvalidOperationException>(() => BitmapImage.DrawText("a</B>", Font, 12, 0, 0xffffff, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => BitmapImage.DrawText("<B><I>a</I></B>", Font, 12, 0, 0xffffff, 1));
        }
    }
}
