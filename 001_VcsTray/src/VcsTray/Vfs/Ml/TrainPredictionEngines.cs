/*
 * Keeps one prediction engine per repository and server, loaded from saved model and index files
 * or trained from downloaded bindings by a background task. TryAcquireEngine creates a repository
 * entry on first use and signals the task; until the task installs an engine for it, acquisition
 * returns false. After an initial delay, the task walks all entries once per period, or sooner
 * when woken. It loads or retrains whatever is missing or older than the expiration time and swaps
 * the new snapshot in atomically. Callers hold a snapshot from TryAcquireEngine and must Release
 * it; Dispose cancels the task, waits for it and releases every entry's snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.Client.Common;
using Codice.LogWrapper;

using Microsoft.ML;
using Microsoft.ML.Data;

namespace VcsTray.Vfs.Ml
{
    internal class TrainPredictionEngines : IDisposable
    {
        /// <summary>
        /// Holds the current snapshot for one repository. mCurrent is only replaced through
        /// Interlocked.Exchange, and the context releases its own reference when a snapshot is
        /// replaced or disposed; readers release their acquisitions separately.
        /// </summary>
        private sealed class RepositoryContext : IDisposable
        {
            internal readonly string Server;
            internal readonly RepId RepId;

            private EngineSnapshot mCurrent;

            internal RepositoryContext(string server, RepId repId)
            {
                Server = server;
                RepId = repId;
            }

            public bool HasLoadedEngine => Volatile.Read(ref mCurrent) != null;

            /// <summary>
            /// Retries whenever current.TryAcquire returns false, re-reading mCurrent each time so
            /// a snapshot swapped in by SetEngine is picked up; returns false only when no snapshot
            /// is installed.
            /// </summary>
            public bool TryAcquire(out EngineSnapshot snapshot)
            {
                while (true)
                {
                    EngineSnapshot current = Volatile.Read(ref mCurrent);

                    if (current == null)
                    {
                        snapshot = null;
                        return false;
                    }

                    if (current.TryAcquire())
                    {
                        snapshot = current;
                        return true;
                    }
                }
            }

            /// <summary>
            /// Publishes the new snapshot before releasing the old one, so a reader never finds the
            /// slot empty during a swap.
            /// </summary>
            public void SetEngine(FileIndex fileIndex, FilePredictionEngine engine)
            {
                var newSnapshot = new EngineSnapshot(fileIndex, engine);
                EngineSnapshot previous = Interlocked.Exchange(ref mCurrent, newSnapshot);

                if (previous != null)
                {
                    previous.Release();
                }
            }

            /// <summary>
            /// Leaves mCurrent null, so later TryAcquire calls return false.
            /// </summary>
            public void Dispose()
            {
                EngineSnapshot previous = Interlocked.Exchange(ref mCurrent, null);

                if (previous != null)
                {
                    previous.Release();
                }
            }
        }

        internal TrainPredictionEngines(
            string modelsBasePath,
            TimeSpan firstRunDelayTime,
            TimeSpan evaluateModelsPeriod,
            TimeSpan modelExpirationTime)
        {
            mModelsBasePath = modelsBasePath;

            mCancellationTokenSource = new CancellationTokenSource();
            // The semaphore starts at 0 with a maximum of 1, so any number of wakeups raised
            // before the task waits collapse into one extra pass.
            mWakeupSignal = new SemaphoreSlim(0, 1);

            // Used by .Dispose() to stop its execution.
            mLoadEnginesTask = Task.Run(() => RunLoadEnginesPeriodicallyAsync(
                        modelsBasePath,
                        mContextByRep,
                        firstRunDelayTime,
                        evaluateModelsPeriod,
                        modelExpirationTime,
                        mWakeupSignal,
                        mCancellationTokenSource.Token));
        }

        /// <summary>
        /// A second call returns at the cancellation check. Cancelling and then blocking on the
        /// task ensures no LoadEngines pass is running when the semaphore is disposed and the
        /// contexts are released; any exception from waiting is logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            if (mCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            // Stops the background task
            mCancellationTokenSource.Cancel();
            try
            {
                mLoadEnginesTask.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error stopping periodic engine loading for '{0}': {1}{2}{3}",
                    mModelsBasePath, ex.Message, Environment.NewLine, ex.StackTrace);
            }

            // Dispose resources
            mCancellationTokenSource.Dispose();
            mWakeupSignal.Dispose();
            foreach (RepositoryContext context in mContextByRep.Values)
            {
                // Releases engines, possibly disposing ML.NET PredictionEngines that are no longer in use.
                context.Dispose();
            }
        }

        /// <summary>
        /// TryGetValue is the fast path for known repositories. GetOrAdd may run its factory on
        /// more than one thread for the same key, so bWasAdded only means this thread built a
        /// context, and an extra signal costs nothing. The first call for a repository usually
        /// returns false, because the task has not loaded an engine yet.
        /// </summary>
        internal bool TryAcquireEngine(
            string server, RepId repId, out EngineSnapshot snapshot)
        {
            var repKey = new RepositoryKey(server, repId);

            if (!mContextByRep.TryGetValue(repKey, out RepositoryContext context))
            {
                bool bWasAdded = false;
                context = mContextByRep.GetOrAdd(
                    repKey,
                    k =>
                    {
                        bWasAdded = true;
                        return new RepositoryContext(k.Server, k.RepId);
                    });

                // Signal the background task to wake up if new contexts have been added
                if (bWasAdded)
                {
                    SignalWakeup(mWakeupSignal);
                }
            }

            return context.TryAcquire(out snapshot);
        }

        /// <summary>
        /// Swallows both exceptions Release can throw here, so the acquisition path never fails
        /// because of a wakeup.
        /// </summary>
        private static void SignalWakeup(SemaphoreSlim wakeupSignal)
        {
            try
            {
                wakeupSignal.Release();
            }
            catch (SemaphoreFullException)
            {
                // Already signalled, no need to do anything.
            }
            catch (ObjectDisposedException)
            {
                // SemaphoreSlim has been disposed, no need to do anything.
            }
        }

        /// <summary>
        /// A single MLContext is created after the first delay and shared by every load and
        /// training. Any exception other than cancellation is logged and ends the loop, so no
        /// further passes run afterwards.
        /// </summary>
        private static async Task RunLoadEnginesPeriodicallyAsync(
            string modelsBasePath,
            ConcurrentDictionary<RepositoryKey, RepositoryContext> contextByRep,
            TimeSpan firstRunDelayTime,
            TimeSpan evaluateModelsPeriod,
            TimeSpan modelExpirationTime,
            SemaphoreSlim wakeupSignal,
            CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(firstRunDelayTime, cancellationToken).ConfigureAwait(false);

                var mlContext = new MLContext();

                while (!cancellationToken.IsCancellationRequested)
                {
                    // Consumes, without waiting, a wakeup that arrived during the previous wait or
                    // pass, so it cannot trigger a second pass right after this one.
                    await wakeupSignal.WaitAsync(0).ConfigureAwait(false);
                    LoadEngines(
                        modelsBasePath,
                        contextByRep,
                        mlContext,
                        modelExpirationTime,
                        cancellationToken);

                    // Waits until the period elapses or TryAcquireEngine signals a new repository;
                    // cancellation throws OperationCanceledException, which ends the task quietly.
                    await wakeupSignal.WaitAsync(evaluateModelsPeriod, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Graceful exit.
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error during periodic engine loading for '{0}': {1}{2}{3}",
                    modelsBasePath, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// One timestamp serves the whole pass. For each repository, a fresh model with an engine
        /// already loaded is left alone, and a context with no engine first loads whatever is on
        /// disk. If the engine is still missing or the file is stale, a new model is trained.
        /// Cancellation is checked before each costly step.
        /// </summary>
        private static void LoadEngines(
            string modelsBasePath,
            ConcurrentDictionary<RepositoryKey, RepositoryContext> contextByRep,
            MLContext mlContext,
            TimeSpan modelExpirationTime,
            CancellationToken cancellationToken)
        {
            DateTime now = DateTime.UtcNow;

            foreach (RepositoryContext context in contextByRep.Values)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Models live in a per-repository folder under modelsBasePath, with the model and
                // its index under fixed file names.
                string modelDirPath = CacheRepositoryPath.Get(context.Server, context.RepId, modelsBasePath);
                string modelFilePath = Path.Combine(modelDirPath, "model.zip");
                string indexFilePath = Path.Combine(modelDirPath, "index.bin");

                bool isModelUpToDate = IsModelUpToDate(modelFilePath, now, modelExpirationTime);

                mLog.DebugFormat(
                    "Model for repository [{0}@{1}]: Is updated? {2} - Has loaded engine? {3}",
                    context.RepId, context.Server, isModelUpToDate, context.HasLoadedEngine);

                if (isModelUpToDate
                     && context.HasLoadedEngine)
                {
                    mLog.InfoFormat(
                        "Model for repository [{0}@{1}] is loaded and fresh. No need to load or train model.",
                        context.RepId, context.Server);
                    continue;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Always try to load the (probably) updated model and prioritize it over training a new one
                if (!context.HasLoadedEngine && TryLoadModel(modelFilePath, indexFilePath, mlContext, out FileIndex fileIndex, out ITransformer transformer))
                {
                    context.SetEngine(fileIndex, new FilePredictionEngine(mlContext, transformer));
                }

                if (context.HasLoadedEngine
                    && isModelUpToDate)
                {
                    // No need to train model
                    continue;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Reached when no engine could be loaded or the file on disk is stale. E.g. with a
                // 1-day expiration and a 3-day-old model.zip, the old model is loaded above so
                // predictions work at once, and training here replaces it. If training fails, any
                // engine already loaded stays in place.
                if (TryTrainModel(
                    context.Server, context.RepId, modelDirPath, modelFilePath, indexFilePath, mlContext, out fileIndex, out transformer))
                {
                    context.SetEngine(fileIndex, new FilePredictionEngine(mlContext, transformer));
                }
            }
        }

        /// <summary>
        /// Both files must exist; the index is loaded first, then the model. On any failure both
        /// outputs are null and false is returned, leaving the caller to train.
        /// </summary>
        private static bool TryLoadModel(
            string modelFilePath,
            string indexFilePath,
            MLContext mlContext,
            out FileIndex fileIndex,
            out ITransformer transformer)
        {
            fileIndex = null;
            transformer = null;

            if (!File.Exists(modelFilePath))
            {
                mLog.WarnFormat("LoadModel: cannot load model. File does not exist: [{0}]", modelFilePath);
                return false;
            }

            if (!File.Exists(indexFilePath))
            {
                mLog.WarnFormat("LoadModel: cannot load index. File does not exist: [{0}]", indexFilePath);
                return false;
            }

            try
            {
                fileIndex = LoadFromFile(indexFilePath);
                mLog.InfoFormat("LoadModel: Index loaded successfully: [{0}]", indexFilePath);
                transformer = mlContext.Model.Load(modelFilePath, out DataViewSchema _);
                mLog.InfoFormat("LoadModel: Model loaded successfully: [{0}]", modelFilePath);

                return true;
            }
            catch (Exception ex)
            {
                fileIndex = null;
                transformer = null;

                mLog.ErrorFormat(
                    "Error loading model from path '{0}': {1}{2}{3}",
                    modelFilePath, ex.Message, Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Pulls the repository's bindings into a per-repository folder under the system temp path,
        /// merges them, turns each into a training row and trains. Returns false when no bindings
        /// were retrieved or any step throws. The finally block deletes the temp bindings folder on
        /// every outcome.
        /// </summary>
        private static bool TryTrainModel(
            string server,
            RepId repId,
            string modelDirPath,
            string modelFilePath,
            string indexFilePath,
            MLContext mlContext,
            out FileIndex fileIndex,
            out ITransformer transformer)
        {
            transformer = null;
            fileIndex = null;

            string tmpModelFilePath = modelFilePath + ".tmp";
            string tmpIndexFilePath = indexFilePath + ".tmp";

            string bindingsCacheRepDir = CacheRepositoryPath.Get(server, repId, Path.GetTempPath());

            try
            {
                Directory.CreateDirectory(bindingsCacheRepDir);

                if (!DownloadBindings.ToFiles(server, repId, bindingsCacheRepDir))
                {
                    mLog.InfoFormat(
                        "Could not retrieve any bindings for the repository: {0}@{1}", repId, server);
                    return false;
                }

                // Load all bindings
                BindedItemsCollection bindingsCollection = LoadBindingsFromDirectory(bindingsCacheRepDir);
                mLog.InfoFormat("TrainModel: Loaded bindings from dir [{0}]", bindingsCacheRepDir);

                // Convert bindings to FilePredictionEngine training rows
                ConvertToTrainingRows(
                    bindingsCollection,
                    out List<TrainTransformer.TrainingRow> trainingRows,
                    out fileIndex);
                mLog.Debug("TrainModel: Converted bindings to training rows + index");

                // Create and train model
                IDataView trainingDataView = mlContext.Data.LoadFromEnumerable(trainingRows);
                transformer = TrainTransformer.Train(mlContext, trainingDataView);
                mLog.InfoFormat("TrainModel: Training completed. About to save model + index on [{0}]", modelDirPath);

                // Model and index are written to .tmp files first, so a failure while saving
                // leaves the existing model.zip and index.bin untouched.
                Directory.CreateDirectory(modelDirPath);
                // Save to temporal file
                mlContext.Model.Save(transformer, trainingDataView.Schema, tmpModelFilePath);
                SaveToFile(tmpIndexFilePath, fileIndex);

                // Backup old model (if exists) and move model from temporal file
                BackUpAndMove(tmpModelFilePath, modelFilePath);
                // The index is swapped after the model, and each previous file is kept as a .bak
                // copy.
                BackUpAndMove(tmpIndexFilePath, indexFilePath);

                return true;
            }
            catch (Exception ex)
            {
                transformer = null;
                fileIndex = null;

                mLog.ErrorFormat(
                    "Error training model for path '{0}': {1}{2}{3}",
                    modelFilePath, ex.Message, Environment.NewLine, ex.StackTrace);
                return false;
            }
            finally
            {
                if (Directory.Exists(bindingsCacheRepDir))
                    Directory.Delete(bindingsCacheRepDir, true);
            }
        }

        /// <summary>
        /// Merges every *.bindings file in the folder into one collection. A file that fails to
        /// read is logged and skipped, so training uses the rest; an empty folder gives an empty
        /// collection.
        /// </summary>
        private static BindedItemsCollection LoadBindingsFromDirectory(string bindingsDirPath)
        {
            BindedItemsCollection bindedItemsCollection = BindedItemsCollection.BuildEmpty();
            FileInfo[] files = new DirectoryInfo(bindingsDirPath).GetFiles("*.bindings");

            foreach (FileInfo file in files)
            {
                try
                {
                    using (FileStream fileStream = File.OpenRead(file.FullName))
                    {
                        bindedItemsCollection.Merge(
                            BindedItemsSerialization.DeserializeFromStream(fileStream));
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error reading bindings file '{0}': {1}{2}{3}",
                        file.FullName, ex.Message, Environment.NewLine, ex.StackTrace);
                }
            }

            return bindedItemsCollection;
        }

        /// <summary>
        /// Builds the file index from all item locations and bindings, then emits one row per
        /// binding holding the main and tied items' index positions. A binding whose item is
        /// missing from the index throws, which TryTrainModel catches and reports as a failed
        /// training.
        /// </summary>
        private static void ConvertToTrainingRows(
            BindedItemsCollection bindingsCollection,
            out List<TrainTransformer.TrainingRow> trainingRows,
            out FileIndex fileIndex)
        {
            trainingRows = new List<TrainTransformer.TrainingRow>();

            List<BindedItems> bindedItems = bindingsCollection.GetBindedItems();
            fileIndex = FileIndex.CreateFromBindings(bindingsCollection.GetItemLocations(), bindedItems);

            foreach (BindedItems itemBinding in bindedItems)
            {
                if (!fileIndex.TryGetItemIndex(itemBinding.MainItem, out uint mainItemIndex)
                    || !fileIndex.TryGetItemIndex(itemBinding.TiedItem, out uint tiedItemIndex))
                {
                    throw new InvalidOperationException(
                        "Trying to convert a binding to a training row, but the item is not in the file index.");
                }

                var trainingRow = new TrainTransformer.TrainingRow();
                trainingRow.FirstKey = mainItemIndex;
                trainingRow.SecondKey = tiedItemIndex;

                trainingRows.Add(trainingRow);
            }
        }

        private static void SaveToFile(string path, FileIndex fileIndex)
        {
            using (FileStream stream = File.Create(path))
            {
                FileIndexSerialization.SerializeToStream(stream, fileIndex);
            }
        }

        private static FileIndex LoadFromFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return FileIndexSerialization.DeserializeFromStream(stream);
            }
        }

        /// <summary>
        /// Fresh means the last write is no older than updateSpan; e.g. with a 24-hour span, a file
        /// written 20 hours ago is fresh and one written 25 hours ago is not. A missing file, or an
        /// error reading its time, counts as not fresh, which makes LoadEngines try to load or
        /// train.
        /// </summary>
        private static bool IsModelUpToDate(string path, DateTime nowUtc, TimeSpan updateSpan)
        {
            try
            {
                if (File.Exists(path))
                {
                    DateTime lastModificationUtc = File.GetLastWriteTimeUtc(path);

                    return nowUtc - lastModificationUtc <= updateSpan;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error retrieving if model is up to date '{0}': {1}{2}{3}",
                    path, ex.Message, Environment.NewLine, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Keeps one backup: an older .bak is deleted, the current file becomes .bak, then the temp
        /// file takes its name.
        /// </summary>
        private static void BackUpAndMove(string tmpPath, string path)
        {
            string backupOldPath = path + ".bak";

            if (File.Exists(path))
            {
                if (File.Exists(backupOldPath))
                    File.Delete(backupOldPath);
                File.Move(path, backupOldPath);
            }

            File.Move(tmpPath, path);
        }

        private readonly string mModelsBasePath;
        private readonly CancellationTokenSource mCancellationTokenSource;
        private readonly SemaphoreSlim mWakeupSignal;
        private readonly Task mLoadEnginesTask;
        /// <summary>
        /// One context per repository, keyed with RepositoryKeyComparer. TryAcquireEngine adds
        /// entries, nothing here removes them, and the background task walks all of them on each
        /// pass.
        /// </summary>
        private readonly ConcurrentDictionary<RepositoryKey, RepositoryContext> mContextByRep =
            new ConcurrentDictionary<RepositoryKey, RepositoryContext>(RepositoryKeyComparer.Default);

        private static readonly ILog mLog = LogManager.GetLogger("PredictiveDownloadTrainPredictionEngine");
    }
}
