/*
 * Defines the imaging value types used around a blob-labelling pipeline: per-channel 256-bin
 * histograms, a labelled blob map that yields bounding regions, integer math helpers, and typed
 * image metadata entries. BlobMap takes a per-pixel array of blob ids and lazily scans it in
 * parallel horizontal bands into BlobRegion boxes, which can then be grouped into rows or rendered
 * back as a grey image. ImgPropertyItem holds one metadata value as an object together with a type
 * tag; the extension methods keep such items in a dictionary keyed by Id and flatten them to text.
 * ToDrawingItem converts each item into the byte layout expected by
 * System.Drawing.Imaging.PropertyItem.
 */
using RenveFen.Imaging;
using Localization;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

namespace RenveFen.Imaging
{
    /// <summary>
    /// Helpers over a metadata dictionary whose key is always expected to match the item's own Id,
    /// which Set enforces.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Produces one line per item, ordered by Id rather than by dictionary order, so the same
        /// set of items always prints the same way.
        /// </summary>
        public static string ToDelimitedString(this IDictionary<int, ImgPropertyItem> metaData)
        {
            var sb = new StringBuilder();
            foreach (var p in metaData.Values.OrderBy(x => x.Id))
            {
                // Fields are separated by backticks, for example an Int32Array item with Id 5 and
                // values 1 and 2 prints as "5`Int32Array`1,2".
                sb.AppendLine(string.Format(@"{0}`{1}`{2}", p.Id, p.PropertyType, p.ValueString));
            }
            return sb.ToString();
        }

        public static void Set(this IDictionary<int, ImgPropertyItem> metaData, ImgPropertyItem propertyItem)
        {
            // Uses the indexer rather than Add, so a second item with the same Id replaces the
            // first instead of throwing.
            metaData[propertyItem.Id] = propertyItem;
        }
    }
}

namespace App.Pipeline
{
    /// <summary>
    /// Holds raw bin counts, one uint per bin; the parameterless statistics below assume 256 bins,
    /// bin index being the intensity value.
    /// </summary>
    [Serializable]
    internal class Histogram : IHistogram
    {
        private uint[] data;

        public uint[] Data { get => data; private set => data = value; }

        /// <summary>
        /// The array is stored by reference, so later writes to it by the caller show up in every
        /// statistic computed here.
        /// </summary>
        public Histogram(uint[] data)
        {
            Data         = data;
        }

        /// <summary>
        /// Sums bins 0 to 255, so the array must have at least 256 entries or the range check in
        /// the overload throws.
        /// </summary>
        public int Count() => this.Count(0, 255);

        /// <summary>
        /// Both bounds are inclusive and may be given in either order; for example Count(10, 5) is
        /// swapped to sum bins 5 through 10.
        /// </summary>
        public int Count(int start, int end)
        {
            // Each bound is checked against the array length before any swapping, so both must be
            // valid indices on their own.
            if (start < 0 || start >= Data.Length)
                throw new ArgumentOutOfRangeException(StringTable.GetString072());

            if (end < 0 || end >= Data.Length)
                throw new ArgumentOutOfRangeException(StringTable.GetString073());

            if (start>end)
            {
                var temp = start;
                start = end;
                end = temp;
            }

            // The running total is a uint and is cast to int on return.
            uint sum = 0;
            for(var idx = start; idx<=end; idx++)
            {
                sum+= Data[idx];
            }

            return (int)sum;
        }

        /// <summary>
        /// Scans down from the top bin and returns the highest non-empty index; an all-zero
        /// histogram returns 0, the same as one whose only data is in bin 0.
        /// </summary>
        public int   Max()
        {
            var max  = 0;
            for (var i = Data.Length-1; i >= 0; i--)
            {
                if (Data[i]!=0)
                {
                    max = i;
                    break;
                }
            }
            return max;
        }

        /// <summary>
        /// Scans up from bin 0 and returns the lowest non-empty index; like Max, an empty histogram
        /// returns 0.
        /// </summary>
        public int   Min()
        {
            var min = 0;
            for (var i = 0; i < Data.Length; i++)
            {
                if (Data[i] != 0)
                {
                    min = i;
                    break;
                }
            }
            return min;
        }

        /// <summary>
        /// Integer weighted average of bin indices, truncated; for example counts of 1 at bin 10
        /// and 1 at bin 13 give 23 / 2 = 11. An empty histogram returns 0 rather than dividing by
        /// zero.
        /// </summary>
        public int   Mean()
        {
            var  mean   = 0;
            long sum    = 0;
            var  total  = Count();
            if (total>0)
            {
                for (var i = 0; i < Data.Length; i++)
                {
                    // The uint count times the int index is evaluated as a long, so a single
                    // product does not wrap.
                    sum += Data[i] * i;
                }
                mean = (int)(sum / total);
            }
            return mean;
        }

        /// <summary>
        /// Returns the first bin at which the running total reaches half the count, rounded up.
        /// For example, counts 1,1,1,1 give a mid of 2, which is reached at bin 1, and a single
        /// count at bin 200 gives a mid of 1, reached at bin 200.
        /// </summary>
        public int   Median()
        {
            var median      = 0;
            // With an empty histogram mid is 0, so the first bin already satisfies the test and
            // the result is 0.
            long mid        = (Count() + 1) / 2;

            uint totalSoFar = 0;
            for (var i = 0; i < Data.Length; i++)
            {
                totalSoFar += Data[i];
                if (totalSoFar>= mid)
                {
                    median = i;
                    break;
                }
            }
            return median;
        }

        /// <summary>
        /// Pairs each bin index with its count, for example counts 4,0,7 become (0,4), (1,0),
        /// (2,7); zero bins are kept so the list length equals the bin count.
        /// </summary>
        public IList<(int x, int y)> ToTuples()
        {
            var tuples = new List<(int x, int y)>();
            for (var i = 0; i < Data.Length; i++)
            {
                tuples.Add((i, (int)Data[i]));
            }
            return tuples;
        }

    }
}

namespace App.Pipeline
{
    /// <summary>
    /// blob id region info.  Stores start and end point of blobs
    /// </summary>
    internal sealed class BlobRegion : IBlobRegion
    {
        /// <summary>
        /// Bounds are inclusive pixel coordinates and are widened in place by BlobMap while it
        /// scans, through the internal setters.
        /// </summary>
        private int      blobArea;
        private readonly int blobId;
        private int      startX;
        private int      startY;
        private int      endX;
        private int      endY;

        /// <summary>
        /// Per-pixel scale factors supplied by BlobMap as 100 divided by the image width or height,
        /// turning pixel values into percentages of the image size.
        /// </summary>
        private float    pcX;
        private float    pcY;

        public int BlobArea { get => blobArea; internal set => blobArea = value; }
        public int BlobId { get => blobId; }

        public int StartX { get => startX; internal set => startX = value; }
        public int StartY { get => startY; internal set => startY = value; }
        public int EndX { get => endX; internal set => endX = value; }
        public int EndY { get => endY; internal set => endY = value; }

        /// <summary>
        /// Inclusive bounds, so StartX 3 and EndX 7 give a width of 5; a single-pixel blob has
        /// width and height 1.
        /// </summary>
        public int Width { get => EndX - StartX + 1; }
        public int Height { get => EndY - StartY + 1; }

        /// <summary>
        /// Integer midpoint, truncated; StartX 3 and EndX 8 give 5.
        /// </summary>
        public int CenterX { get => (StartX + EndX) / 2; }
        public int CenterY { get => (StartY + EndY) / 2; }

        /// <summary>
        /// For an image 200 pixels wide pcX is 0.5, so a CenterX of 100 gives 50, the middle of the
        /// image in percent.
        /// </summary>
        public float CenterXPc { get => CenterX * pcX; }
        public float CenterYPc { get => CenterY * pcY; }
        public float WidthPc { get => Width  * pcX; }
        public float HeightPc { get => Height * pcY; }

        /// <summary>
        /// Region area starts at the supplied count; BlobMap passes 1 for the first pixel it finds
        /// with a new id.
        /// </summary>
        internal BlobRegion(int blobId, int startX, int startY, int endX, int endY, int blobArea, float pcX, float pcY)
        {
            this.blobId     = blobId;
            this.StartX     = startX;
            this.StartY     = startY;
            this.EndX       = endX;
            this.EndY       = endY;
            this.BlobArea   = blobArea;
            this.pcX        = pcX;
            this.pcY        = pcY;
        }

        /// <summary>
        /// Copies every field, including the percentage scale factors, into a new instance with the
        /// same id.
        /// </summary>
        internal BlobRegion(BlobRegion anotherBR) : 
            this(anotherBR.BlobId, anotherBR.StartX, anotherBR.StartY, anotherBR.EndX, anotherBR.EndY, anotherBR.BlobArea, anotherBR.pcX, anotherBR.pcY)
        {

        }
    }
}

namespace App.Pipeline
{
    /// <summary>
    /// Small integer helpers shared by the imaging code, with a reciprocal lookup table built once
    /// when the class is first used.
    /// </summary>
    internal static class MathUtil
    {
        internal const uint TableSize = 256;
        internal const uint UnitValue = 1;

        /// <summary>
        /// Entry i holds 65536 / i truncated, so a division by a small value can be done as a
        /// multiply and a 16-bit right shift.
        /// </summary>
        internal static readonly uint[] ReciprocalTable;

        /// <summary>
        /// The array must be allocated before InitReciprocals runs, since it writes into
        /// ReciprocalTable and does not create it.
        /// </summary>
        static MathUtil()
        {
            ReciprocalTable = new uint[TableSize];
            InitReciprocals();
        }

        internal static int Clamp(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        internal static float Clamp(float v, float min, float max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        internal static void InitReciprocals()
        {
            // Entry 0 is set to 65536, the same as entry 1, so a lookup for zero returns a value
            // instead of dividing by zero.
            ReciprocalTable[0] = 65536;
            for (uint i = 1; i < TableSize; i++)
            {
                // For example entry 3 is 65536 / 3 = 21845, and entry 255 is 257.
                ReciprocalTable[i] = 65536 / i;
            }
        }

        /// <summary>
        /// Returns the middle value of nine by a fixed set of compare-and-swap steps with no
        /// branches on array indices. It treats the inputs as a 3x3 grid of rows (a,b,c), (d,e,f),
        /// (g,h,i), sorts rows and columns, then takes the median of the diagonal c, e, g, which is
        /// the median of all nine.
        /// </summary>
        internal static int Median9(int a, int b, int c, int d, int e, int f, int g, int h, int i)
        {
            // This group and the next two sort each row into ascending order, giving a <= b <= c,
            // d <= e <= f and g <= h <= i.
            if (b > c)
            {
                var temp = b;
                b = c;
                c = temp;
            }
            if (e > f)
            {
                var temp = e;
                e = f;
                f = temp;
            }
            if (h > i)
            {
                var temp = h;
                h = i;
                i = temp;
            }

            if (a > b)
            {
                var temp = a;
                a = b;
                b = temp;
            }
            if (d > e)
            {
                var temp = d;
                d = e;
                e = temp;
            }
            if (g > h)
            {
                var temp = g;
                g = h;
                h = temp;
            }

            if (b > c)
            {
                var temp = b;
                b = c;
                c = temp;
            }
            if (e > f)
            {
                var temp = e;
                e = f;
                f = temp;
            }
            if (h > i)
            {
                var temp = h;
                h = i;
                i = temp;
            }

            // This group and the next two sort the columns; c, f and i only need their first two
            // steps because later steps read just c, f is not needed, and i is the largest value.
            if (d > g)
            {
                var temp = d;
                d = g;
                g = temp;
            }
            if (e > h)
            {
                var temp = e;
                e = h;
                h = temp;
            }
            if (f > i)
            {
                var temp = f;
                f = i;
                i = temp;
            }

            if (a > d)
            {
                var temp = a;
                a = d;
                d = temp;
            }
            if (b > e)
            {
                var temp = b;
                b = e;
                e = temp;
            }
            if (c > f)
            {
                var temp = c;
                c = f;
                f = temp;
            }

            // Once rows and columns are sorted, b and d are each no greater than at least two of
            // c, e and g, so including them below never changes the result.
            if (d > g)
            {
                var temp = d;
                d = g;
                g = temp;
            }
            if (e > h)
            {
                var temp = e;
                e = h;
                h = temp;
            }

            // These steps compute max(min(c, g), min(e, max(c, g)), b, d) into e, which is the
            // median of c, e and g.
            if (b > d)
            {
                var temp = b;
                b = d;
                d = temp;
            }
            if (c > g)
            {
                var temp = c;
                c = g;
                g = temp;
            }
            if (c > d)
            {
                var temp = c;
                c = d;
                d = temp;
            }
            if (e > g)
            {
                var temp = e;
                e = g;
                g = temp;
            }
            if (d > e)
            {
                var temp = d;
                d = e;
                e = temp;
            }

            return e;
        }

        /// <summary>
        /// Rounds a byte count up to the next multiple of 4, for example 13 becomes 12 + 4 = 16 and
        /// 16 stays 16. The mask also clears the top two bits, so inputs are expected to be
        /// non-negative and below 2^30.
        /// </summary>
        internal static int RoundUpToMultipleOf4(int bytes) => (bytes & 0x3) == 0 ? bytes : (bytes & 0x3ffffffc) + 4;
    }
}

namespace App.Pipeline
{
    /// <summary>
    /// Groups four histograms for red, green, blue and intensity; the constructor gives each one
    /// 256 empty bins.
    /// </summary>
    [Serializable]
    internal class ImageStatistics : IImageStatistics
    {
        private IHistogram histogramR;
        private IHistogram histogramG;
        private IHistogram histogramB;
        private IHistogram histogramI;

        public IHistogram HistogramR { get => histogramR; internal set => histogramR = value; }

        public IHistogram HistogramG { get => histogramG; internal set => histogramG = value; }

        public IHistogram HistogramB { get => histogramB; internal set => histogramB = value; }

        public IHistogram HistogramI { get => histogramI; internal set => histogramI = value; }

        public ImageStatistics()
        {
            this.HistogramR = new Histogram(new uint[256]);
            this.HistogramG = new Histogram(new uint[256]);
            this.HistogramB = new Histogram(new uint[256]);
            this.HistogramI = new Histogram(new uint[256]);
        }

        /// <summary>
        /// Prints a header line and then one line per bin, passing the bin index followed by the
        /// intensity, red, green and blue counts to the format template.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine(StringTable.GetString074());

            // Reads exactly 256 bins from each histogram, so histograms assigned through the
            // internal setters must have at least that many.
            for (int i = 0; i < 256; i++)
            {
                sb.AppendLine(string.Format(StringTable.GetString075(), i, 
                    HistogramI.Data[i],
                    HistogramR.Data[i],
                    HistogramG.Data[i],
                    HistogramB.Data[i]));
            }
            return sb.ToString();
        }
    }
}
    
namespace App.Pipeline
{
    /// <summary>
    /// Provide access to the blob map and the regions of its blobs
    /// </summary>
    internal sealed class BlobMap : IBlobInfo
    {
        /// <summary>
        /// The id map is row-major with one entry per pixel; ids of zero or less mark pixels that
        /// belong to no blob.
        /// </summary>
        private readonly int      blobCount;
        private readonly int[]    blobIdMap;
        private readonly int      width;
        private readonly int      height;

        /// <summary>
        /// Cached result of GetBlobRegions, built on first call and returned on every later call.
        /// </summary>
        private BlobRegion[]      blobData;

        public int BlobCount { get => blobCount; }
        public int[] BlobIdMap { get => blobIdMap; }
        public int Width { get => width; }
        public int Height { get => height; }

        /// <summary>
        /// The fields are assigned before validation, so a failed check throws after they are set
        /// but the object is never returned.
        /// </summary>
        public BlobMap(int[] blobIdMap, int width, int height, int blobCount)
        {
            this.blobIdMap  = blobIdMap;
            this.width      = width;
            this.height     = height;
            this.blobCount  = blobCount;
            if (blobIdMap == null)
                throw new ArgumentNullException(StringTable.GetString064());

            // Rejects zero-sized maps and any map whose length differs from width times height,
            // for example a 10x5 map must hold exactly 50 ids.
            if (width*height == 0 || (width*height)!= blobIdMap.Length)
                throw new ArgumentOutOfRangeException(StringTable.GetString065());

            if (blobCount < 0)
                throw new ArgumentOutOfRangeException(StringTable.GetString066());

        }

        /// <summary>
        /// Scans the id map once and builds one region per distinct positive id, with inclusive
        /// bounds and pixel count. Rows are split into bands scanned in parallel, each band into
        /// its own dictionary so no locking is needed, and the bands are then merged into the first
        /// dictionary. The array is cached, so changes to BlobIdMap after the first call are not
        /// reflected.
        /// </summary>
        public IBlobRegion[] GetBlobRegions()
        {
            if (this.blobData == null)
            {
                // main processor loads the data
                var processors = BatchImagePro.MaxThreads;
                // One dictionary per band; the first starts larger because every other band is
                // merged into it afterwards.
                var dics = new Dictionary<int, BlobRegion>[processors];
                for (var i = 0; i < processors; i++)
                {
                    dics[i] = new Dictionary<int, BlobRegion>(i == 0 ? 256 * processors : 256);
                }

                // split across n threads
                var          iThreads = processors;
                // With fewer rows than threads, a single band scans the whole map.
                if (this.height < iThreads)
                    iThreads = 1;
                // Band boundaries are rounded from this fractional height; for height 10 and 4
                // bands it is 2.5, giving rows 0-2, 3-4, 5-7 and 8-9, so bands never overlap and
                // together cover every row.
                var          splitHeight = this.Height / (float)iThreads;

                // Get the ratio for the % of each pixel in the original image
                var widthPc  = 100 / (float)this.Width;
                var heightPc = 100 / (float)this.Height;

                // Process to break up into threads and add blob info to the dictionary
                var          opts = new ParallelOptions() { MaxDegreeOfParallelism = processors };
                // Each iteration writes only to its own dictionary and only reads the shared id
                // map, which keeps the bands independent.
                Parallel.For(0, iThreads, (idx) =>
                {
                    var dic        = dics[idx];
                    // Holds the region of the last id seen so runs of the same id skip the
                    // dictionary lookup; it starts with id 0, which never matches because
                    // non-positive ids are skipped.
                    var br         = new BlobRegion(0,0,0,0,0,0,0,0);
                    // Start and end rows are computed with the same rounding, so each band ends
                    // where the next one starts.
                    var startLine  = (int)(idx       * splitHeight + 0.5);
                    var endLine    = (int)((idx + 1) * splitHeight + 0.5);
                    for (int y = startLine; y < endLine; y++)
                    {
                        for (int x = 0; x < Width; x++)
                        {
                            var id = this.BlobIdMap[y * this.Width + x];
                            if (id <= 0)
                                continue;

                            // When br already has this id the lookup is skipped; otherwise
                            // TryGetValue replaces br with the stored region for the id, if there
                            // is one.
                            if (br.BlobId == id || dic.TryGetValue(id, out br))
                            {
                                br.BlobArea++;
                                if (x < br.StartX) br.StartX = x;
                                if (x > br.EndX)   br.EndX = x;
                                if (y < br.StartY) br.StartY = y;
                                if (y > br.EndY)   br.EndY = y;
                            }
                            else
                            { 
                                // First pixel of an id in this band: the region starts as a
                                // one-pixel box at (x, y) and becomes the cached br for the
                                // following pixels.
                                br = new BlobRegion(id, x, y, x, y, 1, widthPc, heightPc);
                                dic.Add(id, br);
                            }
                        }
                    }
                });

                // now combine the area, startX, endX, startY, endY on overlaps across the threads
                var main = dics[0];
                // Only the bands that were scanned are merged, which is just the first when the
                // map is shorter than the thread count.
                for (int idx = 1; idx < iThreads; idx ++)
                {
                    BlobRegion br;
                    foreach(var br2 in dics[idx].Values)
                    {
                        // A blob that crosses a band boundary appears in several dictionaries;
                        // areas are added and the bounding box is widened to cover both parts.
                        if (main.TryGetValue(br2.BlobId, out br))
                        {
                            br.BlobArea += br2.BlobArea;
                            if (br2.StartX < br.StartX) br.StartX = br2.StartX;
                            if (br2.EndX   > br.EndX)   br.EndX   = br2.EndX;
                            if (br2.StartY < br.StartY) br.StartY = br2.StartY;
                            if (br2.EndY   > br.EndY)   br.EndY   = br2.EndY;
                        }
                        else
                        {
                            br = new BlobRegion(br2);
                            main.Add(br2.BlobId, br2);
                        }
                    }
                }

                // Save the data in array
                this.blobData = main.Values.ToArray();
            }
            // Region order follows the dictionary's values and is not sorted by id or position.
            return this.blobData;
        }

        /// <summary>
        /// Groups regions into rows by their vertical centre and returns the rows top to bottom,
        /// each sorted left to right by StartX. Regions whose scaled centres round to the same
        /// value share a row.
        /// </summary>
        public IBlobRegion[][] GetBlobRegionMapCompacted()
        {
            // Scales the image height onto 0 to 88; for height 880 the factor is 0.1, so a CenterY
            // of 104 becomes 10.4, rounded to bucket 10.
            var pcFactor = 88 / (float)Height;
            var regions = this.GetBlobRegions();
            var compact = new Dictionary<int, List<IBlobRegion>>(128);
            for (var i = 0; i < regions.Length; i++)
            {
                var region = regions[i];
                var y = (int)(region.CenterY * pcFactor + 0.5f);
                if (compact.TryGetValue(y, out var list))
                {
                    list.Add(region);
                }
                else
                {
                    list = new List<IBlobRegion>(64);
                    list.Add(region);
                    compact.Add(y, list);
                }
            }
            // Dictionary order is not by key, so the buckets are sorted by bucket number here to
            // make the outer array run from top to bottom.
            var sorted = from l in compact orderby l.Key select l;
            var output = new List<IBlobRegion[]>(compact.Count);
            foreach(var s in sorted)
            {
                var list = (from r in s.Value orderby r.StartX select r).ToArray();
                output.Add(list);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Converts the block id values to an grey-scale image.  Input value for the fn Func<int, int> parameter is the reference block id.
        /// Function should return a value to assign the resulting pixel for that input block id.
        /// </summary>
        public IBitmapImage ToGreyScaleImage(Func<int, int> fn)
        {
            return this.ToGreyScaleImage(0, 0, this.Width, this.Height, fn);
        }

        /// <summary>
        /// Converts the block id values to an grey-scale image.  Input value for the fn Func<int, int> parameter is the reference block id.
        /// Function should return a value to assign the resulting pixel for that input block id.
        /// 
        /// Use this function if you are only interested a subset of the image.
        /// </summary>
        public IBitmapImage ToGreyScaleImage(int startX, int startY, int regionWidth, int regionHeight, Func<int, int> fn)
        {
            // Only the start corner and the far edges are checked, so the region must lie fully
            // inside the map.
            if (fn == null) throw new ArgumentNullException(StringTable.GetString067());
            if (startX < 0 || startX >= this.Width) throw new ArgumentOutOfRangeException(StringTable.GetString068());
            if (startY < 0 || startY >= this.Height) throw new ArgumentOutOfRangeException(StringTable.GetString069());
            if (startX + regionWidth > this.Width) throw new ArgumentOutOfRangeException(StringTable.GetString070());
            if (startY + regionHeight > this.Height) throw new ArgumentOutOfRangeException(StringTable.GetString071());

            // The output has the region's size, not the map's, so output row y corresponds to map
            // row startY + y.
            var output = new ImageSource(regionWidth, regionHeight);
            var outputByteData = output.GetImageData();
            var opts = new ParallelOptions() { MaxDegreeOfParallelism = BatchImagePro.MaxThreads };
            // Each row reads its own span of the id map and writes its own span of the output, so
            // rows can be filled in parallel.
            Parallel.For(0, regionHeight, opts, (y) =>
            {
                // Row-major offset of the region's left edge on map row startY + y; for example
                // with width 100, startX 10 and startY 5, row 0 starts at 510.
                var idxBlob = startX + ((y + startY) * this.width);
                // The output row start comes from the image itself, so any row padding in its
                // buffer is skipped over.
                var idxOutput = output.PixelIndex(0, y);
                for (var x = 0; x < regionWidth; x++)
                {
                    var val = fn(this.blobIdMap[idxBlob + x]);
                    // The callback's result is clamped to a byte, so 300 becomes 255 and -5
                    // becomes 0.
                    byte v = val > 255 ? (byte)255 : val < 0 ? (byte)0 : (byte)val;
                    byte tmp = v;
                    byte r = v;
                    byte b = v;
                    // Three bytes per pixel; all three get the same value, which makes the pixel
                    // grey.
                    var idx = idxOutput + (x * 3);
                    outputByteData[idx++] = b;
                    outputByteData[idx++] = r;
                    outputByteData[idx] = tmp;
                }
            });

            return output;
        }

        /// <summary>
        /// Writes one text line per compacted row, with that row's blob ids separated by commas in
        /// left-to-right order.
        /// </summary>
        public override string ToString()
        {
            var allRegions = this.GetBlobRegionMapCompacted();
            var sb = new StringBuilder(2048);
            foreach(var region in allRegions)
            {
                // Set after the first id so every later id in the row is preceded by a comma.
                bool first = false;
                foreach (var r in region)
                {
                    if (first) sb.Append(',');
                    sb.Append(r.BlobId);
                    first = true;
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}

namespace RenveFen.Imaging
{
    /// <summary>
    /// A single metadata entry: the Id, a value kept as an object, and a type tag set by whichever
    /// constructor was used, so the tag always matches the stored array or string type.
    /// </summary>
    public sealed class ImgPropertyItem
    {
        private int               id;
        private object            value;
        private ImgPropertyItemType type;

        public int                         Id { get => id; private set => id = value; }
        public object                      Value { get => value; private set => this.value = value; }
        public ImgPropertyItemType PropertyType { get => type; private set => type = value; }
        /// <summary>
        /// Renders the value as text; array values are comma-separated and pair values are written
        /// as first/second, for example two int pairs (1,2) and (3,4) give "1/2,3/4".
        /// </summary>
        public string                 ValueString
        {
            get 
            {
                var sb = new StringBuilder();
                switch(PropertyType)
                {
                    case ImgPropertyItemType.ByteArray:
                        var bytes = GetByteArray();
                        for (var i = 0; i < bytes.Length; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append(bytes[i]);
                        }
                        break;
                    case ImgPropertyItemType.String:
                        // A null string value appends nothing and yields an empty string.
                        sb.Append(this.Value);
                        break;
                    case ImgPropertyItemType.UInt16Array:
                        var shorts = GetUInt16Array();
                        for (var i = 0; i < shorts.Length; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append(shorts[i]);
                        }
                        break;
                    case ImgPropertyItemType.UInt32Array:
                        var uints = GetUInt32Array();
                        for (var i = 0; i < uints.Length; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append(uints[i]);
                        }
                        break;
                    case ImgPropertyItemType.UInt32PairArray:
                        var uintPs = GetUInt32PairArray();
                        for (var i = 0; i < uintPs.Length; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append(uintPs[i].Item1);
                            sb.Append('/');
                            sb.Append(uintPs[i].Item2);
                        }
                        break;
                    case ImgPropertyItemType.Int32Array:
                        var ints = GetInt32Array();
                        for (var i = 0; i < ints.Length; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append(ints[i]);
                        }
                        break;
                    case ImgPropertyItemType.Int32PairArray:
                        var intPs = GetInt32PairArray();
                        for (var i = 0; i < intPs.Length; i++)
                        {
                            if (i > 0) sb.Append(',');
                            sb.Append(intPs[i].Item1);
                            sb.Append('/');
                            sb.Append(intPs[i].Item2);
                        }
                        break;
                    // Any type tag not listed here throws, both in this property and in
                    // ToDrawingItem.
                    default:
                        throw new NotImplementedException();
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Shared by every public constructor so the Id is always set before the value and type.
        /// </summary>
        private ImgPropertyItem(int id)
        {
            this.Id = id;
        }

        public ImgPropertyItem(int id, byte[] value) : this(id)
        {
            this.Value = value;
            PropertyType = ImgPropertyItemType.ByteArray;
        }

        public ImgPropertyItem(int id, string value) : this(id)
        {
            this.Value = value;
            PropertyType = ImgPropertyItemType.String;
        }

        /// <summary>
        /// Single values are stored as one-element arrays, so the value and type tag are the same
        /// as for the array constructor.
        /// </summary>
        public ImgPropertyItem(int id, ushort value) : this(id, new ushort[] { value })
        {
        }

        public ImgPropertyItem(int id, ushort[] value) : this(id)
        {
            this.Value = value;
            PropertyType = ImgPropertyItemType.UInt16Array;
        }

        public ImgPropertyItem(int id, uint value) : this(id, new uint[] { value })
        {
        }

        public ImgPropertyItem(int id, uint[] value) : this(id)
        {
            this.Value = value;
            PropertyType = ImgPropertyItemType.UInt32Array;
        }

        public ImgPropertyItem(int id, Tuple<uint,uint> value) : this(id, new Tuple<uint, uint>[] { value })
        {
        }

        public ImgPropertyItem(int id, Tuple<uint, uint>[] value) : this(id)
        {
            this.Value = value;
            PropertyType = ImgPropertyItemType.UInt32PairArray;
        }
        public ImgPropertyItem(int id, int value) : this(id, new int[] { value })
        {
        }
        public ImgPropertyItem(int id, int[] value) : this(id)
        {
            this.Value = value;
            PropertyType = ImgPropertyItemType.Int32Array;
        }

        public ImgPropertyItem(int id, Tuple<int, int> value) : this(id, new Tuple<int, int>[] { value })
        {
        }

        public ImgPropertyItem(int id, Tuple<int, int>[] value) : this(id)
        {
            this.Value = value;
            PropertyType = ImgPropertyItemType.Int32PairArray;
        }

        /// <summary>
        /// Each array getter uses a type test, so asking for a type other than the stored one
        /// returns null rather than throwing.
        /// </summary>
        public byte[] GetByteArray() => this.Value as byte[];
        public string GetString() => this.Value as string;
        /// <summary>
        /// The single-value getters read element 0 of the matching array, so they need both the
        /// right stored type and at least one element.
        /// </summary>
        public ushort GetUInt16() => GetUInt16Array()[0];
        public ushort[] GetUInt16Array() => this.Value as ushort[];
        public uint GetUInt32() => GetUInt32Array()[0];
        public uint[] GetUInt32Array() => this.Value as uint[];
        public Tuple<uint, uint> GetUInt32Pair() => GetUInt32PairArray()[0];
        public Tuple<uint, uint>[] GetUInt32PairArray() => this.Value as Tuple<uint, uint>[];
        public int GetInt32() => GetInt32Array()[0];
        public int[] GetInt32Array() => this.Value as int[];
        public Tuple<int, int> GetInt32Pair() => GetInt32PairArray()[0];
        public Tuple<int, int>[] GetInt32PairArray() => this.Value as Tuple<int, int>[];

        /// <summary>
        /// Using reflection create a dynamic object of System.Drawing.Imaging.PropertyItem
        /// </summary>
        internal PropertyItem ToDrawingItem()
        {
            var propertyItem = (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
            propertyItem.Id = this.Id;
            object data = this.Value;
            switch (PropertyType)
            {
                case ImgPropertyItemType.ByteArray: // 1
                    var dataBytes = (byte[])data;
                    // Len is always the byte length of Value, not the number of elements.
                    propertyItem.Len = dataBytes.Length;
                    propertyItem.Value = dataBytes;
                    propertyItem.Type = 1;
                    break;
                case ImgPropertyItemType.String: // 2 - Note needs to be null terminated
                    // The string is ASCII-encoded with a trailing zero byte, so "AB" becomes 3
                    // bytes; characters outside ASCII are encoded as '?'.
                    var dataString = Encoding.ASCII.GetBytes((string)data + '\0');
                    propertyItem.Len = dataString.Length;
                    propertyItem.Value = dataString;
                    propertyItem.Type = 2;
                    break;
                case ImgPropertyItemType.UInt16Array:
                    var dataShorts = (ushort[])data;
                    var valueShorts = new byte[dataShorts.Length * sizeof(ushort)];
                    // BlockCopy copies the raw element bytes in the machine's byte order, so two
                    // ushorts give a 4-byte value.
                    Buffer.BlockCopy(dataShorts, 0, valueShorts, 0, valueShorts.Length);
                    propertyItem.Len = valueShorts.Length;
                    propertyItem.Value = valueShorts;
                    propertyItem.Type = 3;
                    break;
                case ImgPropertyItemType.UInt32Array:
                    var dataLongs = (uint[])data;
                    var valueLongs = new byte[dataLongs.Length * sizeof(uint)];
                    Buffer.BlockCopy(dataLongs, 0, valueLongs, 0, valueLongs.Length);
                    propertyItem.Len = valueLongs.Length;
                    propertyItem.Value = valueLongs;
                    propertyItem.Type = 4;
                    break;
                case ImgPropertyItemType.UInt32PairArray: // 5 - pairs are flattened into a single array
                    var dataLong = (Tuple<uint, uint>[])data;
                    // Pairs are laid out first then second, so (1,2),(3,4) becomes 1,2,3,4 and
                    // then 16 bytes.
                    var dataLong2 = new uint[dataLong.Length * 2];
                    for (var i = 0; i < dataLong.Length; i++)
                    {
                        dataLong2[i * 2]   = dataLong[i].Item1;
                        dataLong2[i * 2+1] = dataLong[i].Item2;
                    }

                    var valueLongs2 = new byte[dataLong2.Length * sizeof(uint)];
                    Buffer.BlockCopy(dataLong2, 0, valueLongs2, 0, valueLongs2.Length);
                    propertyItem.Len = valueLongs2.Length;
                    propertyItem.Value = valueLongs2;
                    propertyItem.Type = 5;
                    break;
                case ImgPropertyItemType.Int32Array: 
                    var dataInts = (int[])data;
                    var valueInts = new byte[dataInts.Length * sizeof(int)];
                    Buffer.BlockCopy(dataInts, 0, valueInts, 0, valueInts.Length);
                    propertyItem.Len = valueInts.Length;
                    propertyItem.Value = valueInts;
                    // Type codes follow the TIFF/EXIF field types: 1 byte, 2 ASCII, 3 unsigned
                    // short, 4 unsigned long, 5 unsigned rational, 9 signed long, 10 signed
                    // rational.
                    propertyItem.Type = 9;
                    break;
                case ImgPropertyItemType.Int32PairArray:
                    var dataLints = (Tuple<int, int>[])data;
                    var dataLints2 = new int[dataLints.Length * 2];
                    for (var i = 0; i < dataLints.Length; i++)
                    {
                        dataLints2[i * 2]     = dataLints[i].Item1;
                        dataLints2[i * 2 + 1] = dataLints[i].Item2;
                    }

                    var valueLints2 = new byte[dataLints2.Length * sizeof(int)];
                    Buffer.BlockCopy(dataLints2, 0, valueLints2, 0, valueLints2.Length);
                    // Signed pairs are flattened the same way as the unsigned pairs above, each
                    // int taking four bytes.
                    propertyItem.Len = valueLints2.Length;
                    propertyItem.Value = valueLints2;
                    propertyItem.Type = 10;
                    break;
                default:
                    throw new NotImplementedException();
            }
            return propertyItem;
        }
    }
}
