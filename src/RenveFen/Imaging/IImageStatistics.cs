/*
 * Groups the red, green, blue and intensity histograms returned by IBitmapImage.GetHistograms.
 */
namespace RenveFen.Imaging {
    public interface IImageStatistics {
        IHistogram HistogramR {get;}
        IHistogram HistogramG {get;}
        IHistogram HistogramB {get;}
        IHistogram HistogramI {get;}
        string ToString();
    }
}
