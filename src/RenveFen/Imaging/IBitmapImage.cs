/*
 * Declares the contract for an in-memory bitmap and the work done on it: size and metadata, pixel
 * reads and writes, filters, thresholds, geometric transforms, blob analysis, histograms and
 * saving. Most operations return an IBitmapImage, so calls can be chained one after another. The
 * Paste, Plot, fill, save and some ForEach members return nothing. Blob results go out through
 * IBlobInfo and IBlobRegion, and statistics through IImageStatistics and IHistogram. The
 * ImageEnums types pick kernel sizes, axes, channels and interpolation.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenveFen.Imaging {
    /// <summary>
    /// Bitmap image
    /// </summary>
    public interface IBitmapImage {
        int Width { get; }
        int Height { get; }
        /// <summary>
        /// Unlike Width and Height, Dpi has a setter. FindDeSkewAngle also has an overload that
        /// takes a dpi argument directly.
        /// </summary>
        int Dpi {get; set;}

        /// <summary>
        /// Stride is how many bytes per scan line -- is a multiple of 4
        /// </summary>
        int Stride { get; }

        /// <summary>
        /// Misc object assigned by user, not used internally on this object
        /// </summary>
        object UserObj {get; set;}
        /// <summary>
        /// EXIF metadata
        /// </summary>
        IDictionary<int, ImgPropertyItem> MetaData { get; set; }
        bool IsTopDown { get; }
        int GetRawFileSize();
        /// <summary>
        /// Both blob members take a PerformancePriority. CountBlobs yields only an int, while
        /// ExtractBlobs returns an IBlobInfo carrying the id map and the regions.
        /// </summary>
        int CountBlobs(PerformancePriority perfPriority);
        IBlobInfo ExtractBlobs(PerformancePriority perfPriority);
        byte[] GetImageData();
        byte[] GetIntensityData();
        /// <summary>
        /// FindEdges returns raw int values, whereas FindEdges1AsImage and FindEdges2AsImage take
        /// the same kernel arguments but return images.
        /// </summary>
        int[] FindEdges(EdgeKernelType kernelType, int[] kernel);
        IBitmapImage FindEdges1AsImage(EdgeKernelType kernelType, int[] kernel);
        IBitmapImage FindEdges2AsImage(EdgeKernelType kernelType, int[] kernel);
        IBitmapImage Copy();
        IBitmapImage Difference(IBitmapImage diffImage);
        IBitmapImage LogicalAnd(IBitmapImage boolMask);
        IBitmapImage LogicalDifference(IBitmapImage diffImage);
        /// <summary>
        /// This overload adds a float matchAccuracy and an int RGB colour code, the same pairing
        /// used by ThresholdColour and the last Paste overload.
        /// </summary>
        IBitmapImage LogicalDifference(IBitmapImage diffImage, float matchAccuracy, int intersectColourRGB);
        IBitmapImage LogicalXor(IBitmapImage boolMask);
        /// <summary>
        /// The four Paste overloads grow step by step: the whole source at a point; then with
        /// opacity and black-as-transparent; then a source rectangle; then a transparent colour
        /// matched within matchAccuracy.
        /// </summary>
        void Paste(IBitmapImage pasteSourceImg, int destX, int destY);
        void Paste(IBitmapImage pasteSourceImg, int destX, int destY, float opacity, bool blackIsTransparent);
        void Paste(IBitmapImage pasteSourceImg, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int destX, int destY, float opacity);
        void Paste(IBitmapImage pasteSourceImg, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int destX, int destY, float opacity, int transparentColourRGB, float matchAccuracy);
        IBitmapImage Crop(int startX, int startY, int width, int height);
        IBitmapImage CreateBlankImage();
        void SaveJpeg(string filePath, int qualityPc);
        void SaveJpeg(Stream stream, int qualityPc);
        void SavePng(string filePath);
        void SavePng(Stream stream);
        void Save(string filePath);
        void Save(Stream stream);
        IBitmapImage Reflect(Axis axis);
        /// <summary>
        /// Resize takes either one scale factor or an explicit width and height. It uses
        /// ResizeInterpolation, the only interpolation enum offering BoxSample.
        /// </summary>
        IBitmapImage Resize(float scaleFactor, ResizeInterpolation interpolation);
        IBitmapImage Resize(int newWidth, int newHeight, ResizeInterpolation interpolation);
        /// <summary>
        /// Rotate has an overload that also takes an edgeColourRGB colour code. Both overloads use
        /// the two-value Interpolation enum, as ReduceDistortion does.
        /// </summary>
        IBitmapImage Rotate(double angle, int edgeColourRGB, Interpolation interpolation);
        IBitmapImage Rotate(double angle, Interpolation interpolation);
        IBitmapImage ReduceDistortion(float correction, Interpolation interpolation);
        IBitmapImage ChangePerspective(Axis axis, float amount);
        IBitmapImage ToGreyScale();
        IBitmapImage ToInverse();
        /// <summary>
        /// Reduce noise using adaptive weighted average
        /// </summary>
        IBitmapImage ReduceNoiseAdaptive();
        /// <summary>
        /// Reduce noise using adaptive median average
        /// </summary>
        IBitmapImage ReduceNoiseMedian();
        IBitmapImage ChangeBrightness(float brightnessScale);
        IBitmapImage AutoContrast();
        IBitmapImage Add(IBitmapImage image2);
        IBitmapImage Add(IBitmapImage image2, float brightnessScale);
        IBitmapImage Subtract(IBitmapImage diffImage);
        IBitmapImage Subtract(IBitmapImage diffImage, float brightnessScale);
        IBitmapImage Dilate();
        IBitmapImage Dilate(MorphologyKernelType kernelType, int[] kernel);
        IBitmapImage Erode();
        IBitmapImage Erode(MorphologyKernelType kernelType, int[] kernel);
        IBitmapImage Sharpen();
        IBitmapImage Sharpen(int strength);
        IBitmapImage Smooth();
        IBitmapImage Smooth(KernelType kernelType, int[] kernel);
        /// <summary>
        /// CreateEuclideanDistanceMap returns raw bytes, while CreateEuclideanDistanceMapImage
        /// takes the same radius and returns an image, the same raw-or-image split as FindEdges.
        /// </summary>
        byte[] CreateEuclideanDistanceMap(int radius);
        IBitmapImage CreateEuclideanDistanceMapImage(int radius);
        IBitmapImage FindEdgesLaplacian();
        IBitmapImage FindEdgesSobel();
        IBitmapImage HEqualize();
        IBitmapImage HEqualize(float strength);
        IBitmapImage HEqualizeLocal();
        /// <summary>
        /// Threshold levels are floats named with a Pc suffix, as in ThresholdBinary,
        /// ThresholdCeiling and ThresholdFloor.
        /// </summary>
        IBitmapImage Threshold(float lowerThresholdPc, float lowerThresholdPassPc, float upperThresholdPc, float upperThresholdPassPc);
        IBitmapImage ThresholdBinary(float thresholdPc);
        IBitmapImage ThresholdBinary(float thresholdPc, bool toInverse);
        IBitmapImage ThresholdColour();
        IBitmapImage ThresholdColour(int[] colours);
        /// <summary>
        /// ThresholdColour accepts colours either as int colour codes or as (r, g, b) tuples. The
        /// overloads with matchAccuracy also take a default colour in the same form.
        /// </summary>
        IBitmapImage ThresholdColour((int r, int g, int b)[] rgbcols);
        IBitmapImage ThresholdColour(int[] colours, float matchAccuracy, int defaultColourRGB);
        IBitmapImage ThresholdColour((int r, int g, int b)[] rgbcols, float matchAccuracy, (int r, int g, int b) defaultColour);
        IBitmapImage ThresholdCeiling(float thresholdPc);
        IBitmapImage ThresholdFloor(float thresholdPc);
        (int r, int g, int b) ColourAt(int x, int y);
        /// <summary>
        /// ColourCodeAt returns one int per pixel while ColourAt returns separate channels, the
        /// same two colour forms the ThresholdColour overloads accept.
        /// </summary>
        int ColourCodeAt(int x, int y);
        /// <summary>
        /// Takes a ColourChannel naming RGB, Intensity or both, and returns an IImageStatistics.
        /// The second overload is limited to a rectangle.
        /// </summary>
        IImageStatistics GetHistograms(ColourChannel colourChannel);
        IImageStatistics GetHistograms(ColourChannel colourChannel, int startX, int startY, int width, int height);
        int IntensityAt(int x, int y);
        bool IsGreyScale();
        /// <summary>
        /// ApplyLut takes uint lookup tables, either one for intensity or one per channel, the same
        /// element type as IHistogram.Data.
        /// </summary>
        IBitmapImage ApplyLut(uint[] intensityLut);
        IBitmapImage ApplyLut(uint[] lutR, uint[] lutG, uint[] lutB);
        void Plot(int x, int y);
        void Plot(int x, int y, int colourRGB);
        void Plot(int x, int y, int r, int g, int b);
        (int x, int y) PlotLine(int xStart, int yStart, float angle, int radius, int colourRGB);
        /// <summary>
        /// PlotLine has two forms: to an end point, or from a start point by angle and radius. The
        /// angle-and-radius form returns an (x, y) tuple.
        /// </summary>
        void PlotLine(int xStart, int yStart, int xEnd, int yEnd, int colourRGB);
        double FindDeSkewAngle();
        double FindDeSkewAngle(int dpi);
        /// <summary>
        /// The ForEach overloads differ in delegate shape. Those returning IBitmapImage take a Func
        /// whose last type argument is the per-pixel result, and every overload taking
        /// nonPixelValue also passes an int[] into its delegate.
        /// </summary>
        void ForEachGsPixel(Func<int, int, int> func);
        void ForEachIPixel(Action<int, int, int> action);
        void ForEachRgbPixel(Action<int, int, int, int, int> action);
        IBitmapImage ForEachGsPixel(Func<int, int> func);
        IBitmapImage ForEachIPixel(Func<int, float> func);
        IBitmapImage ForEachIPixel(Func<int, int[], int> func);
        IBitmapImage ForEachIPixel(Func<int, int, int, int> func);
        IBitmapImage ForEachGsPixel(Func<int, int, int, int> func);
        IBitmapImage ForEachGsPixel(Func<int, int[], int> func, int nonPixelValue);
        IBitmapImage ForEachIPixel(Func<int, int> func);
        IBitmapImage ForEachIPixel(Func<int, int, int, int[], int> func, int nonPixelValue);
        IBitmapImage ForEachIPixel(Func<int, int[], int> func, int nonPixelValue);
        IBitmapImage ForEachGsPixel(Func<int, int, int, int[], int> func, int nonPixelValue);
        void ForEachRgbPixel(Func<int, int, (int r, int g, int b)> func);
        IBitmapImage ForEachRgbPixel(Func<int, int, int, (int r, int g, int b)> func);
        IBitmapImage ForEachRgbPixel(Func<int, int, int, (float r, float g, float b)> func);


        /// <summary>
        /// The G-prefixed fill, plot and line members match the parameter lists of RectFill, Plot
        /// and PlotLine one for one.
        /// </summary>
        void GRectFill(int xStart, int yStart, int width, int height, int colourRGB);
        void GPlot(int x, int y);
        void GPlot(int x, int y, int colourRGB);
        void GPlot(int x, int y, int r, int g, int b);
        void GPlotLine(int xStart, int yStart, int xEnd, int yEnd, int colourRGB);
        (int x, int y) GPlotLine(int xStart, int yStart, float angle, int radius, int colourRGB);
        IBitmapImage ForEachRgbPixel(Func<int, int, int, int, int, (int r, int g, int b)> func);
        (int x, int y, int width, int height) GetBlocksRegion(int blockSize);
        void RectFill(int xStart, int yStart, int width, int height, int colourRGB);
        (float[] normalizedHogData, int displayCellRows, int displayCellCols) BuildNormalizedHog();
        ((float orientation, float gradient)[] dominantGradients, int displayCellRows, int displayCellCols) GetHogDominantGradients();
    }
}
