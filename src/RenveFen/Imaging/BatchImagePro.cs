/*
 * Runs a batch of image files through a load, process and store pipeline, and delivers progress
 * and error reports through two separate pipelines that raise the Progress and Error events.
 * BatchImagePro is the static entry point; it holds the thread limit and the licence state, and it
 * creates BatchProcessor instances. RunWorkFlow builds the bounded queues and stages, pushes one
 * LoadImageArgs per file, then completes every pipeline and disposes the queues. Each stage
 * handler passes its result forward by adding it to the batch results and sends any failure to the
 * error pipeline. OnError counts these failures and may set Cancelled, which stops the feeding
 * loop and turns later handler calls into no-ops.
 */
using App.Pipeline;
using Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenveFen.Imaging {
    
    public static class BatchImagePro {

        
        /// <summary>
        /// Written only through the MaxThreads setter, which passes the value to MathUtil.Clamp
        /// with bounds 1 and 32.
        /// </summary>
        private static int _maxThreads;

        private static ResultCode _licenceState;
        


        
        public static int MaxThreads {
            get => _maxThreads;
            set => _maxThreads = MathUtil.Clamp(value, 1, 32);
        }


        
        /// <summary>
        /// Runs once before first use: it seeds the thread limit from the processor count and sets
        /// the licence state to ResultCode.Fast until a licence validates.
        /// </summary>
        static BatchImagePro() {
            MaxThreads = Environment.ProcessorCount;
            SetLicenceState(ResultCode.Fast);
        }


        internal static ResultCode GetLicenceState() {
            return _licenceState;
        }


        private static void SetLicenceState(ResultCode state) {
            _licenceState = state;
        }


        
        /// <summary>
        /// Set the licence by loading the licence file from the application directory.
        /// </summary>
        
        public static void SetLicence() {
            // Trailing separators are trimmed and exactly one platform separator is added, so base
            // directories "C:\App\" and "C:\App" give the same file path.
            SetLicence($"{AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/')}{Path.DirectorySeparatorChar}{StringTable.GetString009()}");
        }


        
        /// <summary>
        /// Set the licence by loading the file from the passed filepath.
        /// </summary>
        /// <param name="licenceFilePath">This should be fully qualified.</param>
        public static void SetLicence(string licenceFilePath) {
            // FileMode.Open throws if the file does not exist; the stream is disposed once the
            // licence has been read.
            using (FileStream licenceStream = new FileStream(licenceFilePath, FileMode.Open)) {
                SetLicence(licenceStream);
            }
        }

        /// <summary>
        /// Both fields must be non-empty, which also rejects a null left by a missing attribute, or
        /// FormatException is thrown. The state becomes ResultCode.Slow only after ValidateLicense
        /// returns, so a rejected licence leaves the state unchanged. BuildInfo.Version() serves as
        /// the decryption passphrase.
        /// </summary>
        public static void SetLicence(Stream licenceContent) {
            (string licenceKey, string licensee) = LicenseValidator.ReadLicenseFields(licenceContent);
            if (!String.IsNullOrEmpty(licenceKey) && !String.IsNullOrEmpty(licensee)) {
                // The cast throws InvalidCastException if BuildInfo.Labels() returns something
                // that is not an ICollection<string>.
                LicenseValidator.ValidateLicense(BuildInfo.Version(), licensee, licenceKey, (ICollection<string>)BuildInfo.Labels(), BuildInfo.Step(), BuildInfo.Origin(), BuildInfo.ReleaseDate());
                SetLicenceState(ResultCode.Slow);
            }
            else {
                throw new FormatException(StringTable.GetString010());
            }
        }

        
        /// <summary>
        /// Creates a BatchProcessor. If any one error occurs, the batch process will be cancelled.
        /// To create a BatchProcessor without cancelling the batch process when an error occurs, 
        /// call CreateBatchProcessor(0) and the batch process will finish no matter how many errors occurred.
        /// </summary>
        
        public static BatchProcessor CreateBatchProcessor() {
            // Chains to failErrorCount 1, so the first error that is counted cancels the run.
            return new BatchProcessor();
        }

        
        /// <summary>
        /// Create a batch processor.
        /// </summary>
        /// <param name="failErrorCount">When the error count reaches this value, the batch process is cancelled.</param>
        
        public static BatchProcessor CreateBatchProcessor(int failErrorCount) {
            // A value of zero or less never cancels, because OnError cancels only when
            // FailOnErrorCount is greater than 0.
            return new BatchProcessor(failErrorCount);
        }

    }
    
    public sealed class BatchProcessor : IDisposable {
        
        /// <summary>
        /// Every queue is bounded to one item, so BlockingCollection.Add blocks while the queue is
        /// full and at most one item waits between two stages.
        /// </summary>
        private const int QueueCapacity = 1;

        private readonly int _failOnErrorCount;

        /// <summary>
        /// Changed only by OnError and reset at the start of each run.
        /// </summary>
        private int _errorCount;

        /// <summary>
        /// Volatile, so a Cancel from an event handler or another thread is seen by the feeding
        /// loop and the stage handlers without locking.
        /// </summary>
        private volatile bool _cancelled;

        /// <summary>
        /// The queues are recreated by each RunWorkFlow call and disposed in its finally block;
        /// Dispose also disposes them.
        /// </summary>
        private BlockingCollection<LoadImageArgs> _loadQueue;

        private BlockingCollection<ProcessImageArgs> _processQueue;

        private BlockingCollection<StoreImageArgs> _storeQueue;

        private BlockingCollection<ProgressArgs> _progressQueue;

        private BlockingCollection<ErrorArgs> _errorQueue;

        /// <summary>
        /// When null, the stage handlers use defaults: BitmapImage.Load for loading, pass-through
        /// for processing, and Save under _destinationPath for storing.
        /// </summary>
        private Func<LoadImageArgs, IBitmapImage> _loadImageFunc;

        private Func<ProcessImageArgs, IBitmapImage> _processImageFunc;

        private Action<StoreImageArgs> _storeImageAction;

        private PipelineBuilder _progressPipeline;

        private PipelineBuilder _errorPipeline;

        /// <summary>
        /// Always ends with exactly one separator, so OnStoreImage can append SubDir directly.
        /// </summary>
        private string _destinationPath;

        private string _fileSuffix;


        /// <summary>
        /// Raised once for each image that was stored without an exception.
        /// </summary>
        public event EventHandler<ProgressArgs> Progress;


        /// <summary>
        /// A handler may call ErrorArgs.Cancel to stop that error from counting toward
        /// FailOnErrorCount.
        /// </summary>
        public event EventHandler<ErrorArgs> Error;


        public int FailOnErrorCount { 
            get => this._failOnErrorCount; 
        }


        public int ErrorCount { 
            get => this._errorCount; 
            private set => this._errorCount = value; 
        }


        public bool Cancelled { 
            get => this._cancelled; 
            private set => this._cancelled = value; 
        }


        internal BatchProcessor() : this(1) {
        }


        internal BatchProcessor(int failOnErrorCount) {
            this._failOnErrorCount = failOnErrorCount;
        }


        /// <summary>
        /// Process each image found at the base path and store it with the same relative path at the destination path.
        /// </summary>
        
        public void ForEachImage(string basePath, string destBasePath, string destSuffix, Func<ProcessImageArgs, IBitmapImage> processImgFunc) {
            // Searches recursively and keeps files whose lower-cased name ends with one of four
            // table extensions. ToArray makes the result an ICollection, so RunWorkFlow can report
            // a real total. A null properties name disables property files, and null load and
            // store delegates select the defaults.
            var files = Directory.EnumerateFiles(basePath, StringTable.GetString011(), SearchOption.AllDirectories).Where(file => file.ToLower().EndsWith(StringTable.GetString026()) || file.ToLower().EndsWith(StringTable.GetString027()) || file.ToLower().EndsWith(StringTable.GetString029()) || file.ToLower().EndsWith(StringTable.GetString028())).ToArray();
            RunWorkFlow(files, basePath, destBasePath, destSuffix, null, null, processImgFunc, null);
        }


        
        public void StartWorkFlow(System.Collections.Generic.IEnumerable<string> filePaths, string basePath, Func<LoadImageArgs, IBitmapImage> loadImgFunc, Func<ProcessImageArgs, IBitmapImage> processImgFunc, Action<StoreImageArgs> storeImgAction) {
            // Empty destination and suffix only affect the default store, which is not used when
            // storeImgAction is given.
            RunWorkFlow(filePaths, basePath, string.Empty, string.Empty, string.Empty, loadImgFunc, processImgFunc, storeImgAction);
        }


        /// <summary>
        /// Properties files will be loaded for each image and passed in args.ImagePropertyFiles.
        /// </summary>

        public void StartWorkFlow(System.Collections.Generic.IEnumerable<string> filePaths, string basePath, string propertiesFilename, Func<LoadImageArgs, IBitmapImage> loadImgFunc, Func<ProcessImageArgs, IBitmapImage> processImgFunc, Action<StoreImageArgs> storeImgAction) {
            RunWorkFlow(filePaths, basePath, string.Empty, string.Empty, propertiesFilename, loadImgFunc, processImgFunc, storeImgAction);
        }

        private void RunWorkFlow(System.Collections.Generic.IEnumerable<string> filePaths, string basePath, string destBasePath, string destSuffix, string propertiesFilename, Func<LoadImageArgs, IBitmapImage> loadImgFunc, Func<ProcessImageArgs, IBitmapImage> processImgFunc, Action<StoreImageArgs> storeImgAction) {
            if (filePaths == null) {
                throw new ArgumentNullException(StringTable.GetString012());
            }
            if (basePath == null) {
                throw new ArgumentNullException(StringTable.GetString013());
            }
            // Example: destBasePath "D:\Out\" trims to "D:\Out" and becomes "D:\Out\" on Windows;
            // an empty destination falls back to basePath.
            var destPath = (string.IsNullOrEmpty(destBasePath) ? basePath : destBasePath).TrimEnd('\\', '/');
            this._destinationPath = $"{destPath}{Path.DirectorySeparatorChar}";
            this._fileSuffix = (string.IsNullOrEmpty(destSuffix) ? string.Empty : destSuffix);
            this._loadImageFunc = loadImgFunc;
            this._processImageFunc = processImgFunc;
            this._storeImageAction = storeImgAction;
            // Resetting the count and the flag lets the same processor run again after a cancelled
            // run.
            ErrorCount = 0;
            Cancelled = false;
            this._loadQueue = new BlockingCollection<LoadImageArgs>(QueueCapacity);
            this._processQueue = new BlockingCollection<ProcessImageArgs>(QueueCapacity);
            this._storeQueue = new BlockingCollection<StoreImageArgs>(QueueCapacity);
            this._progressQueue = new BlockingCollection<ProgressArgs>(QueueCapacity);
            this._errorQueue = new BlockingCollection<ErrorArgs>(QueueCapacity);
            // The progress and error pipelines start before the main workflow, so stage handlers
            // can push to them from the first item.
            this._progressPipeline = new PipelineBuilder();
            var progressStage = this._progressPipeline.FromCollection<ProgressArgs>(this._progressQueue);
            progressStage.AddItemChangedHandler(new EventHandler<ItemBatch<ProgressArgs>>(this.OnProgressItem));
            this._progressPipeline.StartAll();
            this._errorPipeline = new PipelineBuilder();
            var errorStage = this._errorPipeline.FromCollection<ErrorArgs>(this._errorQueue);
            errorStage.AddItemChangedHandler(new EventHandler<ItemBatch<ErrorArgs>>(this.OnErrorItem));
            this._errorPipeline.StartAll();
            var workflow = new PipelineBuilder();
            var loadStage = workflow.FromCollectionPair<LoadImageArgs, ProcessImageArgs>(this._loadQueue, this._processQueue);
            loadStage.SetTitle(StringTable.GetString014());
            loadStage.AddPairChangedHandler(new EventHandler<PipelineBatch<LoadImageArgs, ProcessImageArgs>>(this.OnLoadImage));
            var processStage = workflow.FromCollectionPair<ProcessImageArgs, StoreImageArgs>(this._processQueue, this._storeQueue);
            processStage.SetTitle(StringTable.GetString015());
            processStage.AddPairChangedHandler(new EventHandler<PipelineBatch<ProcessImageArgs, StoreImageArgs>>(this.OnProcessImage));
            var storeStage = workflow.FromCollection<StoreImageArgs>(this._storeQueue);
            storeStage.SetTitle(StringTable.GetString016());
            storeStage.AddItemChangedHandler(new EventHandler<ItemBatch<StoreImageArgs>>(this.OnStoreImage));
            workflow.StartAll();
            // The total is known only when filePaths is an ICollection<string> (arrays and lists
            // qualify); a lazy enumerable reports 0.
            var totalFiles = 0;
            var fileCollection = filePaths as ICollection<string>;
            if (fileCollection != null) {
                totalFiles = fileCollection.Count;
            }
            // The list is replaced only when the directory changes, compared case-insensitively,
            // so consecutive files in one directory share the same list instance.
            var propertyFiles = new System.Collections.Generic.List<PropertyFile>();
            var currentDir = string.Empty;
            var fileNumber = 1;
            // A refused path throws, and the stages are still completed and the queues disposed.
            try {
                // Cancellation is checked before each push; items already queued are dropped by
                // handlers that check Cancelled.
                foreach (string filePath in filePaths) {
                    if (Cancelled) {
                        break;
                    }
                    var dirName = Path.GetDirectoryName(filePath).TrimEnd('\\', '/');
                    var dirPath = $"{dirName}{Path.DirectorySeparatorChar}";
                    if (!string.IsNullOrEmpty(propertiesFilename) && (currentDir.ToLower() != dirPath.ToLower())) {
                        currentDir = dirPath;
                        propertyFiles = LoadPropertyFiles(propertyFiles, dirPath, propertiesFilename);
                    }
                    // ImageFileInfo throws for a path that is not rooted or not under basePath,
                    // which ends the loop through the finally block. File numbers start at 1.
                    workflow.Push<LoadImageArgs>(new LoadImageArgs(new ImageFileInfo(totalFiles, fileNumber++, filePath, basePath), propertyFiles));
                }
            }
            finally {
                // The main workflow is completed before the progress and error pipelines, which
                // its stage handlers push to.
                workflow.CompleteByGroup();
                storeStage.RemoveItemChangedHandler(new EventHandler<ItemBatch<StoreImageArgs>>(this.OnStoreImage));
                processStage.RemovePairChangedHandler(new EventHandler<PipelineBatch<ProcessImageArgs, StoreImageArgs>>(this.OnProcessImage));
                loadStage.RemovePairChangedHandler(new EventHandler<PipelineBatch<LoadImageArgs, ProcessImageArgs>>(this.OnLoadImage));
                this._progressPipeline.CompleteByGroup();
                progressStage.RemoveItemChangedHandler(new EventHandler<ItemBatch<ProgressArgs>>(this.OnProgressItem));
                this._errorPipeline.CompleteByGroup();
                errorStage.RemoveItemChangedHandler(new EventHandler<ItemBatch<ErrorArgs>>(this.OnErrorItem));
                this._loadQueue?.Dispose();
                this._processQueue?.Dispose();
                this._storeQueue?.Dispose();
                this._progressQueue?.Dispose();
                this._errorQueue?.Dispose();
            }
        }


        /// <summary>
        /// Only sets the flag; handlers already running finish their current item.
        /// </summary>
        public void Cancel() {
            Cancelled = true;
        }

        /// <summary>
        /// Each batch is handled through its first item. On failure an error is pushed and nothing
        /// is added to the results, so that file never reaches the later stages.
        /// </summary>
        private void OnLoadImage(object sender, PipelineBatch<LoadImageArgs, ProcessImageArgs> batch) {
            if (Cancelled) {
                return;
            }
            IBitmapImage image = null;
            try {
                if (_loadImageFunc == null) {
                    image = BitmapImage.Load(batch.FirstItem().FileInfo.FullPath);
                }
                else {
                    image = _loadImageFunc.Invoke(batch.FirstItem());
                }
            }
            catch (Exception ex) {
                _errorPipeline.Push<ErrorArgs>(new ErrorArgs(batch.FirstItem().FileInfo, ex, StringTable.GetString017()));
            }
            if (image != null) {
                batch.GetResults().Add(new ProcessImageArgs(batch.FirstItem().FileInfo, batch.FirstItem().ImagePropertyFiles, image));
            }
        }

        /// <summary>
        /// Without a delegate the loaded image passes through unchanged, so OriginalImage and
        /// ProcessedImage are the same object. A delegate that returns null drops the file without
        /// reporting an error.
        /// </summary>
        private void OnProcessImage(object sender, PipelineBatch<ProcessImageArgs, StoreImageArgs> batch) {
            if (Cancelled) {
                return;
            }
            IBitmapImage image = null;
            try {
                if (_processImageFunc == null) {
                    image = batch.FirstItem().Image;
                }
                else {
                    image = _processImageFunc.Invoke(batch.FirstItem());
                }
            }
            catch (Exception ex) {
                _errorPipeline.Push<ErrorArgs>(new ErrorArgs(batch.FirstItem().FileInfo, ex, StringTable.GetString018()));
            }
            if (image != null) {
                batch.GetResults().Add(new StoreImageArgs(batch.FirstItem().FileInfo, batch.FirstItem().ImagePropertyFiles, batch.FirstItem().Image, image));
            }
        }

        /// <summary>
        /// Progress is pushed only after a successful store, so the Progress count equals the
        /// number of stored files. Example default path: "D:\Out\" + "a\" + "img" + "_s" + ".png"
        /// gives "D:\Out\a\img_s.png"; CreateDirectory does nothing if the folder exists.
        /// </summary>
        private void OnStoreImage(object sender, ItemBatch<StoreImageArgs> batch) {
            if (Cancelled) {
                return;
            }
            try {
                if (_storeImageAction == null) {
                    var fileInfo = batch.FirstItem().FileInfo;
                    Directory.CreateDirectory($"{_destinationPath}{fileInfo.SubDir}");
                    batch.FirstItem().ProcessedImage.Save($"{_destinationPath}{fileInfo.SubDir}{fileInfo.Filename}{_fileSuffix}{fileInfo.FileExt}");
                }
                else {
                    _storeImageAction.Invoke(batch.FirstItem());
                }
                _progressPipeline.Push<ProgressArgs>(new ProgressArgs(batch.FirstItem().FileInfo, batch.FirstItem().ImagePropertyFiles));
            }
            catch (Exception ex) {
                _errorPipeline.Push<ErrorArgs>(new ErrorArgs(batch.FirstItem().FileInfo, ex, StringTable.GetString019()));
            }
        }

        private void OnProgress(ProgressArgs args) {
            this.Progress?.Invoke(this, args);
        }

        /// <summary>
        /// Errors are not reported after cancellation. The count is raised before the event so
        /// handlers see this error included, and it is undone if a handler cancelled the error.
        /// With FailOnErrorCount 3, the third uncancelled error cancels the run.
        /// </summary>
        private void OnError(ErrorArgs args) {
            if (Cancelled) {
                return;
            }
            ErrorCount++;
            this.Error?.Invoke(this, args);
            if (args.Cancelled) {
                ErrorCount--;
            }
            if ((FailOnErrorCount > 0) && (ErrorCount >= FailOnErrorCount)) {
                Cancel();
            }
        }

        private void OnProgressItem(object sender, ItemBatch<ProgressArgs> batch) {
            OnProgress(batch.FirstItem());
        }

        private void OnErrorItem(object sender, ItemBatch<ErrorArgs> batch) {
            OnError(batch.FirstItem());
        }

        /// <summary>
        /// Walks the previous list backwards and inserts matches at the front, keeping in their
        /// original order the entries whose DirPath equals dirPath or is an ordinal prefix of it.
        /// The file for this directory is appended only if it exists and the last kept entry is not
        /// already for dirPath. Example: [C:\B\, C:\B\x\] moving to C:\B\y\ keeps [C:\B\], then
        /// adds C:\B\y\'s file.
        /// </summary>
        private System.Collections.Generic.List<PropertyFile> LoadPropertyFiles(System.Collections.Generic.List<PropertyFile> propertyFiles, string dirPath, string fileName) {
            var inherited = new System.Collections.Generic.List<PropertyFile>();
            for (var index = propertyFiles.Count - 1; index >= 0; index--) {
                if (propertyFiles[index].DirPath == dirPath) {
                    inherited.Insert(0, propertyFiles[index]);
                    continue;
                }
                else {
                    if (dirPath.StartsWith(propertyFiles[index].DirPath)) {
                        inherited.Insert(0, propertyFiles[index]);
                        continue;
                    }
                }
                continue;
            }
            propertyFiles = inherited;
            if (File.Exists($"{dirPath}{StringTable.GetString020()}{fileName}")) {
                if (propertyFiles.Count == 0) {
                    var content = File.ReadAllText($"{dirPath}{fileName}");
                    propertyFiles.Add(new PropertyFile(dirPath, fileName, content));
                }
                else {
                    if (propertyFiles.Last().DirPath != dirPath) {
                        var content = File.ReadAllText($"{dirPath}{fileName}");
                        propertyFiles.Add(new PropertyFile(dirPath, fileName, content));
                    }
                }
            }
            return propertyFiles;
        }

        private bool _disposed;

        /// <summary>
        /// Guarded by _disposed so repeated calls do nothing; the only caller passes true.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!this._disposed) {
                if (disposing) {
                    this._loadQueue?.Dispose();
                    this._processQueue?.Dispose();
                    this._storeQueue?.Dispose();
                    this._progressQueue?.Dispose();
                    this._errorQueue?.Dispose();
                }
                this._disposed = true;
            }
        }

        public void Dispose() {
            Dispose(true);
        }
    }

    
    /// <summary>
    /// Holds one property file's full text and the directory it came from, including the trailing
    /// separator; only the constructor sets the values.
    /// </summary>
    public sealed class PropertyFile {

        private string _dirPath;
        public string DirPath { get => this._dirPath; private set => this._dirPath = value; }

        private string _filename;
        public string Filename { get => this._filename; private set => this._filename = value; }

        private string _content;
        public string Content { get => this._content; private set => this._content = value; }

        
        internal PropertyFile(string dirPath, string filename, string content) {
            DirPath = dirPath;
            Filename = filename;
            Content = content;
        }
    }

    public sealed class ImageFileInfo {
        private int _totalFiles;
    
        public int TotalFiles { get => this._totalFiles; private set => this._totalFiles = value; }
    
        private int _fileNumber;
    
        public int FileNumber { get => this._fileNumber; private set => this._fileNumber = value; }
    
        private string _fullPath;
    
        public string FullPath { get => this._fullPath; private set => this._fullPath = value; }
    
        private string _basePath;
    
        public string BasePath { get => this._basePath; private set => this._basePath = value; }
    
        private string _subDir;
    
        public string SubDir { get => this._subDir; private set => this._subDir = value; }
    
        private string _filename;
    
        public string Filename { get => this._filename; private set => this._filename = value; }
    
        private string _fileExt;
    
        public string FileExt { get => this._fileExt; private set => this._fileExt = value; }
    
        
        /// <summary>
        /// Encapsulates the details of an image file.
        /// </summary>
        /// <param name="totalFiles">Total num files being processed.</param>
        /// <param name="fileNumber">This file number.</param>
        /// <param name="fullPath">Eg. This file's full path = @"C:\BaseDir\SubDir\FileName.TIF"</param>
        /// <param name="basePath">Eg. Base path of image = @"C:\BaseDir\"</param>

        
        public ImageFileInfo(int totalFiles, int fileNumber, string fullPath, string basePath) {
            // Both paths must be non-empty, fullPath must be rooted and must start with basePath
            // case-insensitively. Example: base "C:\BaseDir" and full "C:\BaseDir\Sub\F.TIF" give
            // BasePath "C:\BaseDir\", SubDir "Sub\", Filename "F" and FileExt ".TIF".
            if (string.IsNullOrEmpty(fullPath)) {
                throw new ArgumentException(StringTable.GetString021(), StringTable.GetString022());
            }
            if (string.IsNullOrEmpty(basePath)) {
                throw new ArgumentException(StringTable.GetString021(), StringTable.GetString013());
            }
            if (!Path.IsPathRooted(fullPath)) {
                throw new ArgumentException(StringTable.GetString023(), StringTable.GetString022());
            }
            if (!fullPath.ToLower().StartsWith(basePath.ToLower())) {
                throw new ArgumentException(StringTable.GetString024());
            }
            TotalFiles = totalFiles;
            FileNumber = fileNumber;
            FullPath = fullPath;
            var trimmedBase = basePath.TrimEnd('\\', '/');
            var dirPath = $"{Path.GetDirectoryName(fullPath).TrimEnd('\\', '/')}{Path.DirectorySeparatorChar}";
            BasePath = $"{trimmedBase}{Path.DirectorySeparatorChar}";
            if (BasePath.Length == dirPath.Length) {
                SubDir = string.Empty;
            }
            else {
                if (BasePath.Length < dirPath.Length) {
                    SubDir = dirPath.Substring(BasePath.Length);
                }
                else {
                    // Reached when the prefix test passes but the directory is shorter, e.g. base
                    // "C:\BaseDir\F" with full "C:\BaseDir\F.tif".
                    throw new InvalidOperationException(StringTable.GetString025());
                }
            }
            Filename = Path.GetFileNameWithoutExtension(fullPath);
            FileExt = Path.GetExtension(fullPath);
        }

        /// <summary>
        /// Rebuilt from the normalised parts, so doubled trailing separators in the given base path
        /// do not appear.
        /// </summary>
        public override string ToString() {
            return $"{BasePath}{SubDir}{Filename}{FileExt}";
        }
    }
    public sealed class ProgressArgs {
    

        private ImageFileInfo _fileInfo;
        public ImageFileInfo FileInfo { get => this._fileInfo; private set => this._fileInfo = value; }

        private System.Collections.Generic.IList<PropertyFile> _imagePropertyFiles;
        public System.Collections.Generic.IList<PropertyFile> ImagePropertyFiles { get => this._imagePropertyFiles; private set => this._imagePropertyFiles = value; }


        internal ProgressArgs(ImageFileInfo fileInfo, System.Collections.Generic.IList<PropertyFile> imagePropertyFiles) {
            FileInfo = fileInfo;
            ImagePropertyFiles = imagePropertyFiles;
        }

        
        /// <summary>
        /// Lets an event handler replace the file info; null is rejected.
        /// </summary>
        public void SetFileInfo(ImageFileInfo fileInfo) {
            FileInfo = fileInfo ?? throw new ArgumentNullException();
        }

        
        public override string ToString() {
            return FileInfo.ToString();
        }
    }

    public sealed class ErrorArgs {
    
        private ImageFileInfo _fileInfo;
        public ImageFileInfo FileInfo { get => this._fileInfo; private set => this._fileInfo = value; }

        private Exception _exception;
        public Exception Exception { get => this._exception; private set => this._exception = value; }

        private string _info;
        public string Info { get => this._info; private set => this._info = value; }

        private bool _cancelled;
        public bool Cancelled { get => this._cancelled; private set => this._cancelled = value; }

        
        internal ErrorArgs(ImageFileInfo fileInfo, Exception exception, string info) {
            FileInfo = fileInfo;
            Exception = exception;
            Info = info;
        }

        
        /// <summary>
        /// OnError reads this flag right after raising Error and removes the error from the count.
        /// </summary>
        public void Cancel() {
            Cancelled = true;
        }

        
        public override string ToString() {
            return FileInfo.ToString();
        }
    }

    public sealed class LoadImageArgs {
    
        private readonly ImageFileInfo _fileInfo;
        public ImageFileInfo FileInfo => this._fileInfo;

        private readonly System.Collections.Generic.IList<PropertyFile> _imagePropertyFiles;
        public System.Collections.Generic.IList<PropertyFile> ImagePropertyFiles => this._imagePropertyFiles;

        
        internal LoadImageArgs(ImageFileInfo fileInfo, System.Collections.Generic.IList<PropertyFile> imagePropertyFiles) {
            this._fileInfo = fileInfo;
            _imagePropertyFiles = imagePropertyFiles;
        }

        public override string ToString() {
            return FileInfo.ToString();
        }
    }
    
    public sealed class ProcessImageArgs {
    
        private readonly ImageFileInfo _fileInfo;
        public ImageFileInfo FileInfo => this._fileInfo;

        private readonly System.Collections.Generic.IList<PropertyFile> _imagePropertyFiles;
        public System.Collections.Generic.IList<PropertyFile> ImagePropertyFiles => this._imagePropertyFiles;

        private readonly IBitmapImage _image;
        public IBitmapImage Image => this._image;

    
        internal ProcessImageArgs(ImageFileInfo fileInfo, System.Collections.Generic.IList<PropertyFile> imagePropertyFiles, IBitmapImage image) {
            this._fileInfo = fileInfo;
            _imagePropertyFiles = imagePropertyFiles;
            _image = image;
        }

        
        public override string ToString() {
            return FileInfo.ToString();
        }
    }

    /// <summary>
    /// Carries both the loaded image and the processed one, so a custom store action can use
    /// either.
    /// </summary>
    public sealed class StoreImageArgs {
    
        private readonly ImageFileInfo _fileInfo;
        public ImageFileInfo FileInfo => this._fileInfo;

        private readonly System.Collections.Generic.IList<PropertyFile> _imagePropertyFiles;
        public System.Collections.Generic.IList<PropertyFile> ImagePropertyFiles => this._imagePropertyFiles;

        private readonly IBitmapImage _originalImage;
        public IBitmapImage OriginalImage => this._originalImage;

        private readonly IBitmapImage _processedImage;
        public IBitmapImage ProcessedImage => this._processedImage;

    
        internal StoreImageArgs(ImageFileInfo fileInfo, System.Collections.Generic.IList<PropertyFile> imagePropertyFiles, IBitmapImage originalImage, IBitmapImage processedImage) {
            this._fileInfo = fileInfo;
            _imagePropertyFiles = imagePropertyFiles;
            _originalImage = originalImage;
            this._processedImage = processedImage;
        }

        
        public override string ToString() {
            return FileInfo.ToString();
        }
    }
}
