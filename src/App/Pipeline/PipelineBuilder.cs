using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace App.Pipeline
{
    /// <summary>
    /// Represents a pipeline that runs each stage on its own task.
    /// </summary>
    internal class PipelineBuilder
    {
        /// <summary>
        /// Represents the lock object used to synchronize the stages.
        /// </summary>
        private Object syncRoot;

        /// <summary>
        /// Represents a collection that contains each stage.
        /// </summary>
        private List<StageJob> jobs;

        /// <summary>
        /// Represents the current head stage.
        /// </summary>
        private IDocument head;

        /// <summary>
        /// Represents a boolean state to determine the initial head stage.
        /// </summary>
        private bool hasHead;

        /// <summary>
        /// Initializes a new instance of the <see cref="App.Pipeline.PipelineBuilder"/> class.
        /// </summary>
        public PipelineBuilder()
        {
            this.syncRoot = new Object();
            this.jobs = new List<StageJob>();
        }

        /// <summary>
        /// Adds a source stage.
        /// </summary>
        /// <param name="source">A stage that needs to be added in the pipeline.</param>
        /// <returns>A reference of the stage, to be used as an input to another stage.</returns>
        /// <exception cref="ArgumentNullException"/>
        public IDocumentNotifier<T> AppendSource<T>(IDocumentNotifier<T> source) where T : class
        {
            if (source == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString055());
            }

            // Only the first stage added becomes the head. Push always delivers to that head,
            // whatever order the later stages take.
            if (!this.hasHead)
            {
                this.head = source;
                this.hasHead = true;
            }

            StageJob job = new StageJob();
            job.Stage(source);
            this.jobs.Add(job);
            return source;
        }
        /// <summary>
        /// Returns and adds a transform stage.
        /// </summary>
        /// <param name="source">A transform stage that needs to be added in the pipeline.</param>
        /// <returns>A reference of the stage, to be used as an input to another stage.</returns>
        /// <exception cref="ArgumentNullException"/>
        public IPairNotifier<TInput, TOutput> AppendTransform<TInput, TOutput>(IPairNotifier<TInput, TOutput> source) where TInput : class where TOutput : class
        {
            if (source == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString055());
            }

            if (!this.hasHead)
            {
                this.head = source;
                this.hasHead = true;
            }

            StageJob job = new StageJob();
            job.Stage(source);
            this.jobs.Add(job);
            return source;
        }
        /// <summary>
        /// Returns and adds a stage reading single items from a collection.
        /// </summary>
        /// <param name="source">The collection that feeds the stage.</param>
        /// <returns>A reference of the stage, to be used as an input to another stage.</returns>
        /// <exception cref="ArgumentNullException"/>
        public IDocumentNotifier<T> FromCollection<T>(BlockingCollection<T> source) where T : class
        {
            if (source == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString056());
            }

            // A batch size of 1 takes the path that blocks with no time limit, so the timeout of 0
            // is never used.
            return this.FromCollectionBatched<T>(source, 1, 0);
        }

        /// <summary>
        /// Returns and adds a batch stage.
        /// </summary>
        /// <param name="source">The collection that feeds the stage.</param>
        /// <param name="batchSize">The maximum number of items in a batch.</param>
        /// <param name="timeout">The time limit of a batch in milliseconds.</param>
        /// <returns>A reference of the stage, to be used as an input to another stage.</returns>
        /// <exception cref="ArgumentNullException"/>
        public IDocumentNotifier<T> FromCollectionBatched<T>(BlockingCollection<T> source, Int32 batchSize, Int32 timeout) where T : class
        {
            if (source == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString056());
            }

            // Each collection-backed stage reads from its own source, so the stage that comes next
            // must be given that collection to connect the two.
            var service = new SingleQueuePipeline<T>(source, batchSize, timeout);
            StageJob job = new StageJob();
            job.Stage(service);
            this.jobs.Add(job);

            if (!this.hasHead)
            {
                this.head = service;
                this.hasHead = true;
            }
            return service;
        }
        /// <summary>
        /// Returns and adds a transform stage reading single items from a collection.
        /// </summary>
        /// <param name="source">The collection that feeds the stage.</param>
        /// <param name="target">The collection that receives the results.</param>
        /// <returns>A reference of the stage, to be used as an input to another stage.</returns>
        /// <exception cref="ArgumentNullException"/>
        public IPairNotifier<TInput, TOutput> FromCollectionPair<TInput, TOutput>(BlockingCollection<TInput> source, BlockingCollection<TOutput> target) where TInput : class where TOutput : class
        {
            if (source == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString056());
            }
            if (target == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString057());
            }
            return this.FromCollectionPairBatched<TInput, TOutput>(source, target, 1, 0);
        }

        /// <summary>
        /// Returns and adds a batch transform stage.
        /// </summary>
        /// <param name="source">The collection that feeds the stage.</param>
        /// <param name="target">The collection that receives the results.</param>
        /// <param name="batchSize">The maximum number of items in a batch.</param>
        /// <param name="timeout">The time limit of a batch in milliseconds.</param>
        /// <returns>A reference of the stage, to be used as an input to another stage.</returns>
        /// <exception cref="ArgumentNullException"/>
        public IPairNotifier<TInput, TOutput> FromCollectionPairBatched<TInput, TOutput>(BlockingCollection<TInput> source, BlockingCollection<TOutput> target, Int32 batchSize, Int32 timeout) where TInput : class where TOutput : class
        {
            if (source == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString056());
            }
            if (target == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString057());
            }
            var service = new BlockingPipeline<TInput, TOutput>(source, target, batchSize, timeout);
            StageJob job = new StageJob();
            job.Stage(service);
            this.jobs.Add(job);

            if (!this.hasHead)
            {
                this.head = service;
                this.hasHead = true;
            }

            return service;
        }

        /// <summary>
        /// Starts every stage.
        /// </summary>
        public void StartAll()
        {
            // Calling this with no stages throws. Every stage gets its own LongRunning task, so
            // each one can block on its queue without tying up a thread-pool worker.
            if (this.jobs.Count == 0)
            {
                throw new InvalidOperationException(Localization.StringTable.GetString058());
            }
            foreach (StageJob service in this.jobs)
            {
                // Calling this a second time starts another set of tasks and replaces the stored
                // ones, and the first set is no longer awaited.
                service.RunningTask(Task.Factory.StartNew(service.Stage().Save, TaskCreationOptions.LongRunning));
            }
        }

        /// <summary>
        /// Passes an item to the head stage.
        /// </summary>
        /// <param name="item">The item to pass.</param>
        public void Push<T>(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(Localization.StringTable.GetString059());
            }
            // If no stage has been added, head is null, and this call throws
            // NullReferenceException.
            this.head.Load(item);
        }

        /// <summary>
        /// Signals the end of the stages, group by group.
        /// </summary>
        public void CompleteByGroup()
        {
            lock (this.syncRoot)
            {
                // Stages are grouped by tag in the order they were first added. A group is
                // refreshed and then awaited before the next group is refreshed. Upstream groups
                // therefore drain before the groups after them are told to end.
                StageGroupCollection group = new StageGroupCollection();
                foreach (StageJob service in this.jobs)
                {
                    // KeyedCollection does not accept a null key. Every stage tag must be
                    // non-null, or Contains throws ArgumentNullException.
                    if (group.Contains(service.Stage().GetTag()))
                    {
                        group[service.Stage().GetTag()].Jobs().Add(service);
                    }
                    else
                    {
                        StageGroup newGroup = new StageGroup();
                        newGroup.Key(service.Stage().GetTag());
                        newGroup.Jobs(new List<StageJob>() { service });
                        group.Add(newGroup);
                    }
                }

                foreach (StageGroup services in group)
                {
                    foreach (StageJob service in services.Jobs())
                    {
                        service.Stage().Refresh();
                    }
                    // StartAll must have run first, or the tasks are null and WaitAll throws
                    // ArgumentException.
                    Task.WaitAll(services.Jobs().Select(x => x.RunningTask()).ToArray());
                }
                return;
            }
        }

        /// <summary>
        /// Signals the end of all stages.
        /// </summary>
        public void CompleteAll()
        {
            lock (this.syncRoot)
            {
                // Unlike CompleteByGroup, every stage is signalled at the same time. Close runs
                // only after every task has finished, so no stage is closed while another one is
                // still using it.
                IDocument[] subscribables = this.jobs.Select(x => x.Stage()).ToArray();

                foreach (var task in subscribables)
                {
                    task.Validate();
                }

                Task.WaitAll(this.jobs.Select(x => x.RunningTask()).ToArray());

                foreach (var task in subscribables)
                {
                    task.Close();
                }
                return;
            }
        }

        /// <summary>
        /// Represents a stage and its running task.
        /// </summary>
        private class StageJob
        {
            /// <summary>
            /// Represents the stage.
            /// </summary>
            private IDocument stage;

            /// <summary>
            /// Represents the task running the stage.
            /// </summary>
            private Task runningTask;

            /// <summary>Gets the stage.</summary>
            /// <returns>An IDocument.</returns>
            public IDocument Stage()
            {
                return stage;
            }

            /// <summary>Sets the stage.</summary>
            /// <param name="value">An IDocument.</param>
            public void Stage(IDocument value)
            {
                stage = value;
            }

            /// <summary>
            /// Gets the task running the stage.
            /// </summary>
            /// <value>A task.</value>
            public Task RunningTask()
            {
                return runningTask;
            }

            /// <summary>
            /// Sets the task running the stage.
            /// </summary>
            /// <value>A task.</value>
            public void RunningTask(Task value)
            {
                runningTask = value;
            }
        }

        /// <summary>
        /// Represents a bundle of stages with a matching key.
        /// </summary>
        private class StageGroup
        {
            /// <summary>
            /// Represents the key of the bundle.
            /// </summary>
            private Object key;

            /// <summary>
            /// Represents a collection of stages in the bundle.
            /// </summary>
            private List<StageJob> jobs;

            /// <summary>
            /// Gets the key of the bundle.
            /// </summary>
            /// <value>An object.</value>
            public Object Key()
            {
                return key;
            }

            /// <summary>
            /// Sets the key of the bundle.
            /// </summary>
            /// <value>An object.</value>
            public void Key(Object value)
            {
                key = value;
            }

            /// <summary>
            /// Gets the collection of stages in the bundle.
            /// </summary>
            /// <value>A list.</value>
            public List<StageJob> Jobs()
            {
                return jobs;
            }

            /// <summary>
            /// Sets the collection of stages in the bundle.
            /// </summary>
            /// <value>A list.</value>
            public void Jobs(List<StageJob> value)
            {
                jobs = value;
            }
        }

        /// <summary>
        /// Represents a keyed collection of stage bundles.
        /// </summary>
        private class StageGroupCollection : KeyedCollection<Object, StageGroup>
        {
            /// <summary>Returns the key of the specified bundle.</summary>
            /// <param name="item">The bundle.</param>
            /// <returns>An object.</returns>
            protected override Object GetKeyForItem(StageGroup item)
            {
                // The key is the tag of the group's stages. Changing a key after the group is
                // added would leave the lookup stale.
                return item.Key();
            }
        }
    }
}
