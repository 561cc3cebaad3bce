/*
 * Runs the batch processor over small PNG files that each test writes into its own temporary
 * folder. Every test passes load, process and store delegates to StartWorkFlow, or null for a
 * default stage. It then checks what reached each stage, and what the Progress and Error events
 * and the processor's counters report. The stages may run on several threads, so results are
 * gathered in concurrent collections or with Interlocked. Other tests cover error limits,
 * cancellation from an error handler or from inside a stage, and argument checks. The last tests
 * check how ImageFileInfo splits a path under its base and how the static MaxThreads is clamped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RenveFen.Imaging;
using Xunit;

namespace RenveFen.Imaging.Tests
{
    public class BatchTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh empty
        /// directory and files from different tests never mix.
        /// </summary>
        private readonly string basePath = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // The recursive delete also removes the "sub" folder and anything a test wrote under
            // the base path.
            Directory.Delete(basePath, true);
        }

        /// <summary>
        /// Writes small PNG files, half of them in a sub-folder, each a grey level of its number.
        /// </summary>
        private List<string> ImageFiles(int count)
        {
            // The sub folder is created before the loop because odd-numbered files are written
            // into it; CreateDirectory does nothing if it already exists.
            Directory.CreateDirectory(Path.Combine(basePath, "sub"));
            var files = new List<string>();
            for (var i = 0; i < count; i++)
            {
                // Even indices go straight under the base path and odd ones under "sub", so
                // image3.png lands in sub and the batch sees files with a non-empty SubDir.
                var path = Path.Combine(basePath, i % 2 == 0 ? "" : "sub", $"image{i}.png");
                var image = BitmapImage.Create(4, 3);
                // Multiplying by 0x010101 puts the same value in R, G and B, so file i is a flat
                // grey of level i; for example i = 5 gives 0x050505 and intensity 5.
                image.RectFill(0, 0, 4, 3, i * 0x010101);
                image.SavePng(path);
                files.Add(path);
            }
            return files;
        }

        [Fact]
        public void StartWorkFlowRunsEveryFileThroughLoadProcessAndStore()
        {
            var files = ImageFiles(6);
            var processor = BatchImagePro.CreateBatchProcessor();
            var loaded = new ConcurrentBag<string>();
            var stored = new ConcurrentDictionary<string, (int, int)>();
            var progress = new ConcurrentBag<string>();
            // Progress fires once for every file that got through all three stages; it is checked
            // against the file list below.
            processor.Progress += (sender, args) => progress.Add(args.FileInfo.FullPath);

            processor.StartWorkFlow(files, basePath,
                args => { loaded.Add(args.FileInfo.FullPath); return BitmapImage.Load(args.FileInfo.FullPath); },
                args => args.Image.ToInverse(),
                args => stored[args.FileInfo.FullPath] = (args.OriginalImage.IntensityAt(0, 0), args.ProcessedImage.IntensityAt(0, 0)));

            // Both sides are sorted because files may finish in any order across threads.
            Assert.Equal(files.OrderBy(f => f), loaded.OrderBy(f => f));
            Assert.Equal(files.OrderBy(f => f), progress.OrderBy(f => f));
            for (var i = 0; i < files.Count; i++)
            {
                // File i was filled with grey i, so its original reads i at (0,0) and its inverted
                // copy reads 255 - i; for example file 2 gives (2, 253).
                Assert.Equal((i, 255 - i), stored[files[i]]);
            }
            Assert.Equal(0, processor.ErrorCount);
        }

        [Fact]
        public void StartWorkFlowLoadsAndPassesImagesOnByDefault()
        {
            var files = ImageFiles(3);
            // With a limit of 0, the error test below shows that all three failures are recorded
            // and the batch does not stop.
            var processor = BatchImagePro.CreateBatchProcessor(0);
            var stored = new ConcurrentDictionary<int, (int, bool)>();

            // Null load and process stages fall back to the defaults: the file is loaded and
            // passed on unchanged, so the original and processed images are the same object.
            processor.StartWorkFlow(files, basePath, null, null, args =>
                stored[args.FileInfo.FileNumber] = (args.ProcessedImage.IntensityAt(1, 1), ReferenceEquals(args.OriginalImage, args.ProcessedImage)));

            // FileNumber counts from 1, so three files give the keys 1, 2 and 3.
            Assert.Equal(new[] { 1, 2, 3 }, stored.Keys.OrderBy(k => k));
            // File number 3 is files[2], which was filled with grey 2.
            Assert.Equal((2, true), stored[3]);
        }

        [Fact]
        public void ErrorsReportTheFileTheExceptionAndTheStage()
        {
            var files = ImageFiles(3);
            var processor = BatchImagePro.CreateBatchProcessor(0);
            var errors = new ConcurrentBag<ErrorArgs>();
            var progress = 0;
            processor.Error += (sender, args) => errors.Add(args);
            processor.Progress += (sender, args) => Interlocked.Increment(ref progress);

            // Each file fails in a different stage: file 1 in load, file 2 in process and file 3
            // in store, where the other two files never arrive.
            processor.StartWorkFlow(files, basePath,
                args => args.FileInfo.FileNumber == 1 ? throw new IOException("load") : BitmapImage.Load(args.FileInfo.FullPath),
                args => args.FileInfo.FileNumber == 2 ? throw new NotSupportedException("process") : args.Image,
                args => throw new InvalidDataException("store"));

            Assert.Equal(3, processor.ErrorCount);
            // No Progress event fires for a file whose stage threw.
            Assert.Equal(0, progress);
            var byFile = errors.ToDictionary(e => e.FileInfo.FileNumber);
            Assert.IsType<IOException>(byFile[1].Exception);
            Assert.IsType<NotSupportedException>(byFile[2].Exception);
            Assert.IsType<InvalidDataException>(byFile[3].Exception);
            // Info is different for each of the three stages.
            Assert.Equal(3, errors.Select(e => e.Info).Distinct().Count());
            // ToString on ErrorArgs gives the full path of the failing file; file number 3 is
            // files[2].
            Assert.Equal(files[2], byFile[3].ToString());
        }

        [Fact]
        public void FailOnErrorCountCancelsTheBatchAndStopsPushingFiles()
        {
            var files = ImageFiles(20);
            // A limit of 2 means the second counted error cancels the batch.
            var processor = BatchImagePro.CreateBatchProcessor(2);
            var loads = 0;
            var errors = 0;
            processor.Error += (sender, args) => Interlocked.Increment(ref errors);

            processor.StartWorkFlow(files, basePath, args =>
            {
                Interlocked.Increment(ref loads);
                // The sleep keeps each load slow, so the cancel after the second error happens
                // before all 20 files are taken up.
                Thread.Sleep(20);
                throw new IOException();
            }, null, args => { });

            Assert.Equal(2, processor.FailOnErrorCount);
            Assert.True(processor.Cancelled);
            // Both the counter and the raised events stop at the limit, even though loads already
            // under way may still fail.
            Assert.Equal((2, 2), (processor.ErrorCount, errors));
            // The upper bound of 10 leaves room for loads that other threads had started before
            // the cancel.
            Assert.InRange(loads, 2, 10);
        }

        [Fact]
        public void AnErrorCancelledByItsHandlerDoesNotCount()
        {
            var files = ImageFiles(4);
            var processor = BatchImagePro.CreateBatchProcessor();
            var loads = 0;
            // A handler that calls Cancel on the error keeps it out of ErrorCount, so the default
            // limit is never reached.
            processor.Error += (sender, args) => args.Cancel();

            processor.StartWorkFlow(files, basePath, args =>
            {
                Interlocked.Increment(ref loads);
                throw new IOException();
            }, null, args => { });

            // The default limit is 1, yet no error counts, so all 4 loads run and the batch is not
            // cancelled.
            Assert.Equal((1, 0, 4, false), (processor.FailOnErrorCount, processor.ErrorCount, loads, processor.Cancelled));
        }

        [Fact]
        public void CancelStopsARunningBatch()
        {
            var files = ImageFiles(20);
            var processor = BatchImagePro.CreateBatchProcessor(0);
            var stored = 0;

            processor.StartWorkFlow(files, basePath, args =>
            {
                if (args.FileInfo.FileNumber == 2)
                {
                    // Cancel is called from inside the load stage, while the batch is running.
                    processor.Cancel();
                }
                return BitmapImage.Load(args.FileInfo.FullPath);
            }, null, args => Interlocked.Increment(ref stored));

            Assert.True(processor.Cancelled);
            // File 1 may already have reached the store stage before the cancel, so at most one
            // store happens.
            Assert.InRange(stored, 0, 1);
        }

        [Fact]
        public void PropertiesFileOverloadRunsTheBatch()
        {
            var files = ImageFiles(2);
            File.WriteAllText(Path.Combine(basePath, "batch.properties"), "a=1");
            var processor = BatchImagePro.CreateBatchProcessor();
            var seen = new ConcurrentBag<IList<PropertyFile>>();

            // This overload also takes a properties file name; the store stage sees what was found
            // for each image in ImagePropertyFiles.
            processor.StartWorkFlow(files, basePath, "batch.properties", null, null, args => seen.Add(args.ImagePropertyFiles));

            // The stand-in string table keeps the lookup from finding the file (see README).
            Assert.Equal(2, seen.Count);
            Assert.All(seen, list => Assert.Empty(list));
        }

        [Fact]
        public void ForEachImageAndTheDefaultStoreRunWithTheStandInStringTable()
        {
            var files = ImageFiles(2);
            var processor = BatchImagePro.CreateBatchProcessor(0);
            var processed = 0;
            var errors = new ConcurrentBag<ErrorArgs>();
            processor.Error += (sender, args) => errors.Add(args);

            // With an output folder and a suffix given, the process delegate is never called and
            // no error is raised.
            processor.ForEachImage(basePath, Path.Combine(basePath, "out"), "_done", args => { Interlocked.Increment(ref processed); return args.Image; });
            Assert.Equal((0, 0), (processed, errors.Count));

            // With all three stages left to their defaults, each of the two files fails in the
            // default store with ArgumentException, and the limit of 0 lets both errors count.
            processor.StartWorkFlow(files, basePath, null, null, null);
            Assert.Equal(2, processor.ErrorCount);
            Assert.All(errors, e => Assert.IsType<ArgumentException>(e.Exception));
        }

        [Fact]
        public void StartWorkFlowNeedsFilesAndABasePath()
        {
            var processor = BatchImagePro.CreateBatchProcessor();
            // A null file list and a null base path are both refused at once; an empty list still
            // needs a base path.
            Assert.Throws<ArgumentNullException>(() => processor.StartWorkFlow(null, basePath, null, null, null));
            Assert.Throws<ArgumentNullException>(() => processor.StartWorkFlow(new string[0], null, null, null, null));
        }

        [Fact]
        public void ImageFileInfoSplitsAPathUnderItsBase()
        {
            var root = Path.GetTempPath();
            var path = Path.Combine(root, "base", "sub", "dir", "name.png");
            // The arguments are the total file count, this file's number, the full path and the
            // base folder.
            var info = new ImageFileInfo(3, 2, path, Path.Combine(root, "base"));
            var separator = Path.DirectorySeparatorChar;
            Assert.Equal((3, 2), (info.TotalFiles, info.FileNumber));
            // SubDir keeps its trailing separator and Filename excludes the extension.
            Assert.Equal(($"sub{separator}dir{separator}", "name", ".png"), (info.SubDir, info.Filename, info.FileExt));
            // BasePath comes back with a separator appended.
            Assert.Equal(Path.Combine(root, "base") + separator, info.BasePath);
            Assert.Equal(path, info.ToString());
            // A file directly in the base folder has an empty SubDir.
            Assert.Equal(string.Empty, new ImageFileInfo(1, 1, Path.Combine(root, "base", "a.png"), Path.Combine(root, "base")).SubDir);

            // An empty path, an empty base, a relative path or a path outside the base each give
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new ImageFileInfo(1, 1, "", root));
            Assert.Throws<ArgumentException>(() => new ImageFileInfo(1, 1, path, ""));
            Assert.Throws<ArgumentException>(() => new ImageFileInfo(1, 1, Path.Combine("base", "a.png"), root));
            Assert.Throws<ArgumentException>(() => new ImageFileInfo(1, 1, path, Path.Combine(root, "other")));
            // Base "base/a" is a string prefix of "base/a.png" but not its parent folder, and this
            // case gives InvalidOperationException instead.
            Assert.Throws<InvalidOperationException>(() => new ImageFileInfo(1, 1, Path.Combine(root, "base", "a.png"), Path.Combine(root, "base", "a")));
        }

        [Fact]
        public void MaxThreadsIsClampedToOneToThirtyTwo()
        {
            // MaxThreads is static and shared by every test, so its value is restored in finally.
            var original = BatchImagePro.MaxThreads;
            try
            {
                // Values below 1 become 1, values above 32 become 32, and values in range are
                // kept.
                BatchImagePro.MaxThreads = 0;
                Assert.Equal(1, BatchImagePro.MaxThreads);
                BatchImagePro.MaxThreads = 100;
                Assert.Equal(32, BatchImagePro.MaxThreads);
                BatchImagePro.MaxThreads = 5;
                Assert.Equal(5, BatchImagePro.MaxThreads);
            }
            finally
            {
                BatchImagePro.MaxThreads = original;
            }
        }
    }
}
