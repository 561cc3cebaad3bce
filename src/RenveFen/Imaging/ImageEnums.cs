/*
 * Defines the option enums passed to IBitmapImage members, which select blob priority, kernel
 * sizes, axes, histogram channels, interpolation and metadata value types.
 */
namespace RenveFen.Imaging {
    public enum PerformancePriority {
        Range = 0,
        Speed = 1,
        Precision = 2,
    }

    /// <summary>
    /// Square sizes carry their side length as the value, so Size5x5 is 5. The one-dimensional
    /// Size1x3 and Size3x1 take 1 and 2 instead.
    /// </summary>
    public enum EdgeKernelType {
        Size1x3 = 1,
        Size3x1 = 2,
        Size3x3 = 3,
        Size5x5 = 5,
        Size7x7 = 7,
    }
    public enum MorphologyKernelType {
        Size1x3 = 1,
        Size3x1 = 2,
        Size3x3 = 3,
        Size5x5 = 5,
        Size7x7 = 7,
    }
    /// <summary>
    /// KernelType, taken by Smooth, offers only the square sizes.
    /// </summary>
    public enum KernelType {
        Size3x3 = 3,
        Size5x5 = 5,
        Size7x7 = 7,
    }
    /// <summary>
    /// Taken by Reflect and ChangePerspective.
    /// </summary>
    public enum Axis {
        Horizontal = 0,
        Vertical = 1,
    }
    public enum ColourChannel {
       RGB = 0,
       Intensity = 1,
       IntensityAndRGB = 2
    }
    /// <summary>
    /// Only Resize takes this enum. Rotate and ReduceDistortion take Interpolation, which has no
    /// BoxSample.
    /// </summary>
    public enum ResizeInterpolation {
       NearestNeighbour = 0,
       Bilinear = 1,
       BoxSample = 2,
    }
   public enum Interpolation {
      NearestNeighbour = 0,
      Bilinear = 1,
   }
   /// <summary>
   /// Most Common types
   /// </summary>
   public enum ImgPropertyItemType {
      ByteArray = 0, //Raw format Byte[]
      String = 1, //ASCII
      UInt16Array = 2, //2 Byte Int,
      UInt32Array = 3, //4 Byte
      UInt32PairArray = 4, //U32A of 2
      Int32Array = 5,
      Int32PairArray = 6,
   }
}
