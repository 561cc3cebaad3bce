/*
 * Renders one destination line of a rotation about an origin. For each of the TargetWidth output
 * pixels it takes a point, converts it to polar form, subtracts the rotation angle and converts
 * back to get a source row and column. Points outside the SourceHeight by SourceWidth area get
 * FillColor. Other points are copied from the nearest source pixel or blended from four
 * neighbours, depending on Mode. Source rows are found through RowOffsets, and output is written
 * as 3-byte pixels into DestPixels at DestOffset.
 */
using System;
using System.Drawing.Imaging;
using App.Pipeline;
using RenveFen.Imaging;

namespace ImageFilters
{
    internal sealed class ImageRotator : IRunnable
    {
        public double Angle { get; set; }
        /// <summary>
        /// Byte offset of each source row, indexed by the computed row number.
        /// </summary>
        public int[] RowOffsets { get; set; }
        public int DestOffset { get; set; }
        public ImageSource Source { get; set; }
        public int SourceHeight { get; set; }
        public int SourceWidth { get; set; }
        public byte[] DestPixels { get; set; }
        public int TargetWidth { get; set; }
        public int CenterY { get; set; }
        public int CenterX { get; set; }
        public int FillColor { get; set; }
        public Interpolation Mode { get; set; }

        public void Run()
        {
            if (this.Mode == Interpolation.NearestNeighbour)
            {
                // Degrees become radians as Angle * 2π / 360, so 90 gives about 1.5708.
                DoRenderNearest((float)(this.Angle * 2d * Math.PI) / 360f);
            }
            else
            {
                DoRenderLinear((float)(this.Angle * 2d * Math.PI) / 360f);
            }
        }
        void DoRenderLinear(float angle)
        {
            // FillColor is read as 0xRRGGBB; bits above the low 24 are masked off.
            byte colorR = (byte)((this.FillColor & 0xFF0000) >> 16);
            byte colorG = (byte)(((this.FillColor & 0x00FF00) >> 8));
            byte colorB = (byte)((this.FillColor & 0x0000FF));

            byte[] sourcePixelsData = this.Source.GetPixels();

            for (int j = 0; j < TargetWidth; j++)
            {
                int dstOffset = j * 3 + this.DestOffset;

                // tx stays fixed for the whole line, while ty grows by one per output pixel.
                int tx = this.CenterY;
                int ty = j + this.CenterX;

                // R1 and theta1 are the polar form of (tx, ty), with tx on the cosine axis. Asin
                // alone only covers -π/2 to π/2, so the branches below move the angle into the
                // right quadrant: (-3, 4) gives asin 0.927, then π - 0.927 = 2.214.
                float R1 = (float)Math.Sqrt(ty * ty + tx * tx);
                float theta1;
                // At the origin the angle is undefined; 0 is used, and the origin maps to itself.
                if (R1 == 0)
                {
                    theta1 = 0;
                }
                else
                {
                    theta1 = (float)Math.Asin(ty / R1);
                }

                if (ty < 0 && tx >= 0)
                {
                    theta1 = (float)(2 * Math.PI) + theta1;
                }
                else if (tx < 0)
                {
                    theta1 = (float)Math.PI - theta1;
                }

                // Subtracting the angle and converting back gives the source point: cs is the row
                // and sn is the column. For example, tx 0, ty 10 at 90 degrees gives cs 10, sn 0.
                float cs = R1 * (float)Math.Cos(theta1 - angle);
                float sn = R1 * (float)Math.Sin(theta1 - angle);

                // Truncates toward zero; the bounds test below sends negative cs to the fill
                // branch before it can index RowOffsets.
                int u1 = (int)(cs);

                // The test uses the float values, so a position such as -0.5, which would truncate
                // to 0, still counts as outside.
                if (sn < 0 || sn >= this.SourceWidth || cs < 0 || cs >= this.SourceHeight)
                {
                    // Fill bytes are written in B, G, R order.
                    this.DestPixels[dstOffset++] = colorB;
                    this.DestPixels[dstOffset++] = colorG;
                    this.DestPixels[dstOffset]   = colorR;
                }
                else
                {
                    // At the last column or row the neighbour offsets drop to 0, so the blend
                    // reuses the edge pixel.
                    int constN = ((int)sn < this.SourceWidth - 1) ? 3 : 0;
                    int constM = (u1 < this.SourceHeight - 1) ? 1 : 0;

                    int rowOffset = this.RowOffsets[u1];
                    int nextRowOffset = this.RowOffsets[u1 + constM];
                    
                    int sourcePixelsData1Address = rowOffset + (int)sn * 3;
                    int sourcePixelsData2Address = rowOffset + (int)sn * 3 + constN;
                    int sourcePixelsData3Address = nextRowOffset + (int)sn * 3;
                    int sourcePixelsData4Address = nextRowOffset + (int)sn * 3 + constN;

                    // uc and tc are the fractional parts of the column and row positions; sn 4.25
                    // gives uc 0.25 and vc 0.75.
                    float uc = sn - (float)Math.Truncate(sn);
                    float vc = 1 - uc;

                    float tc = cs - (float)Math.Truncate(cs);
                    float wc = 1 - tc;

                    // The bilinear weights sum to 1: with uc 0.25 and tc 0.5 they are 0.375,
                    // 0.125, 0.375 and 0.125.
                    float Weight1 = vc * wc;
                    float Weight2 = uc * wc;
                    float Weight3 = vc * tc;
                    float Weight4 = uc * tc;

                    // extract RGB data from each of the four pixels
                    int topLeft = sourcePixelsData[sourcePixelsData1Address];
                    int topRight = sourcePixelsData[sourcePixelsData2Address];
                    int bottomLeft = sourcePixelsData[sourcePixelsData3Address];
                    int bottomRight = sourcePixelsData[sourcePixelsData4Address];

                    // calculate weighted average

                    int average = (int)(topLeft * Weight1 + topRight * Weight2 + bottomLeft * Weight3 + bottomRight * Weight4);

                    // copy map data to destination image
                    this.DestPixels[dstOffset++] = (byte)((average > 255) ? 255 : average);

                    // The same blend is repeated for the pixel's second byte, and then its third.
                    topLeft = sourcePixelsData[sourcePixelsData1Address + 1];
                    topRight = sourcePixelsData[sourcePixelsData2Address + 1];
                    bottomLeft = sourcePixelsData[sourcePixelsData3Address + 1];
                    bottomRight = sourcePixelsData[sourcePixelsData4Address + 1];

                    average = (int)(topLeft * Weight1 + topRight * Weight2 + bottomLeft * Weight3 + bottomRight * Weight4);
                    this.DestPixels[dstOffset++] = (byte)((average > 255) ? 255 : average);

                    topLeft = sourcePixelsData[sourcePixelsData1Address + 2];
                    topRight = sourcePixelsData[sourcePixelsData2Address + 2];
                    bottomLeft = sourcePixelsData[sourcePixelsData3Address + 2];
                    bottomRight = sourcePixelsData[sourcePixelsData4Address + 2];

                    average = (int)(topLeft * Weight1 + topRight * Weight2 + bottomLeft * Weight3 + bottomRight * Weight4);

                    this.DestPixels[dstOffset] = (byte)((average > 255) ? 255 : average);
                }
            }
        }

        /*
         * Simple Rotate
         * 
         * */
        void DoRenderNearest(float angle)
        {
            // Fill bytes are unpacked as in the linear path.
            byte colorR = (byte)((this.FillColor & 0xFF0000) >> 16);
            byte colorG = (byte)((this.FillColor & 0x00FF00) >> 8);
            byte colorB = (byte)(this.FillColor & 0x0000FF);

            for (int j = 0; j < this.TargetWidth; j++)
            {
                int dstOffset = j * 3 + this.DestOffset;

                // Uses the same polar mapping and quadrant correction as the linear path.
                int tx = this.CenterY;
                int ty = j + this.CenterX;

                float R1 = (float)Math.Sqrt(ty*ty + tx*tx);
                float theta1;
                if (R1 == 0)
                {
                    theta1 = 0;
                }
                else
                {
                    theta1 = (float)Math.Asin(ty / R1);
                }

                if (ty < 0 && tx >= 0)
                {
                    theta1 = (float)(2 * Math.PI) + theta1;
                }
                else if (tx < 0)
                {
                    theta1 = (float)Math.PI - theta1;
                }				

                // Casting truncates toward zero, so a position of -0.7 becomes 0 and is treated as
                // inside the source.
                int xOnd = (int)(R1 * Math.Cos(theta1 - angle));
                int yOnd = (int)(R1 * Math.Sin(theta1 - angle));

                // if the pixel lies outside the source image then assign the fill color
                if (yOnd < 0 || yOnd >= this.SourceWidth || xOnd < 0 || xOnd >= this.SourceHeight)
                {
                    this.DestPixels[dstOffset++] = colorB;	// B				
                    this.DestPixels[dstOffset++] = colorG;	// G
                    this.DestPixels[dstOffset]	= colorR;	// R
                }
                else
                {
                    // xOnd selects the row through RowOffsets and yOnd the column at 3 bytes per
                    // pixel; the three bytes are copied in stored order.
                    int sourceAddress = this.RowOffsets[xOnd] + yOnd * 3;
                    this.DestPixels[dstOffset++] = this.Source.GetPixels()[sourceAddress++];
                    this.DestPixels[dstOffset++] = this.Source.GetPixels()[sourceAddress++];
                    this.DestPixels[dstOffset] = this.Source.GetPixels()[sourceAddress];
                }
            }
        }
    }
}
