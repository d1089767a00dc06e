using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosLocal;
using Windows.Storage;

namespace AlbeRo.Classes
{
    // What the settings page and the previews call on the Optos local connector.
    public sealed partial class OptosLocalConnectorService
    {
        /// <summary>The Optos store folder the watcher last read; null before its first pass.</summary>
        public string StorePath
        {
            get { return Volatile.Read(ref mCurrentStorePath); }
        }

        /// <summary>The health the card shows (see <see cref="CurrentHealthState"/>).</summary>
        public string LastHealthState
        {
            get { return CurrentHealthState; }
        }

        /// <summary>One sentence of what the connector did since the app started.</summary>
        public string LastBatchSummary
        {
            get
            {
                return "Since the app started: " + IngestedCount.ToString("N0", CultureInfo.CurrentCulture) + " Optos photos copied, "
                    + Interlocked.Read(ref mCloudSkipCount).ToString("N0", CultureInfo.CurrentCulture) + " already in DradeZa, "
                    + ParkedCount.ToString("N0", CultureInfo.CurrentCulture) + " without a patient, "
                    + ErrorCount.ToString("N0", CultureInfo.CurrentCulture) + " errors.";
            }
        }

        /// <summary>The settings toggle: starts the watcher when switched on, stops it when switched off.</summary>
        public void ApplyEnabled(bool enabled)
        {
            if (enabled)
                Start();
            else
                Stop();
        }

        /// <summary>Forgets the database and what the last passes saw of the files, so the next pass reads the store afresh.</summary>
        public void Reset()
        {
            ResetDatabaseState();
            mLiveObservationCache.Clear();
            mMissingRows.Clear();
            Volatile.Write(ref mMissingRowCount, 0);
            lock (mFileRetryClocks)
                mFileRetryClocks.Clear();
            _ = RecordStageAsync("optos-local-reset", "The watcher forgot the database and the files it saw.");
        }

        /// <summary>Starts the watcher when it is not running (the settings page after a folder or toggle change).</summary>
        public Task EnsureStartedAsync(CancellationToken cancellationToken, string source)
        {
            if (cancellationToken.IsCancellationRequested || IsRunning)
                return Task.CompletedTask;
            _ = RecordStageAsync("optos-local-watch-ensure", "source=" + (source ?? "(none)"));
            Start();
            return Task.CompletedTask;
        }

        /// <summary>The preview line of the Optos card: the visits the Optos database lists and those with a
        /// named patient; empty when the folder cannot be read.</summary>
        public async Task<string> LoadLocalCountsAsync(CancellationToken cancellationToken)
        {
            StorePreview preview;
            try
            {
                preview = await TryBuildPhotoPreviewAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                return string.Empty;
            }
            if (preview == null || cancellationToken.IsCancellationRequested)
                return string.Empty;
            if (!preview.HasDatabase)
                return "Optos folder: no Optos database found in it.";
            return "Optos database: " + preview.CandidateVisits.ToString("N0", CultureInfo.CurrentCulture) + " visits \u00B7 "
                + preview.MatchedVisits.ToString("N0", CultureInfo.CurrentCulture) + " with the patient's name and birth date.";
        }

        /// <summary>Fails the preview when a store file refuses reading; a file Optos is still writing does not.</summary>
        private static void ClassifyPhotoPreviewProbe(OptosLocalReadProbe probe)
        {
            if (probe == OptosLocalReadProbe.Denied)
                throw new UnauthorizedAccessException("The Optos image folder cannot be read from this PC.");
        }

        public sealed partial class StorePreview
        {
            public string RootPath { get; set; }

            /// <summary>What the store's database schema was recognised as.</summary>
            public string SchemaStatus { get; set; }

            public bool HasDatabase { get; set; }

            public int CandidateVisits { get; set; }

            public int MatchedVisits { get; set; }

            public string Identity { get; set; }
        }
    }

    /// <summary>How a store file answered a read without waiting.</summary>
    internal enum OptosLocalReadProbe
    {
        Readable,
        Busy,
        Denied,
        Missing
    }

    /// <summary>The read probe of one store file.</summary>
    internal static class OptosLocalStoreScanService
    {
        internal static OptosLocalReadProbe ProbeReadAccess(StorageFile file)
        {
            try
            {
                using (Stream stream = file.OpenStreamForReadAsync().GetAwaiter().GetResult())
                    return OptosLocalReadProbe.Readable;
            }
            catch (FileNotFoundException)
            {
                return OptosLocalReadProbe.Missing;
            }
            catch (UnauthorizedAccessException)
            {
                return OptosLocalReadProbe.Denied;
            }
            catch (IOException)
            {
                return OptosLocalReadProbe.Busy;
            }
        }
    }

    /// <summary>The Optos store's layout (Images\Secondary beside Database) and its database, read on demand.</summary>
    internal static class OptosLocalDatabase
    {
        internal static string SecondaryFolderPath(string storePath)
        {
            return (storePath ?? string.Empty).TrimEnd('\\', '/') + @"\Images\Secondary";
        }

        /// <summary>The adapter of the store's chosen database; null when the store has no usable one.</summary>
        internal static VantageDatabaseAdapter CreateAdapter(string storePath)
        {
            StorageFolder store = StorageFolder.GetFolderFromPathAsync(storePath).AsTask().GetAwaiter().GetResult();
            StorageFolder database = store.TryGetItemAsync("Database").AsTask().GetAwaiter().GetResult() as StorageFolder;
            if (database == null)
                return null;
            var candidates = new List<VantageStoreCandidate>();
            foreach (StorageFile file in database.GetFilesAsync().AsTask().GetAwaiter().GetResult()
                .Where(item => string.Equals(item.FileType, ".mdb", StringComparison.OrdinalIgnoreCase)))
            {
                long lastWrite = file.GetBasicPropertiesAsync().AsTask().GetAwaiter().GetResult().DateModified.UtcDateTime.Ticks;
                try
                {
                    candidates.Add(new VantageStoreCandidate(file.Name, JetMdbReader.Read(ReadAll(file), VantageSchemaCapabilities.RowTables), new string[0], lastWrite));
                }
                catch (JetFormatException exception)
                {
                    candidates.Add(new VantageStoreCandidate(file.Name, exception, new string[0], lastWrite));
                }
            }
            if (candidates.Count == 0)
                return null;
            VantageStoreSelection selection = VantageStoreSelection.Choose(candidates);
            return selection.IsSelected ? new VantageDatabaseAdapter(selection.Selected.Snapshot) : null;
        }

        internal static byte[] ReadAll(StorageFile file)
        {
            using (Stream stream = file.OpenStreamForReadAsync().GetAwaiter().GetResult())
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    /// <summary>What the newest Optos database's schema is recognised as, read without the watcher.</summary>
    internal static class DatabaseSchemaInspector
    {
        internal sealed class Result
        {
            internal Result(string status)
            {
                Status = status;
            }

            public string Status { get; }
        }

        /// <summary>The newest database's schema status; null when there is none.</summary>
        internal static Result Inspect(IReadOnlyList<StorageFile> databases)
        {
            StorageFile newest = (databases ?? new List<StorageFile>())
                .OrderByDescending(file => file.GetBasicPropertiesAsync().AsTask().GetAwaiter().GetResult().DateModified)
                .FirstOrDefault();
            if (newest == null)
                return null;
            try
            {
                JetMdbSnapshot snapshot = JetMdbReader.Read(OptosLocalDatabase.ReadAll(newest), VantageSchemaCapabilities.RowTables);
                return new Result(VantageSchemaCapabilities.From(snapshot).Detail);
            }
            catch (JetFormatException exception)
            {
                return new Result("not an Optos database (" + exception.Message + ")");
            }
        }
    }
}
