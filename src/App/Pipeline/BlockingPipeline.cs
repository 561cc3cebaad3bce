/*
 * Moves queued items through event handlers in batches, and builds per-cell orientation histograms
 * that are regrouped into overlapping 2x2 blocks. In both pipelines, producers call Load, and a
 * consumer thread runs Save, which pulls batches and raises the event synchronously on that same
 * thread; BlockingPipeline then copies whatever results the handlers appended into its output
 * collection. Refresh completes adding so Save's loop can end once the queue drains, Validate asks
 * it to stop early, and Close throws away pending items. CellGrid holds GridNodes in row-major
 * order and runs one worker per block row, or one per block, through RunParallel.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace App.Pipeline
{
    internal class BlockingPipeline<T0, T1> : IDocument, IPairNotifier<T0, T1>
        where T0 : class
        where T1 : class
    {
        private readonly BlockingCollection<T0> _input;
        private readonly BlockingCollection<T1> _output;
        /// <summary>
        /// Items taken per batch; must not be zero, and any value above one requires a non-zero
        /// timeout.
        /// </summary>
        private readonly int _batchSize;
        /// <summary>
        /// Passed straight to TakeBatch with the batch size; the two-argument constructor passes 0,
        /// which is allowed only because its batch size is 1.
        /// </summary>
        private readonly int _batchTimeout;
        /// <summary>
        /// Volatile so that a Validate call from another thread is seen by the loop in Save without
        /// extra locking.
        /// </summary>
        private volatile bool _stopRequested;
        private string _title;
        public string GetTitle()
        {
            return _title;
        }
        public void SetTitle(string title)
        {
            _title = title;
        }
        public BlockingPipeline(BlockingCollection<T0> input, BlockingCollection<T1> output)
            : this(input, output, 1, 0)
        {
        }
        public BlockingPipeline(
            BlockingCollection<T0> input,
            BlockingCollection<T1> output,
            int batchSize,
            int batchTimeout)
        {
            if (input == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString056());
            }
            if (output == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString057());
            }
            if (batchSize == 0)
            {
                throw new ArgumentException(Localization.StringTable.GetString076());
            }
            // A multi-item batch needs a timeout to wait on, so zero is rejected here; a batch
            // size of 1 may keep timeout 0.
            if (batchSize > 1 && batchTimeout == 0)
            {
                throw new ArgumentException(Localization.StringTable.GetString077());
            }
            _input = input;
            _output = output;
            _batchSize = batchSize;
            _batchTimeout = batchTimeout;
        }
        private EventHandler<PipelineBatch<T0, T1>> _batchProduced;
        public void AddPairChangedHandler(EventHandler<PipelineBatch<T0, T1>> handler)
        {
            // Lock-free subscribe: build the combined delegate from a snapshot and publish it only
            // if the field still holds that snapshot, otherwise retry with the value another
            // thread stored, so concurrent adds are not lost.
            EventHandler<PipelineBatch<T0, T1>> current = _batchProduced;
            EventHandler<PipelineBatch<T0, T1>> previous;
            do
            {
                previous = current;
                EventHandler<PipelineBatch<T0, T1>> combined = (EventHandler<
                PipelineBatch<T0, T1>>)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref _batchProduced, combined, previous);
            }
            while (current != previous);
        }
        public void RemovePairChangedHandler(EventHandler<PipelineBatch<T0, T1>> handler)
        {
            // Same compare-and-swap retry as the add method; removing a handler that is not
            // subscribed leaves the delegate unchanged and exits after one pass.
            EventHandler<PipelineBatch<T0, T1>> current = _batchProduced;
            EventHandler<
                PipelineBatch<T0, T1>> previous;
            do
            {
                previous = current;
                EventHandler<PipelineBatch<
                T0, T1>> remaining = (EventHandler<PipelineBatch<T0, T1>>)Delegate.Remove(previous,
                    handler);
                current = Interlocked.CompareExchange(ref _batchProduced, remaining, previous);
            }
            while (current != previous);
        }
        protected virtual void OnBatchProduced(PipelineBatch<T0, T1> batch)
        {
            // Handlers run synchronously on the thread calling Save, so results they add to the
            // batch are complete when Save reads them afterwards.
            _batchProduced?.Invoke(this, batch);
        }
        /// <summary>
        /// Runs until the input is completed (adding finished and empty) or Validate is called; the
        /// stop flag is checked only between batches.
        /// </summary>
        public void Save()
        {
            while (
                !_input.IsCompleted &&
                !_stopRequested)
            {
                PipelineBatch<T0, T1> batch = new PipelineBatch<T0, T1>();
                batch.SetItems(BlockingCollectionExtensions.TakeBatch(_input, _batchSize, _batchTimeout));
                // Empty batches are skipped without raising the event, so handlers always see at
                // least one item.
                if (batch.GetItems().Length != 0)
                {
                    try
                    {
                        // An exception from any handler or from adding to the output is swallowed:
                        // the rest of that batch's results are not forwarded, and the loop goes on
                        // with the next batch.
                        OnBatchProduced(batch);
                        foreach (T1 result in batch.GetResults())
                        {
                            _output?.Add(result);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        public object GetTag()
        {
            return _input;
        }
        /// <summary>
        /// Drains pending input without raising the event, so those items are never processed or
        /// forwarded.
        /// </summary>
        public void Close()
        {
            while (_input.TryTake(out _))
            {
            }
        }
        /// <summary>
        /// After this, Load throws, and once the remaining items are taken the input reports
        /// IsCompleted, which ends the Save loop.
        /// </summary>
        public void Refresh()
        {
            _input.CompleteAdding();
        }
        public void Load(object item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString059());
            }

            // The cast throws InvalidCastException if the item is not a T0.
            _input.Add((T0)item);
        }

        public void Validate()
        {
            _stopRequested = true;
        }
    }

    /// <summary>
    /// Same consumer loop as BlockingPipeline, but handlers only receive the items; there is no
    /// output collection, and the queue is not null-checked.
    /// </summary>
    internal class SingleQueuePipeline<T0> : IDocument, IDocumentNotifier<T0>
        where T0 : class
    {
        private BlockingCollection<T0> _queue;
        private int _batchSize;
        private int _batchTimeout;
        /// <summary>
        /// Set by Validate and read by the Save loop.
        /// </summary>
        private bool _stopRequested;
        private string _title;
        public string GetTitle()
        {
            return _title;
        }
        public void SetTitle(string title)
        {
            _title = title;
        }
        public SingleQueuePipeline(BlockingCollection<T0> queue)
            : this(queue, 1, 0)
        {
        }
        public SingleQueuePipeline(
            BlockingCollection<T0> queue,
            int batchSize,
            int batchTimeout)
        {
            // Same batch-size and timeout rules as BlockingPipeline.
            if (batchSize == 0)
            {
                throw new ArgumentException(Localization.StringTable.GetString076());
            }
            if (batchSize > 1 && batchTimeout == 0)
            {
                throw new ArgumentException(Localization.StringTable.GetString077());
            }
            _queue = queue;
            _batchSize = batchSize;
            _batchTimeout = batchTimeout;
        }
        private EventHandler<ItemBatch<T0>> _batchProduced;
        public void AddItemChangedHandler(EventHandler<ItemBatch<T0>> handler)
        {
            EventHandler<ItemBatch<T0>> current = _batchProduced;
            EventHandler<ItemBatch<T0>> previous;
            do
            {
                previous = current;
                EventHandler<ItemBatch<T0>> combined = (EventHandler<ItemBatch<T0>>)
                Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref _batchProduced, combined, previous);
            }
            while (current != previous);
        }
        public void RemoveItemChangedHandler(EventHandler<ItemBatch<T0>> handler)
        {
            EventHandler<ItemBatch<T0>>
                current = _batchProduced;
            EventHandler<ItemBatch<T0>>
                previous;
            do
            {
                previous = current;
                EventHandler<ItemBatch<T0>> remaining = (EventHandler<
                ItemBatch<T0>>)
                    Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref _batchProduced, remaining, previous);
            }
            while (current != previous);
        }
        protected virtual void OnBatchProduced(ItemBatch<T0> batch)
        {
            _batchProduced?.Invoke(this, batch);
        }
        /// <summary>
        /// Exceptions from handlers are swallowed per batch, just as in BlockingPipeline.Save.
        /// </summary>
        public void Save()
        {
            while (
                !_queue.IsCompleted &&
                !_stopRequested)
            {
                ItemBatch<T0> batch = new ItemBatch<T0>();
                batch.SetItems(BlockingCollectionExtensions.TakeBatch(_queue, _batchSize, _batchTimeout));
                if (batch.GetItems().Length != 0)
                {
                    try
                    {
                        OnBatchProduced(batch);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public object GetTag()
        {
            return _queue;
        }

        public void Close()
        {
            while (_queue.TryTake(out _))
            {
            }
        }
        public void Refresh()
        {
            _queue.CompleteAdding();
        }
        public void Load(object item)
        {
            _queue.Add((T0)item);
        }
        public void Validate()
        {
            _stopRequested = true;
        }
    }

    /// <summary>
    /// Carries one batch to the handlers: Save sets the items, and the handlers append outputs to
    /// the results list, which is created empty so they can add to it directly.
    /// </summary>
    internal class PipelineBatch<T0, T1>
        where T0 : class
        where T1 : class
    {
        private T0[] _items;
        internal PipelineBatch()
        {
            _results = new System.Collections.Generic.List<T1>();
        }
        /// <summary>
        /// Throws if the items are unset or empty; batches raised by Save always hold at least one
        /// item.
        /// </summary>
        public T0 FirstItem()
        {
            return GetItems()[0];
        }
        public T0[] GetItems()
        {
            return _items;
        }
        internal void SetItems(T0[] items)
        {
            _items = items;
        }
        public System.Collections.Generic.List<T1> GetResults()
        {
            return _results;
        }

        private System.Collections.Generic.List<T1> _results;
    }

    /// <summary>
    /// The items-only counterpart of PipelineBatch, used by SingleQueuePipeline.
    /// </summary>
    internal class ItemBatch<T0>
        where T0 : class
    {
        private T0[] _items;
        internal ItemBatch()
        {
        }
        public T0 FirstItem()
        {
            return GetItems()[0];
        }
        public T0[] GetItems()
        {
            return _items;
        }
        internal void SetItems(T0[] items)
        {
            _items = items;
        }
    }
}

namespace App.Pipeline
{
    [Serializable]
    internal sealed class GridNode
    {
        private readonly int _x;
        private readonly int _y;
        /// <summary>
        /// Nine bins of 20 degrees each cover unsigned orientations 0 to 179; GetBins exposes the
        /// live array, not a copy.
        /// </summary>
        private readonly uint[] _bins;
        public int GetX()
        {
            return _x;
        }
        public int GetY()
        {
            return _y;
        }
        public uint[] GetBins()
        {
            return _bins;
        }
        internal GridNode(int x, int y)
        {
            _bins = new uint[9];
            _x = x;
            _y = y;
        }
        /// <summary>
        /// Splits a magnitude linearly between the two nearest bins. For example, angle 45 with
        /// magnitude 100 gives bin 2 and remainder 5, so bin 2 gets 15*100/20 = 75 and bin 3 gets
        /// 5*100/20 = 25. Integer division truncates: angle 47 with magnitude 10 adds 6 and 3, so 9
        /// in total.
        /// </summary>
        public void AddWeight(uint angle, uint magnitude)
        {
            uint normalizedAngle = angle;
            // 180 degrees is the same unsigned orientation as 0, so it folds onto bin 0; larger
            // angles are rejected.
            if (angle == 180)
            {
                normalizedAngle = 0;
            }
            else if (angle > 180)
            {
                throw new ArgumentOutOfRangeException(Localization.StringTable.GetString060(), Localization.StringTable.GetString061());
            }
            uint bin = normalizedAngle / 20;
            uint remainder = normalizedAngle % 20;
            if (remainder == 0)
            {
                GetBins()[bin] += magnitude;
            }
            else
            {
                uint lowerShare;
                uint upperShare;
                // From 161 to 179 the bin is 8, the last one, so the upper share wraps to bin 0.
                // For example, angle 170 with magnitude 40 adds 20 to bin 8 and 20 to bin 0.
                if (angle < 160)
                {
                    lowerShare = (20 - remainder) * magnitude / 20;
                    upperShare = remainder * magnitude / 20;
                    GetBins()[bin] += lowerShare;
                    GetBins()[bin + 1] +=
                    upperShare;
                }
                else
                {
                    uint lastShare = (20 - remainder) * magnitude / 20;
                    uint wrappedShare = remainder * magnitude / 20;
                    GetBins()[bin] += lastShare;
                    GetBins()[0] += wrappedShare;
                }
            }
        }
    }

    [Serializable]
    internal sealed class ScoreCell
    {
        private readonly int _cellX;
        private readonly int _cellY;
        private readonly float[] _values;
        public int GetCellX()
        {
            return _cellX;
        }
        public int GetCellY()
        {
            return _cellY;
        }
        public float[] GetValues()
        {
            return _values;
        }
        internal ScoreCell(
            int cellX,
            int cellY)
        {
            _values = new float[9];
            _cellX = cellX;
            _cellY = cellY;
        }
    }

    [Serializable]
    internal sealed class CellGrid
    {
        private readonly int _columns;
        private readonly int _rows;
        private readonly int _depth;
        private readonly GridNode[] _nodes;
        public int GetColumns()
        {
            return _columns;
        }
        public int GetRows()
        {
            return _rows;
        }
        public int GetDepth()
        {
            return _depth;
        }
        internal GridNode[] GetNodes()
        {
            return _nodes;
        }
        internal CellGrid(
            int columns,
            int rows,
            int depth,
            GridNode[] nodes)
        {
            // Absolute values are stored, but the length check below uses the raw arguments.
            _columns = Math.Abs(columns);
            _rows = Math.Abs(rows);
            _depth = Math.Abs(depth);
            _nodes = nodes ?? throw new ArgumentNullException(Localization.StringTable.GetString062());
            if (columns * rows != nodes.Length)
            {
                throw new ArgumentException(Localization.StringTable.GetString063());
            }
        }
        /// <summary>
        /// Sizes one flat array for all blocks and gives each block row its own
        /// BlockFeatureExtractor, all sharing that array with the row's index and stride; it
        /// returns once every row task has finished.
        /// </summary>
        public float[] ComputeFloats()
        {
            GetDimensions(out int cellsPerBlock, out int blockColumns, out int blockRows, out int rowLength);
            float[] features = new float[rowLength * blockRows];
            System.Collections.Generic.List
                <IRunnable> tasks = new System.Collections.Generic.List<IRunnable>();
            for (int row = 0; row < blockRows; row++)
            {
                BlockFeatureExtractor extractor = new BlockFeatureExtractor();
                extractor.Row(row);
                extractor.Columns(blockColumns);
                extractor.CellLength(cellsPerBlock * 9);
                extractor.Cells(GetNodes());
                extractor.CellsPerRow(GetColumns());
                extractor.Features(features);
                extractor.RowStride(rowLength);
                tasks.Add(extractor);
            }
            RunParallel(tasks);
            return features;
        }
        /// <summary>
        /// A block is 2x2 nodes, so an n-node axis gives n-1 overlapping block positions. For
        /// example, a 4x3 grid gives blockColumns 3, blockRows 2 and rowLength 4*9*3 = 108, so
        /// ComputeFloats allocates 216 floats.
        /// </summary>
        public void GetDimensions(
            out int cellsPerBlock,
            out int blockColumns,
            out int blockRows,
            out int rowLength)
        {
            cellsPerBlock = 4;
            blockColumns = GetColumns() - 1;
            blockRows = GetRows() - 1;
            rowLength = cellsPerBlock * 9 * blockColumns;
        }
        /// <summary>
        /// One orientation pair per block position, written by one DominantOrientationCalculator
        /// per block row. Height receives the block-column count, and Width receives the
        /// node-column count.
        /// </summary>
        public (float, float)[] ComputeTuples()
        {
            int width = GetColumns() - 1;
            int height = GetRows() - 1;
            (float, float)[] orientations = new (float, float)[width * height];
            System.Collections.Generic.List<IRunnable> tasks = new
                System.Collections.Generic.List<IRunnable>();
            for (int row = 0; row < height; row++)
            {
                DominantOrientationCalculator calculator = new DominantOrientationCalculator();
                calculator.Orientations(orientations);
                calculator.Row(
                    row);
                calculator.Height(width);
                calculator.Cells(GetNodes());
                calculator.Width(GetColumns());
                tasks.Add(calculator);
            }
            RunParallel(tasks);
            return orientations;
        }
        /// <summary>
        /// Unlike the other two methods, this creates one task per block rather than per row, and
        /// it also produces the ScoreCells that GridResult carries.
        /// </summary>
        public GridResult BuildResult()
        {
            int cellsPerBlock = 4;
            int blockColumns = GetColumns() - 1;
            int blockRows = GetRows() - 1;
            ScoreCell[] blocks = new ScoreCell[blockColumns * blockRows * cellsPerBlock];
            int blockIndex = 0;
            (float, float)[] orientations = new (float, float)[blockColumns * blockRows];
            int index = 0;
            System.Collections.Generic.List<IRunnable> tasks = new System.Collections.Generic.List<IRunnable>();
            for (int row = 0; row < blockRows; row++)
            {
                for (int column = 0; column < blockColumns; column++)
                {
                    // The four corners of the 2x2 window. For example, with 4 columns at row 1,
                    // column 2, the indices are 6, 7, 10 and 11.
                    int topLeftIndex = GetColumns() * row + column;
                    int topRightIndex = GetColumns() * row + column + 1;
                    int bottomLeftIndex = GetColumns() * (
                        row + 1) + column;
                    int bottomRightIndex = GetColumns() * (row + 1) + column + 1;
                    GridNode topLeft = GetNodes()[topLeftIndex];
                    GridNode topRight = GetNodes()[topRightIndex];
                    GridNode bottomLeft = GetNodes()[bottomLeftIndex];
                    GridNode bottomRight = GetNodes()[bottomRightIndex];
                    // Every block gets fresh ScoreCells even though interior nodes are shared by
                    // up to four blocks, so parallel normalizers never write to the same cell
                    // object.
                    ScoreCell topLeftCell = new ScoreCell(topLeft.GetX(), topLeft.GetY());
                    ScoreCell topRightCell = new ScoreCell(topRight.GetX(), topRight.GetY());
                    ScoreCell bottomLeftCell = new ScoreCell(bottomLeft.GetX(), bottomLeft.GetY());
                    ScoreCell bottomRightCell = new ScoreCell(bottomRight.GetX(), bottomRight.GetY());
                    // Blocks are packed four per block in the order top-left, top-right,
                    // bottom-left, bottom-right, so block k occupies indices 4k to 4k+3.
                    blocks[blockIndex] = topLeftCell;
                    blocks[blockIndex + 1] = topRightCell;
                    blocks[blockIndex + 2] = bottomLeftCell;
                    blocks[blockIndex + 3] = bottomRightCell;
                    blockIndex += 4;
                    BlockNormalizer normalizer = new BlockNormalizer();
                    normalizer.Cells(
                        new GridNode[]
                        {
                        topLeft,
                        topRight,
                        bottomLeft,
                        bottomRight
                        });
                    normalizer.Blocks(new ScoreCell[]
                        {
                        topLeftCell,
                        topRightCell,
                        bottomLeftCell,
                        bottomRightCell
                        });
                    normalizer.Orientations(orientations);
                    // The index equals row*blockColumns + column and selects this block's slot in
                    // the shared orientations array.
                    normalizer.Index(index);
                    index++;
                    tasks.Add(normalizer);
                }
            }
            RunParallel(tasks);
            return new GridResult(blockColumns, blockRows, blocks, orientations);
        }
        /// <summary>
        /// Blocks until every task has run; the thread cap comes from a shared static setting, and
        /// exceptions from tasks surface as an AggregateException from Parallel.ForEach.
        /// </summary>
        internal void RunParallel(System.Collections.Generic.IList<IRunnable> tasks)
        {
            System.Threading.Tasks.ParallelOptions options = new System.Threading.Tasks.ParallelOptions();
            options.MaxDegreeOfParallelism = RenveFen
                .Imaging.BatchImagePro.MaxThreads;
            System.Threading.Tasks.Parallel.ForEach(tasks, options, (IRunnable task) =>
            {
                task.Run();
            });
        }
    }

    [Serializable]
    internal sealed class GridResult
    {
        private readonly int _columns;
        private readonly int _rows;
        private readonly (float, float)[] _points;
        private readonly ScoreCell[] _cells;
        public int GetColumns()
        {
            return _columns;
        }
        public int GetRows()
        {
            return _rows;
        }
        public (float, float)[] Points
        {
            get
            {
                return _points;
            }
        }
        public ScoreCell[] GetCells()
        {
            return _cells;
        }

        internal GridResult(int columns, int rows, ScoreCell[] cells, (float,
            float)[] points)
        {
            _columns = Math.Abs(columns);
            _rows = Math.Abs(rows);
            // A null cell array is rejected, while a null points array is accepted and stored as
            // is.
            _cells = cells ?? throw new ArgumentNullException(Localization.StringTable.GetString062());
            _points = points;
        }
    }
}
