/*
 * Declares the blob result returned by IBitmapImage.ExtractBlobs: a count, an int id map with its
 * dimensions, the IBlobRegion bounds, and greyscale rendering through an int-to-int function.
 */
using System;

namespace RenveFen.Imaging {
   public interface IBlobInfo {
      int BlobCount { get; }
      int[] BlobIdMap { get; }
      int Width { get; }
      int Height { get; }

      IBlobRegion[] GetBlobRegions();
      IBlobRegion[][] GetBlobRegionMapCompacted();
      IBitmapImage ToGreyScaleImage(Func<int, int> fn);
      IBitmapImage ToGreyScaleImage(int startX, int startY, int regionWidth, int regionHeight, Func<int, int> fn);
      string ToString();
   }
}
