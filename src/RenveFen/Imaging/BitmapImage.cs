/*
 * Builds IBitmapImage objects from sizes, raw pixel arrays, image files and streams, draws HOG
 * gradient overlays, and renders lightly marked-up text into an image. Grayscale and thresholded
 * inputs are expanded to three equal bytes per pixel in an ImageSource buffer, with one parallel
 * task per row, and each output row is located through PixelIndex. Loading picks a reader by file
 * extension, or by a leading "BM" in a stream; GDI+ bitmaps are locked, copied out and disposed.
 * DrawText runs its helpers in a fixed order: FormatedText splits the markup into TextRuns,
 * CalculateSizeOfString sizes each run, the canvas is sized from those sizes, and WriteOn draws
 * the runs left to right.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Pipeline;

namespace RenveFen.Imaging
{
    /// <summary>
    /// This class is a collection of generator methods for generic bitmap 
    /// image
    /// </summary>
    /// <remarks>
    /// This library is different from common .Net IO and manipulation of
    /// bitmap image and aimed as general computer vision image processing.
    /// Common .Net library does not allow to read Grayscale pixels nor
    /// generate non-standard color bitmap image such as 24bpp Grayscale, 
    /// binary image and so on. RenveFen.Imaging API solves those 
    /// problem.
    /// </remarks>
    public static class BitmapImage
    {
        /// <summary>
        /// One lock object shared by the whole process. This class only hands it out through
        /// GetSyncRoot and never locks on it, so what it guards is up to the callers.
        /// </summary>
        private static readonly object syncLock = new object();

        internal static object GetSyncRoot()
        {
            return syncLock;
        }

        #region Factory Pattern

        /// <summary>
        /// Creates an image in with unassined RGB values.
        /// </summary>
        /// <param name="width">width of the image in pixel</param>
        /// <param name="height">height of the image in pixel</param>
        /// <returns>image object with specified dimension</returns>
        public static IBitmapImage Create(int width, int height)
        {
            return new ImageSource(width, height);
        }

        /// <summary>
        /// Creates an image in row-major order format and Top-Down stride.
        /// </summary>
        /// <param name="width">width of the image in pixel</param>
        /// <param name="height">height of the image in pixel</param>
        /// <param name="isTopDown">true if stride follows Top-Down approach</param>
        /// <param name="dpi">DPI of the image</param>
        /// <returns>image object with specified dimension</returns>
        public static IBitmapImage Create(
            int width, int height, bool isTopDown, int dpi)
        {
            return new ImageSource(width, height, isTopDown, dpi);
        }

        /// <summary>
        /// Creates a bitmap image from 24bit-Per-Pixel array 
        /// in row-major order and Top-Down stride.
        /// </summary>
        /// <param name="imageData">byte array of RGB value</param>
        /// <returns>image object</returns>
        public static IBitmapImage CreateFrom24bpp(
            byte[] imageData, int width, int height, 
            bool isTopDown, int dpi)
        {
            // The caller's array is handed straight to ImageSource, so it must already hold three
            // bytes per pixel in the row layout ImageSource expects for these dimensions and this
            // row order.
            return new ImageSource(
                imageData, width, height, isTopDown, dpi);
        }

        /// <summary>
        /// Creates a grayscale 24bpp image object from RAM.
        /// </summary>
        /// <param name="imageData">array of grayscale values</param>
        /// <param name="width">image width in pixel</param>
        /// <param name="height">image height in pixel</param>
        /// <param name="isTopDown">The stride is Top-Down or Bottom-Up</param>
        /// <param name="dpi">dpi of the image</param>
        /// <returns>grayscale image</returns>
        public static IBitmapImage CreateFrom8bpp(
            byte[] imageData, int width, int height, 
            bool isTopDown, int dpi)
        {
            // An empty image of the target size is made first and then filled in place. The input
            // is read as one byte per pixel, with rows packed back to back.
            var grayscaleImage = new ImageSource(
                width, height, isTopDown, dpi);

            #region Turning byte to 24bpp Color

            var newImageData = grayscaleImage.GetImageData();
            // Row tasks are capped at BatchImagePro.MaxThreads. Each row writes a disjoint byte
            // range of the output, so the rows need no locking.
            var options = new ParallelOptions() 
            {
                MaxDegreeOfParallelism = BatchImagePro.MaxThreads
            };
            Parallel.For(0, height, options, rowIndex =>
            {
                // Input rows have no padding: with width 5, row 2 starts at input index 10.
                var originalImageIndex = rowIndex * width;
                // The output row start comes from PixelIndex, not from rowIndex * width * 3, so
                // the image's own row padding and row order decide where each row lands.
                var newImageIndex = grayscaleImage.PixelIndex(0, rowIndex);
                for (var columnIndex = 0; 
                    columnIndex < width; 
                    columnIndex++)
                {
                    var grayscalePixel = imageData[originalImageIndex + columnIndex];
                    // Each input byte becomes three output bytes, so column 4 starts 12 bytes
                    // after the row start.
                    var colorPixelIndex = newImageIndex + columnIndex * 3;

                    // All three channel bytes get the same value, which gives a grey pixel
                    // whatever the channel order.
                    newImageData[colorPixelIndex++] = grayscalePixel;
                    newImageData[colorPixelIndex++] = grayscalePixel;
                    newImageData[colorPixelIndex] = grayscalePixel;
                }
            });
            #endregion Turning byte to 24bpp Color

            return grayscaleImage;
        }

        /// <summary>
        /// Creates a binary image. Grayscale input image is broken into
        /// black and white pixels with given threshold value.
        /// </summary>
        /// <param name="inputData">grayscale image</param>
        /// <param name="width">width of image in pixel</param>
        /// <param name="height">height of image in pixel</param>
        /// <returns>black and white image</returns>
        public static IBitmapImage CreateAsBinary(
            int[] inputData, int width, int height, bool isTopDown)
        {
            // With a lower bound of 0, an upper bound of int.MaxValue and no inversion, only
            // values of 0 or less become black (0), and every positive value becomes white (255).
            // No padding is added.
            return CreateAsBinary(inputData, width, height, 
                isTopDown, 0, int.MaxValue, false, false);
        }

        /// <summary>
        /// Creates a binary image. Grayscale input image is broken into
        /// black and white pixels with given threshold value.
        /// </summary>
        /// <param name="inputData">grayscale image</param>
        /// <param name="width">width of image in pixel</param>
        /// <param name="height">height of image in pixel</param>
        /// <param name="isTopDown">The stride is Top-Down or Bottom-Up</param>
        /// <param name="thresholdLower">lower limit of background</param>
        /// <param name="thresholdHigher">higher limit of background</param>
        /// <param name="toInverse">black is background if true</param>
        /// <param name="addPadding">true to add 1 pixels of padding to all edge</param>
        /// <returns>black and white image</returns>
        public static IBitmapImage CreateAsBinary(
            int[] inputData, int width, int height, bool isTopDown, 
            int thresholdLower, int thresholdHigher, bool toInverse, 
            bool addPadding)
        {
            // Padding adds one pixel on every side, so a 10 by 8 input gives a 12 by 10 image.
            // Without padding the size is unchanged.
            var newWidth = width + (addPadding ? 1 : 0) * 2;
            var newHeight = height + (addPadding ? 1 : 0) * 2;
            // The DPI is fixed at 96; the int input carries no resolution of its own.
            var binaryImage = new ImageSource(newWidth, newHeight,
                isTopDown, 96);

            #region Turning byte to 24bpp Color
            var imageData = binaryImage.GetImageData();
            var lowerBound = thresholdLower;
            var upperBound = thresholdHigher;
            var padding = addPadding ? 1 : 0;

            // toInverse only swaps the two output bytes; the threshold test itself stays the same.
            var blackPixelValue = (byte)(toInverse ? 255 : 0);
            var whitePixelValue = (byte)(toInverse ? 0 : 255);
            
            var options = new ParallelOptions()
            {
                MaxDegreeOfParallelism = BatchImagePro.MaxThreads
            };
            Parallel.For(0, height, options, rowIndex =>
            {
                var originalImageIndex = rowIndex * width;
                // Input pixel (c, r) goes to output pixel (c + padding, r + padding), so with
                // padding on, this loop never writes the one-pixel border.
                var newImageIndex = binaryImage.PixelIndex(
                    padding, rowIndex + padding);
                for (var columnIndex = 0; columnIndex < width; 
                    columnIndex++)
                {
                    var grayscalePixel = inputData[
                        originalImageIndex + columnIndex];
                    // A value inside (thresholdLower, thresholdHigher] becomes white, and anything
                    // at or below the lower bound or above the upper bound becomes black. With
                    // bounds of 50 and 200, 50 gives black, 51 and 200 give white, and 201 gives
                    // black; toInverse swaps the outputs.
                    var pixelValue = (grayscalePixel <= lowerBound ||
                        grayscalePixel > upperBound) ?
                        blackPixelValue : whitePixelValue;
                    var colorPixelIndex = newImageIndex + 
                        columnIndex * 3;

                    imageData[colorPixelIndex++] = pixelValue;
                    imageData[colorPixelIndex++] = pixelValue;
                    imageData[colorPixelIndex] = pixelValue;
                }
            });
            #endregion Turning byte to 24bpp Color

            return binaryImage;
        }

        /// <summary>
        /// Factory method to create new image object from image file.
        /// </summary>
        /// <param name="filepath">path to image file</param>
        /// <returns>image object</returns>
        public static IBitmapImage Load(string filepath)
        {
            // The choice rests only on the extension, compared after ToLower. So "PHOTO.JPG" loads
            // through GDI+, while a .bmp or extensionless path gets the ArgumentException below. A
            // null path throws NullReferenceException at ToLower.
            if (filepath.ToLower().EndsWith(".jpg") ||
                filepath.ToLower().EndsWith(".jpeg") ||
                filepath.ToLower().EndsWith(".png"))
            {
                // GDI+ opens the file itself, because on Linux it reads EXIF items only from a
                // file; the file is closed once the pixels are copied out.
                return Load(new Bitmap(filepath));
            }
            else if (filepath.ToLower().EndsWith(".j2k"))
            {
                // A .j2k file goes to ImageSource's own reader and bypasses GDI+ and the metadata
                // copy.
                return ImageSource.LoadJ2k(filepath);
            }
            else
            {
                throw new ArgumentException("Unknown file type", "filepath");
            }
        }

        /// <summary>
        /// Factory method to create new image object from stream.
        /// </summary>
        /// <param name="stream">data stream</param>
        /// <returns>image object</returns>
        public static IBitmapImage Load(Stream stream)
        {
            // A bitmap file ("BM") is read by ImageSource itself, which keeps its row order and
            // resolution; GDI+ on Linux reports no resolution for a bitmap file.
            if (stream.CanSeek)
            {
                // Only a seekable stream is sniffed. A non-seekable one goes straight to GDI+,
                // even if it holds a bitmap file.
                var start = stream.Position;
                // ReadByte returns -1 at the end of the stream, which matches neither letter, so a
                // stream shorter than two bytes is not treated as a bitmap file. The && operator
                // skips the second read when the first byte is not 'B'.
                var isBitmapFile = stream.ReadByte() == 'B' && stream.ReadByte() == 'M';
                // The position is restored in both cases, so whichever reader follows starts at
                // the byte where the caller left the stream.
                stream.Position = start;
                if (isBitmapFile)
                {
                    return ImageSource.LoadFromStream(stream);
                }
            }
            // GDI+ decodes the stream, and the Bitmap is disposed inside Load(Bitmap).
            return Load(new Bitmap(stream));
        }

        /// <summary>
        /// Copies the pixels, resolution and metadata out of a GDI+ bitmap, which it disposes.
        /// </summary>
        private static IBitmapImage Load(Bitmap image)
        {
            ImageSource result = null;

            // The using statement takes ownership: the bitmap passed in is disposed on return or
            // on exception, so callers must not use it afterwards.
            using (var bitmap = image)
            {
                BitmapData bd = null;
                try
                {
                    // Locking with the bitmap's own pixel format gives its native bytes without
                    // conversion, which is why each format needs its own branch below.
                    bd = bitmap.LockBits(
                        new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        ImageLockMode.ReadOnly,
                        bitmap.PixelFormat);

                    var pNative = bd.Scan0;

                    #region 32bbpArgb Reader
                    if (bitmap.PixelFormat == PixelFormat.Format32bppArgb)
                    {
                        // Stride is negative when the rows are stored bottom-up. Its absolute
                        // value is the byte length of a row, and the sign is kept separately
                        // through bd.Stride >= 0 when the ImageSource is built.
                        var stride = Math.Abs(bd.Stride);
                        // This is counted in ints, one per pixel: stride 40 and height 3 give 30
                        // ints.
                        var imageSize = stride * bitmap.Height / 4;

                        var imageData = new int[imageSize];
                        // Each int holds one whole pixel. On a little-endian machine its lowest
                        // byte is the first byte of that pixel in memory.
                        System.Runtime.InteropServices.Marshal.Copy(pNative, imageData, 0, imageSize);
                        var originalStride = stride / 4;

                        // Each output row needs 3 bytes per pixel, rounded up to a multiple of 4.
                        // Width 10 gives stride 40, and 40 * 3 / 4 = 30 is padded to 32 bytes. The
                        // padding bytes stay zero.
                        var rawWidth = MathUtil.RoundUpToMultipleOf4(stride * 3 / 4);
                        var newImage = new byte[rawWidth * bitmap.Height];
                        var width = bitmap.Width;

                        Action<int> rowReader = rowIndex =>
                        {
                            // The read position is counted in ints and the write position in
                            // bytes, so the two sides step through rows with different strides.
                            var imageIndex = rowIndex * originalStride;
                            var newRowStart = rowIndex * rawWidth;
                            for (var columnIndex = 0; 
                                columnIndex < width; columnIndex++)
                            {
                                var colorValue = imageData[
                                    imageIndex + columnIndex];
                                // The three low bytes are written in the order they sit in memory,
                                // and the top byte is dropped. On a little-endian machine the
                                // output therefore keeps the per-pixel byte order that the 24bpp
                                // branch copies as-is.
                                var red = (byte)(colorValue & 0xFF);
                                var green = (byte)((colorValue >> 8) & 0xFF);
                                var blue = (byte)((colorValue >> 16) & 0xFF);
                                var colorPixelIndex = newRowStart + 
                                    (columnIndex * 3);

                                newImage[colorPixelIndex++] = red;
                                newImage[colorPixelIndex++] = green;
                                newImage[colorPixelIndex] = blue;
                            }
                        };

                        var rowCount = bitmap.Height;

                        // Rows are independent and write disjoint ranges of newImage, so they run
                        // in parallel. This call passes no ParallelOptions.
                        Parallel.For(0, rowCount, rowReader);

                        // This branch keeps the reported resolution as it is and reads no
                        // metadata.
                        result = new ImageSource(newImage,
                            bitmap.Width, bitmap.Height, bd.Stride >= 0,
                            (int)bitmap.HorizontalResolution);
                    }
                    #endregion 32bbpArgb Reader
                    #region 24 bbp Reader
                    else if (bitmap.PixelFormat ==
                        PixelFormat.Format24bppRgb)
                    {
                        // A 24bpp bitmap already has three bytes per pixel and padded rows, so the
                        // whole buffer, padding included, is copied unchanged.
                        var stride = Math.Abs(bd.Stride);
                        // This is the byte count of the whole buffer, stride times height: 32 * 10
                        // = 320.
                        var rawWidth = stride * bitmap.Height;

                        #region Get Image Pixels Out
                        var newImage = new byte[rawWidth];
                        Marshal.Copy(pNative, newImage, 0, rawWidth);
                        #endregion Get Image Pixels Out

                        result = new ImageSource(newImage,
                            bitmap.Width, bitmap.Height, bd.Stride >= 0,
                            (int)bitmap.HorizontalResolution);
                        // Metadata is copied while the bitmap is still alive, and before the DPI
                        // fallback below, which reads it.
                        result.MetaData = GetMetaData(bitmap);
                        // When GDI+ reports no resolution, property 282 is looked up, and the
                        // first number of its first pair becomes the DPI.
                        if (result.Dpi == 0 && result.MetaData.ContainsKey(282))
                        {
                            result.Dpi = (int)(result.MetaData[282].
                                GetUInt32PairArray()[0].Item1);
                        }
                        // GDI+ on Linux reports 0 for a file that states no resolution at all;
                        // such an image keeps ImageSource's default of 96, or it cannot be saved.
                        if (result.Dpi == 0)
                        {
                            // This is the last fallback, used when neither GDI+ nor the metadata
                            // gave a resolution.
                            result.Dpi = 96;
                        }
                    }
                    #endregion 24 bbp Reader
                    else
                    {
                        // Any other pixel format is rejected, and the finally block still unlocks
                        // the bits.
                        throw new NotSupportedException(
                            "RenveFen.Imaging only supports" +
                            " 24bpp and 32bppArgb color depths");
                    }
                }
                finally
                {
                    // bd is null only when LockBits itself threw, and then there is nothing to
                    // unlock.
                    if (bd != null)
                    {
                        bitmap.UnlockBits(bd);
                    }
                }
            }

            // Every path that reaches this line has set result; unsupported formats throw instead.
            return result;
        }

        /// <summary>
        /// Turns each GDI+ property item into an ImgPropertyItem, decoding its bytes by the item's
        /// type code: raw bytes, ASCII text, or arrays of 16-bit, 32-bit, signed 32-bit or paired
        /// 32-bit values. Numbers are read with BitConverter in machine byte order. Items with any
        /// other type code are dropped.
        /// </summary>
        private static IDictionary<int, ImgPropertyItem> GetMetaData(Bitmap image)
        {
            var data = new Dictionary<int, ImgPropertyItem>(
                image.PropertyItems.Length);
            foreach (var propItem in image.PropertyItems)
            {
                ImgPropertyItem item = null;
                switch (propItem.Type)
                {
                    // Types 1 and 7 keep their bytes undecoded.
                    case 1:
                    case 7: // Dummy Type
                        item = new ImgPropertyItem(propItem.Id, 
                            propItem.Value);
                        break;
                    case 2:
                        // Len - 1 leaves out the last byte, so a terminating zero byte does not
                        // end up in the string.
                        item = new ImgPropertyItem(propItem.Id,
                            System.Text.Encoding.ASCII.GetString(
                                propItem.Value, 0, propItem.Len - 1));
                        break;
                    case 3:
                        // Len is in bytes, and integer division drops any leftover byte. Len 6
                        // gives 3 values, read at offsets 0, 2 and 4.
                        var valuesShort = new ushort[propItem.Len / 2];
                        for (var index = 0; index < valuesShort.Length;
                            index++)
                        {
                            valuesShort[index] = BitConverter.ToUInt16(
                                propItem.Value, index * 2);
                        }
                        item = new ImgPropertyItem(
                            propItem.Id, valuesShort);
                        break;
                    case 4:
                        // Each value takes four bytes: Len 12 gives 3 values, at offsets 0, 4 and
                        // 8.
                        var valuesUint = new uint[propItem.Len / 4];
                        for (var index = 0; index < valuesUint.Length;
                            index++)
                        {
                            valuesUint[index] = BitConverter.ToUInt32(
                                propItem.Value, index * 4);
                        }
                        item = new ImgPropertyItem(
                            propItem.Id, valuesUint);
                        break;
                    case 5:
                        // Each pair takes eight bytes, first half then second: Len 16 gives pairs
                        // read from offsets 0 and 4, then 8 and 12.
                        var valuesUintPair = 
                            new Tuple<uint, uint>[propItem.Len / 8];
                        for (var index = 0; index < valuesUintPair.Length;
                            index++)
                        {
                            var v0 = BitConverter.ToUInt32(
                                propItem.Value, index * 8);
                            var v1 = BitConverter.ToUInt32(
                                propItem.Value, index * 8 + 4);
                            valuesUintPair[index] = new Tuple<uint, uint>(
                                v0, v1);
                        }
                        item = new ImgPropertyItem(
                            propItem.Id, valuesUintPair);
                        break;
                    case 9:
                        // Same layout as type 4, read as signed values.
                        var valuesInt = new int[propItem.Len / 4];
                        for (var index = 0; index < valuesInt.Length;
                            index++)
                        {
                            valuesInt[index] = BitConverter.ToInt32(
                                propItem.Value, index * 4);
                        }
                        item = new ImgPropertyItem(
                            propItem.Id, valuesInt);
                        break;
                    case 10:
                        // Same layout as type 5, read as signed values.
                        var valuesIntPair =
                            new Tuple<int, int>[propItem.Len / 8];
                        for (var index = 0; index < valuesIntPair.Length;
                            index++)
                        {
                            var v0 = BitConverter.ToInt32(
                                propItem.Value, index * 8);
                            var v1 = BitConverter.ToInt32(
                                propItem.Value, index * 8 + 4);
                            valuesIntPair[index] = new Tuple<int, int>(
                                v0, v1);
                        }
                        item = new ImgPropertyItem(
                            propItem.Id, valuesIntPair);
                        break;
                }
                // Unknown types leave item null and are skipped. When an id repeats, the first
                // item wins.
                if (item != null && !data.ContainsKey(propItem.Id))
                {
                    data.Add(propItem.Id, item);
                }
            }

            return data;
        }
        #endregion Factory Pattern

        #region Overlaying methods

        /// <summary>
        /// Generates image from dominant gradient.
        /// </summary>
        /// <param name="dominantGradient"></param>
        /// <returns></returns>
        public static IBitmapImage RenderImageHog(
            (float, float)[] dominantGradient, 
            int strideX, int height)
        {
            // Each gradient entry gets an 8-pixel cell, plus one extra cell in each direction. So
            // strideX 4 and height 3 give a 40 by 32 image.
            var cellSize = 8;

            var hogImage = Create((strideX + 1) * cellSize,
                (height + 1) * cellSize);
            var processImage = hogImage;
            // The same offset is used on both axes: cell (2, 1) is anchored at pixel (22, 14).
            var yOffset = cellSize * 3 / 4;

            for (var yIndex = 0; yIndex < height; yIndex++)
            {
                for (var xIndex = 0; xIndex < strideX; xIndex++)
                {
                    var xPos = xIndex * cellSize + yOffset;
                    var yPos = yIndex * cellSize + yOffset;
                    // Entries are row-major with strideX entries per row, so the array must hold
                    // at least strideX * height entries.
                    var hogIndex = yIndex * strideX + xIndex;
                    (var degree, var magnitude) = dominantGradient[hogIndex];
                    // Cells with zero magnitude draw nothing.
                    if (magnitude != 0)
                    {
                        // Magnitude maps to a grey level packed into equal low, middle and high
                        // bytes: 0.5 gives 127, which is 0x7F7F7F.
                        var grey = (int)(255 * magnitude);
                        var drawingValue = grey | grey << 8 | grey << 16;
                        // Each line gets the cell anchor, the angle from the entry, half the cell
                        // size (4) and the packed grey.
                        processImage.PlotLine(
                            xPos, yPos, degree, cellSize / 2, drawingValue);
                    }
                }
            }

            return hogImage;
        }

        /// <summary>
        /// Generates image from HOG feature vector.
        /// </summary>
        /// <param name="hogVector"></param>
        /// <returns></returns>
        public static IBitmapImage RenderImageHog(
            float[] hogVector, int strideX, int height)
        {
            var cellSize = 8;
            // Here strideX counts floats per row, 36 per cell, so strideY is the number of cells
            // per row. strideX 360 gives 10 cells and an 88-pixel-wide image.
            var strideY = strideX / 36;
            var hogImage = Create((strideY + 1) * cellSize,
                (height + 1) * cellSize);
            var yOffset = cellSize * 3 / 4;

            for (var yIndex = 0; yIndex < height; yIndex++)
            {
                for (var xIndex = 0; xIndex < strideY; xIndex++)
                {
                    var xPos = xIndex * cellSize + yOffset;
                    var yPos = yIndex * cellSize + yOffset;
                    float degreeValue = 0;
                    float maxMagnitude = 0;
                    int grey;
                    int drawingValue; 
                    for (var radIndex = 0; radIndex < 36; radIndex++)
                    {
                        // The index is the row start, then 36 floats per cell, then the bin. With
                        // strideX 360, row 1, cell 2, bin 5 reads index 437.
                        var hogIndex = yIndex * strideX + 36 * xIndex + radIndex;
                        var value = hogVector[hogIndex];

                        if (value != 0)
                        {
                            grey = (int)(255 * value);
                            drawingValue = grey | grey << 8 | grey << 16;
                            // Only radIndex mod 9 sets the angle, in 20-degree steps converted to
                            // radians. So bins 3, 12, 21 and 30 all draw at 60 degrees, about
                            // 1.047 radians.
                            var degree = (radIndex % 9) * 20 * ((float)Math.PI / 180.0f);
                            hogImage.PlotLine(
                                xPos, yPos, degree, cellSize / 2, drawingValue);

                            // Only positive values can become the maximum; a negative value is
                            // still drawn but never tracked.
                            if (value > maxMagnitude)
                            {
                                maxMagnitude = value;
                                degreeValue = degree;
                            }
                        }
                    }

                    // The strongest bin is drawn once more after all 36, so its line lies on top
                    // of the weaker lines at the same anchor.
                    if (maxMagnitude != 0)
                    {
                        grey = (int)(255 * maxMagnitude);
                        drawingValue = grey | grey << 8 | grey << 16;
                        hogImage.PlotLine(
                            xPos, yPos, degreeValue, cellSize / 2,
                            drawingValue);
                    }
                }
            }

            return hogImage;
        }
        #endregion Overlaying methods

        #region Drawing on Image

        /// <summary>
        /// Creates RGB image from HTML-format text.
        /// </summary>
        /// <param name="text">HTML-format text</param>
        /// <param name="font">font of the drawn text</param>
        /// <param name="size">font size</param>
        /// <param name="foreColour">RGB value of font</param>
        /// <param name="backColour">RGB value of back ground</param>
        /// <param name="margin">number of pixels as blank margin</param>
        /// <returns>drawn image</returns>
        public static IBitmapImage DrawText(
            string text, string font, float size, int foreColour,
            int backColour, int margin)
        {
            // Parsing comes first, so malformed markup throws before any bitmap is created.
            var textTokens = FormatedText(text);

            #region get image size
            int width, height;

            // A throwaway 64 by 64 canvas exists only to get a Graphics for measuring. It uses the
            // same anti-aliasing hint as the drawing below, so the measured sizes match what is
            // drawn.
            using (var bitmap = new Bitmap(64, 64, PixelFormat.Format32bppArgb))
            {
                // turns on anti aliasing
                using (var gfx = Graphics.FromImage(bitmap))
                {
                    gfx.TextRenderingHint = TextRenderingHint.AntiAlias;
                    CalculateSizeOfString(gfx, textTokens, font, size);
                }
            }

            // The runs sit side by side on one line: widths 30 and 45 with margin 5 give 85. The
            // height is the tallest run plus both margins. If parsing leaves no runs, Max throws
            // InvalidOperationException.
            width = textTokens.Select(a => a.Width()).Sum() + 2 * margin;
            height = textTokens.Select(a => a.Height()).Max() + 2 * margin;
            #endregion get image size

            ImageSource textImage;
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                // turns on anti aliasing
                using (var gfx = Graphics.FromImage(bitmap))
                {
                    // OR-ing with 0xFF000000 forces full opacity whatever the top byte of
                    // backColour holds; for example, 0x00FF00 becomes 0xFF00FF00.
                    using var brush = new SolidBrush(
                        Color.FromArgb((int)(0xFF000000 | (uint)backColour)));
                    // The fill has to come before WriteOn; done the other way round, it would
                    // paint over the text.
                    gfx.FillRectangle(brush, 0, 0, bitmap.Width, bitmap.Height);

                    gfx.TextRenderingHint = TextRenderingHint.AntiAlias;
                    WriteOn(gfx, textTokens, font, size,
                        foreColour, margin);
                    // The bits are locked only after WriteOn, so the copy holds the finished text.
                    var bd = bitmap.LockBits(
                        new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        ImageLockMode.ReadOnly,
                        bitmap.PixelFormat);
                    IntPtr pNative = bd.Scan0;
                    try
                    {
                        // The whole buffer is copied, row padding included: the absolute stride
                        // times the height.
                        var rawWidth = System.Math.Abs(bd.Stride) * bitmap.Height;
                        var imageData = new byte[rawWidth];
                        Marshal.Copy(pNative, imageData, 0, rawWidth);

                        // The canvas is 24bppRgb, so these raw bytes have the layout of the
                        // constructor that the 24bpp loader uses. GDI+ on Linux gives a new
                        // canvas no resolution, and the image then keeps the default of 96.
                        textImage = new ImageSource(imageData,
                            bitmap.Width, bitmap.Height, bd.Stride >= 0,
                            bitmap.HorizontalResolution > 0 ? (int)bitmap.HorizontalResolution : 96);
                    }
                    finally
                    {
                        // Unlocking in finally runs even when the copy or the ImageSource
                        // constructor throws, and it happens before the bitmap is disposed.
                        bitmap.UnlockBits(bd);
                    }
                }
            }

            return textImage;
        }

        #region Parse Input String
        /// <summary>
        /// Parses HTML-fomat text into token of <B>, <I>, and <U> formats.
        /// </summary>
        /// <param name="inputText">raw text</param>
        /// <returns>text and specified type</returns>
        private static IList<TextRun> FormatedText(string inputText)
        {
            var formatMarkupStack = new Stack<StyleTag>();
            IList<TextRun> formatVector = new List<TextRun>();

            // Unset and Completed both append ordinary text and leave on '<'. Pending follows any
            // '<'. Active waits for the '>' of an opening tag, and Suspended for the first
            // character after it. Archived reads a closing tag's letter, and Deleted reads its
            // '>'.
            var parseState = WorkState.Unset;
            var curStyle = AccessFlags.None;

            // A first run with no style catches text that comes before any tag; it is removed
            // later if it stays empty.
            var curFormat = new TextRun(curStyle);
            formatVector.Add(curFormat);

            // Counts the tags currently open; after a closing tag it decides between Completed and
            // Unset.
            var numberOfTags = 0;
            foreach (var inChar in inputText.ToCharArray())
            {
                var workChar = inChar;
                switch (parseState)
                {
                    case WorkState.Unset:
                        if (workChar == '<')
                        {
                            parseState = WorkState.Pending;
                        }
                        else
                        {
                            curFormat.Text().Append(workChar);
                        }
                        break;
                    case WorkState.Pending:
                        if (workChar == '/')
                        {
                            parseState = WorkState.Archived;
                        }
                        else
                        {
                            workChar = char.ToUpper(workChar);
                            if ("BIU".ToCharArray().Contains(workChar))
                            {
                                numberOfTags++;
                            }

                            // The style in force before this tag is saved so that the closing tag
                            // can restore it exactly.
                            formatMarkupStack.Push(
                                new StyleTag(workChar, curStyle));
                            if (workChar == 'B')
                            {
                                // Flags accumulate, so nested different tags such as
                                // <B><I>x</I></B> parse. GetFontStyle then rejects the combined
                                // style when the runs are measured.
                                curStyle |= AccessFlags.Read;
                            }
                            else if (workChar == 'I')
                            {
                                curStyle |= AccessFlags.Write;
                            }
                            else if (workChar == 'U')
                            {
                                curStyle |= AccessFlags.Execute;
                            }
                            else
                            {
                                throw new Exception(
                                    string.Format("Invalid tag: {0}", inChar));
                            }
                            // Only one letter may sit between '<' and '>', so "<BR>" throws in the
                            // next state.
                            parseState = WorkState.Active;
                        }
                        break;
                    case WorkState.Active:
                        if (workChar == '>')
                        {
                            parseState = WorkState.Suspended;
                        }
                        else
                        {
                            throw new Exception(
                                "Tag markup <X> is not valid.");
                        }
                        break;
                    case WorkState.Suspended:
                        if (workChar == '<')
                        {
                            parseState = WorkState.Pending;
                        }
                        else
                        {
                            // The first text character after an opening tag starts a new run that
                            // carries the new style. Another '<' instead goes straight on to the
                            // next tag.
                            curFormat = new TextRun(curStyle);
                            formatVector.Add(curFormat);
                            curFormat.Text().Append(workChar);
                            parseState = WorkState.Completed;
                        }
                        break;
                    case WorkState.Completed:
                        if (workChar == '<')
                        {
                            parseState = WorkState.Pending;
                        }
                        else
                        {
                            curFormat.Text().Append(workChar);
                        }
                        break;
                    case WorkState.Archived:
                        workChar = char.ToUpper(workChar);
                        if ("BIU".ToCharArray().Contains(workChar))
                        {
                            numberOfTags--;
                        }

                        if (!"BIU".ToCharArray().Contains(workChar))
                        {
                            throw new Exception(
                                $"Invalid start markup start tag </X> at {inChar}.");
                        }
                        // Pop on an empty stack, which happens for a closing tag with nothing
                        // open, throws InvalidOperationException.
                        var topMarkup = formatMarkupStack.Pop();
                        // Tags must close in reverse order, so <B><I>x</B> fails here.
                        if (workChar != topMarkup.Tag())
                        {
                            throw new Exception(
                                "End tag does not match start tag at " +
                                $"{inChar}");
                        }

                        // Restoring the saved style, rather than clearing one flag, puts back
                        // exactly what was in force before the matching opening tag.
                        curStyle = topMarkup.Style();
                        parseState = WorkState.Deleted;
                        break;
                    case WorkState.Deleted:
                        if (workChar != '>')
                        {
                            throw new Exception(
                                "Start markup tag is not terminating with </X>");
                        }
                        // Any tag still open leads to Completed, otherwise to Unset; both states
                        // handle the following characters the same way.
                        if (numberOfTags > 0)
                        {
                            parseState = WorkState.Completed;
                        }
                        else
                        {
                            parseState = WorkState.Unset;
                        }

                        // Text after a closing tag goes into a fresh run with the restored style.
                        // That run stays empty, and is dropped later, if another tag follows at
                        // once.
                        curFormat = new TextRun(curStyle);
                        formatVector.Add(curFormat);
                        break;
                    default:
                        break;
                }
            }
            #region Remove all empty strings
            // Drops the empty runs left by the initial run and by tags that follow each other
            // directly. Input that ends inside a tag, or with tags still open, raises no error, so
            // "<B>x" yields one run "x" with the Read flag.
            formatVector = formatVector.Where(a => a.Text().Length > 0).ToList();
            #endregion

            #region Convert all special characters
            foreach (var item in formatVector)
            {
                // Entities are decoded only after parsing, so "&lt;" can put a literal '<' into
                // the text without starting a tag.
                item.Text().Replace("&lt;", "<");
                item.Text().Replace("&gt;", ">");
                // &amp; is decoded last, so "&amp;lt;" comes out as the literal text "&lt;" and
                // not as '<'.
                item.Text().Replace("&amp;", "&");
            }
            #endregion

            // Width and Height of each run stay 0 until CalculateSizeOfString fills them.
            return formatVector;
        }

        #endregion Parse Input String
        #region Text Rendering to bitmap
        private static void WriteOn(
            Graphics gfx, IList<TextRun> texts, 
            string fontName, float fontSize, int foreColour, int padding)
        {
            // All runs start at y = padding; only x advances.
            float startingX = padding;
            float startingY = padding;
            using var foreColor = new SolidBrush(
                Color.FromArgb((int)(0xFF000000 | (uint)foreColour)));
            // Each run is drawn at the x where the previous run's measured width ended, so this
            // method must follow CalculateSizeOfString on the same runs.
            foreach (var text in texts)
            {
                // A font is created and disposed for each run, because the style can differ from
                // run to run.
                using var font = new Font(fontName, fontSize, 
                    GetFontStyle(text.Style()));
                gfx.DrawString(text.Text().ToString(),
                    font, foreColor, startingX, startingY,
                    StringFormat.GenericTypographic);
                // The width is the truncated whole-pixel value from measuring, so each run may
                // start up to a pixel before the exact end of the previous one.
                startingX += text.Width();
            }
        }

        private static void CalculateSizeOfString(
            Graphics gfx, IList<TextRun> texts, 
            string fontName, float fontSize)
        {
            using var strFormat = new StringFormat(StringFormat.GenericTypographic);
            // Trailing spaces are counted, so a run such as "a " followed by a bold run keeps its
            // space. Without this flag the next run would start right after the 'a'.
            strFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            foreach (var text in texts)
            {
                using var font = new Font(fontName, fontSize, 
                    GetFontStyle(text.Style()));
                var stringSize = gfx.MeasureString(text.Text().ToString(),
                    font, new PointF(0, 0), strFormat);
                // Sizes are truncated to whole pixels, and both the canvas size and the x offsets
                // in WriteOn use these values.
                text.SetWidth((int)stringSize.Width);
                text.SetHeight((int)stringSize.Height);
            }
        }

        private static FontStyle GetFontStyle(AccessFlags formatType)
        {
            FontStyle returnValue;
            // Only the exact single values None, Read, Write and Execute map to a font style. Any
            // combination, such as one produced by nested different tags, throws
            // ArgumentOutOfRangeException.
            switch (formatType)
            {
                case AccessFlags.None:
                    returnValue = FontStyle.Regular;
                    break;
                case AccessFlags.Read:
                    returnValue = FontStyle.Bold;
                    break;
                case AccessFlags.Write:
                    returnValue = FontStyle.Italic;
                    break;
                case AccessFlags.Execute:
                    returnValue = FontStyle.Underline;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Cannot be combination");
            }
            return returnValue;
        }
        #endregion

        #endregion Drawing on Image
    }
}
