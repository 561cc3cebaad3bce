using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace App.Pipeline
{
    /// <summary>
    /// Provides extension methods for <see cref="T:System.Collections.Concurrent.BlockingCollection`1"/>.
    /// </summary>
    internal static class BlockingCollectionExtensions
    {
        /// <summary>
        /// Takes a batch of items from the collection within the specified time.
        /// </summary>
        /// <param name="collection">The collection to take from.</param>
        /// <param name="batchSize">The maximum number of items to take.</param>
        /// <param name="timeout">The time limit in milliseconds.</param>
        /// <returns>The items taken.</returns>
        public static T[] TakeBatch<T>(this BlockingCollection<T> collection, Int32 batchSize, Int32 timeout) where T : class
        {
            // Only zero is rejected. A negative batch size passes this check, runs the loop below
            // zero times, and returns an empty array.
            if (batchSize == 0)
            {
                throw new ArgumentException(Localization.StringTable.GetString054());
            }
            List<T> items;
            items = new List<T>();
            // A batch of one blocks with no time limit, so the timeout is ignored. If the
            // collection has been marked complete and is empty, the result is an empty array.
            if (batchSize == 1)
            {
                try
                {
                    items.Add(collection.Take());
                }
                catch (InvalidOperationException)
                {
                }
            }
            else
            {
                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
                // The timeout is one budget for the whole batch, not a limit per item. Each
                // TryTake waits only for what is left of it, so a batch ends as soon as the time
                // runs out, even if it is not full.
                for (int i = 0; i < batchSize && stopwatch.ElapsedMilliseconds <= timeout; i++)
                {
                    try
                    {
                        T item;
                        // Subtracting the elapsed time from the timeout can go below zero once
                        // time has run out. Clamping it to 0 turns such a wait into a single check
                        // that does not wait.
                        if (collection.TryTake(out item, Math.Max(0, timeout - (Int32)stopwatch.ElapsedMilliseconds)))
                        {
                            items.Add(item);
                        }
                    }
                    catch
                    {
                        // Any exception, such as the collection being completed or disposed, ends
                        // the batch and keeps the items already taken.
                        break;
                    }
                }
            }
            // The array can be empty, so callers must handle a batch with no items.
            return items.ToArray();
        }
    }
}
