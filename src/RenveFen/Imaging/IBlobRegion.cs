/*
 * Declares one blob's id, area, start, end, centre, width and height in pixels, with float
 * percentage forms for the centre and size.
 */
namespace RenveFen.Imaging {
   public interface IBlobRegion {
      int BlobArea { get; }
      int CenterX { get; }
      float CenterXPc { get; }
      int CenterY { get; }
      float CenterYPc { get; }
      int EndX { get; }
      int EndY { get; }
      int Height { get; }
      float HeightPc { get; }
      int BlobId { get; }
      int StartX { get; }
      int StartY { get; }
      int Width { get; }
      float WidthPc { get; }
   }
}
