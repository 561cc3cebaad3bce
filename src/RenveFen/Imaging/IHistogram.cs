/*
 * Declares one histogram: raw uint bins in Data, int summary statistics, counts over a range, and
 * the bins as (x, y) tuples.
 */
using System.Collections.Generic;

namespace RenveFen.Imaging {
    public interface IHistogram {
        IList<(int x, int y)> ToTuples();
        int Max();
        int Mean();
        int Median();
        int Min();
        int Count();
        int Count(int start, int end);
        uint[] Data { get; }
    }
}
