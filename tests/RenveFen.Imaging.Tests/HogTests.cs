/*
 * Checks the histogram-of-gradients functions on a 24×24 image with one horizontal edge: dominant
 * gradients per block, the flat normalised descriptor, and the pictures RenderImageHog draws from
 * either result. The expected counts follow from 8-pixel cells grouped into 2×2-cell blocks that
 * step one cell at a time.
 */
using System;
using System.Linq;
using RenveFen.Imaging;
using Xunit;

namespace RenveFen.Imaging.Tests
{
    public class HogTests
    {
        /// <summary>
        /// 24×24 pixels, 3×3 cells of 8: black above, white below, so the edge runs along the
        /// middle row of cells.
        /// </summary>
        private static IBitmapImage HorizontalEdge()
        {
            var image = BitmapImage.Create(24, 24);
            image.RectFill(0, 12, 24, 12, 0xffffff);
            return image;
        }

        [Fact]
        public void DominantGradientsFollowTheEdgeInEachBlock()
        {
            var (gradients, columns, rows) = HorizontalEdge().GetHogDominantGradients();
            // Three cells each way give two block positions each way.
            Assert.Equal((2, 2), (columns, rows));
            Assert.All(gradients, g => Assert.Equal(0f, g.orientation));
            // Two of each block's four cells carry the same edge, so after normalising each holds
            // 1/√2, about 0.7071.
            Assert.All(gradients, g => Assert.Equal(0.7071f, g.gradient, 3));

            // A vertical edge votes at 90°, shared between the 80° and 100° bins.
            var turned = HorizontalEdge().Rotate(90, Interpolation.NearestNeighbour).GetHogDominantGradients();
            // The expected orientation is the 80° bin, given in radians.
            Assert.All(turned.dominantGradients, g => Assert.Equal(80 * (float)Math.PI / 180, g.orientation, 4));
        }

        [Fact]
        public void NormalizedHogHoldsEachBlocksBinsOverItsLength()
        {
            var (hog, rowLength, rows) = HorizontalEdge().BuildNormalizedHog();
            // Each row holds 2 blocks of 4 cells with 9 bins, 72 values, and two rows give 144.
            Assert.Equal((72, 2, 144), (rowLength, rows, hog.Length));
            // Block (0, 0) has the edge in its two lower cells, block (0, 1) in its two upper ones.
            Assert.Equal(0.7071f, hog[18], 3);
            // Index 18 (2×9) and 27 (3×9) are bin 0 of the first block's third and fourth cells,
            // and 72 starts the second row.
            Assert.Equal(0.7071f, hog[27], 3);
            Assert.Equal(0.7071f, hog[72], 3);
            // Four blocks with two edge cells each give 8 non-zero values.
            Assert.Equal(8, hog.Count(v => v != 0f));
            // A 7-pixel width is narrower than one 8-pixel cell, so no descriptor can be built.
            Assert.Throws<InvalidOperationException>(() => BitmapImage.Create(7, 20).BuildNormalizedHog());
        }

        [Fact]
        public void RenderImageHogDrawsALinePerCell()
        {
            var edge = HorizontalEdge();
            var (gradients, columns, rows) = edge.GetHogDominantGradients();
            var fromGradients = BitmapImage.RenderImageHog(gradients, columns, rows);
            Assert.Equal((24, 24), (fromGradients.Width, fromGradients.Height));
            // Both overloads give an image 24 pixels square, one tile per cell; lines drawn at 180
            // show at (6,8) and (14,16) while (8,8) stays 0.
            Assert.Equal((180, 180, 0), (fromGradients.IntensityAt(6, 8), fromGradients.IntensityAt(14, 16), fromGradients.IntensityAt(8, 8)));

            var (hog, rowLength, hogRows) = edge.BuildNormalizedHog();
            var fromHog = BitmapImage.RenderImageHog(hog, rowLength, hogRows);
            Assert.Equal((24, 24), (fromHog.Width, fromHog.Height));
            Assert.Equal((180, 180, 0), (fromHog.IntensityAt(6, 8), fromHog.IntensityAt(14, 16), fromHog.IntensityAt(8, 8)));
        }
    }
}
