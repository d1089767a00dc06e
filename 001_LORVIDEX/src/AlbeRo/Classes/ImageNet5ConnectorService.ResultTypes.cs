/*
 * Holds the connector service's private file-writing helpers and the read-only result objects it
 * hands back to callers. Both writers put data into a ".tmp" file first and then rename it over
 * the final name with ReplaceExisting, so a reader only ever finds a finished file under the final
 * name. The upload-sizes writer also reads back and checks its own output before the rename, and
 * it turns any failure into a dirty flag plus a throttled log entry. The public classes have
 * internal or private setters, so only this assembly fills them in. The ImageNet5 import summary
 * works out its counts from its outcome list, while the Heyex summary stores them as plain
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.Topcon;
using Windows.Storage;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>
        /// Writes two files for one OCT dataset: JSON built from fda and baseName, then a binary
        /// form. The JSON is renamed into place before the binary is written. Nothing here catches
        /// errors, so any storage exception goes to the caller.
        /// </summary>
        private static async Task WriteSegmentationSidecarAsync(Guid octDatasetUid, FdaFile fda)
        {
            // The "N" format is the 32 hex digits with no hyphens or braces, so both file names
            // stay free of punctuation.
            string baseName = octDatasetUid.ToString("N");
            string json = SegmentationSidecar.ToJson(fda, baseName);
            byte[] binary = SegmentationSidecar.ToBinary(fda);
            StorageFolder folder = await ConfigService.GetSidecarFolderAsync(SegmentationFolderName);

            // ReplaceExisting on both the create and the rename means a temp file or final file
            // left by an earlier run is simply overwritten.
            StorageFile jsonTemp = await folder.CreateFileAsync(baseName + ".json.tmp", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteTextAsync(jsonTemp, json);
            await jsonTemp.RenameAsync(baseName + ".json", NameCollisionOption.ReplaceExisting);

            StorageFile binaryTemp = await folder.CreateFileAsync(baseName + ".seg.bin.tmp", CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(binaryTemp, binary);
            await binaryTemp.RenameAsync(baseName + ".seg.bin", NameCollisionOption.ReplaceExisting);
        }

        /// <summary>
        /// Serializes copy into a temp file and reads it back. It renames the temp file over the
        /// real file only if the read-back parses and has the same Count. Every error is swallowed
        /// here and recorded instead.
        /// </summary>
        private async Task WriteUploadSizesAsync(ImageNet5UploadSizes copy)
        {
            // The outer finally clears the in-flight flag on every path. This includes the case
            // where the logging call in the catch throws.
            try
            {
                try
                {
                    string text = copy.Serialize();
                    StorageFile temp = await ApplicationData.Current.LocalFolder.CreateFileAsync(UploadSizesTempFileName, CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteTextAsync(temp, text);
                    // Validation parses the text read back from storage, not the in-memory string,
                    // so a short or damaged write is caught.
                    string readBack = await FileIO.ReadTextAsync(temp);
                    // For example, if copy has 12 entries but the parsed file has 11, the
                    // exception is thrown, the catch below handles it, and the existing real file
                    // is left as it was.
                    if (!ImageNet5UploadSizes.TryDeserialize(readBack, out ImageNet5UploadSizes parsed) || parsed.Count != copy.Count)
                    {
                        throw new InvalidDataException("The candidate IMAGEnet upload sizes file failed validation.");
                    }
                    await temp.RenameAsync(UploadSizesFileName, NameCollisionOption.ReplaceExisting);
                }
                catch (Exception ex)
                {
                    // The dirty flag is set under mUploadSizesLock, so a failed write stays marked
                    // for the next save attempt.
                    lock (mUploadSizesLock)
                    {
                        mUploadSizesDirty = true;
                    }
                    // The HRESULT is formatted as 8 hex digits in two's complement, so a negative
                    // value such as -2147467259 is logged as 0x80004005.
                    await RecordThrottledStageAsync("imagenet5-upload-sizes-write-failed",
                        "The upload sizes file could not be written; it is tried again at the next save. exceptionType="
                        + ex.GetType().Name + " hresult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture));
                }
            }
            finally
            {
                // Interlocked.Exchange sets the flag back to 0 atomically.
                Interlocked.Exchange(ref mUploadSizesIoInFlight, 0);
            }
        }

        /// <summary>
        /// This enum is nested and private, so only the service's own code produces or checks these
        /// five outcomes.
        /// </summary>
        private enum OctResult
        {
            Converted,
            Unchanged,
            DecodeFailed,
            Retry,
            Failed
        }
    }

    /// <summary>
    /// The constructor and setters are internal, so code outside the assembly can only read these
    /// items.
    /// </summary>
    public sealed class ImageNet5BrowseItem
    {
        internal ImageNet5BrowseItem() { }

        public ImageNet5BrowseItemKind Kind { get; internal set; }
        public Guid Uid { get; internal set; }
        public Guid PatientUid { get; internal set; }
        public string Mrn { get; internal set; }
        public string PatientDisplayName { get; internal set; }
        public DateTime? CaptureDate { get; internal set; }
        public string Eye { get; internal set; }
        public string Description { get; internal set; }
        public string DeclaredPath { get; internal set; }
        public ImageNet5Reachability Reachability { get; internal set; }
        public DateTimeOffset? ImportedAtUtc { get; internal set; }
        public bool IsOctSessionPhoto { get; internal set; }
        public bool IsArchived { get; internal set; }
        public ImageNet5CloudPresence CloudPresence { get; internal set; }
        public DateTime? CloudMatchLocal { get; internal set; }
        public string CloudMatchSource { get; internal set; }
        public bool CloudMatchDateOnly { get; internal set; }
        public Guid? CloudPatientId { get; internal set; }
        public Guid? CloudImageId { get; internal set; }
        /// <summary>
        /// This is true exactly when ImportedAtUtc has a value.
        /// </summary>
        public bool AlreadyImported { get { return ImportedAtUtc != null; } }
        /// <summary>
        /// This is true if the item was imported, or if CloudPresence is Present. Any other
        /// presence value counts only when the item was imported.
        /// </summary>
        public bool InDradeZaAnySource { get { return AlreadyImported || CloudPresence == ImageNet5CloudPresence.Present; } }
        /// <summary>
        /// Only the Reachable value counts; every other reachability value gives false.
        /// </summary>
        public bool FileReachable { get { return Reachability == ImageNet5Reachability.Reachable; } }
    }

    public sealed class ImageNet5ImageListPage
    {
        /// <summary>
        /// Items starts as an empty read-only list. A page that is never filled, such as a failed
        /// one, still returns a non-null list.
        /// </summary>
        internal ImageNet5ImageListPage() { Items = new List<ImageNet5BrowseItem>().AsReadOnly(); }
        public bool Ok { get; internal set; }
        public string FailureSentence { get; internal set; }
        public long Total { get; internal set; }
        public int PageIndex { get; internal set; }
        public int PageCount { get; internal set; }
        public IReadOnlyList<ImageNet5BrowseItem> Items { get; internal set; }
    }

    public sealed partial class ImageNet5ImportOutcome
    {
        /// <summary>
        /// The outcome cannot change after construction because all setters are private.
        /// </summary>
        internal ImageNet5ImportOutcome(ImageNet5BrowseItem item, ImageNet5ImportResult result, string detail)
        {
            Item = item; Result = result; Detail = detail;
        }
        public ImageNet5BrowseItem Item { get; private set; }
        public ImageNet5ImportResult Result { get; private set; }
        public string Detail { get; private set; }
    }

    public sealed partial class ImageNet5ImportSummary
    {
        /// <summary>
        /// The Outcomes reference cannot be replaced, but the list itself is open for adding
        /// entries.
        /// </summary>
        internal ImageNet5ImportSummary() { Outcomes = new List<ImageNet5ImportOutcome>(); }
        public bool Ok { get; internal set; }
        public string FailureSentence { get; internal set; }
        public List<ImageNet5ImportOutcome> Outcomes { get; private set; }
        /// <summary>
        /// These counts are recomputed on every read by scanning Outcomes.
        /// </summary>
        public int Imported { get { return Outcomes.Count(o => o.Result == ImageNet5ImportResult.Imported); } }
        public int Skipped { get { return Outcomes.Count(o => o.Result == ImageNet5ImportResult.AlreadyImported); } }
        /// <summary>
        /// Failed counts everything except Imported, AlreadyImported and Held, so Held is in none
        /// of the three totals. For example, the outcomes Imported, AlreadyImported, Held and one
        /// other give Imported 1, Skipped 1 and Failed 1, which covers only 3 of the 4.
        /// </summary>
        public int Failed { get { return Outcomes.Count(o => o.Result != ImageNet5ImportResult.Imported && o.Result != ImageNet5ImportResult.AlreadyImported && o.Result != ImageNet5ImportResult.Held); } }
    }

    public sealed class ImageNet5ActivityEntry
    {
        public const string SourceLane = "lane";
        public const string SourceManual = "manual";
        internal ImageNet5ActivityEntry(DateTimeOffset whenUtc, ImageNet5BrowseItemKind kind, string result, string source, string mrn, string eye, Guid uid, DateTime? captureDate)
        {
            // A null result becomes an empty string and a null source becomes SourceLane. A null
            // mrn or eye is kept as null.
            WhenUtc = whenUtc; Kind = kind; Result = result ?? string.Empty; Source = source ?? SourceLane;
            Mrn = mrn; Eye = eye; Uid = uid; CaptureDate = captureDate;
        }
        public DateTimeOffset WhenUtc { get; private set; }
        public ImageNet5BrowseItemKind Kind { get; private set; }
        public string Result { get; private set; }
        public string Source { get; private set; }
        public string Mrn { get; private set; }
        public string Eye { get; private set; }
        public Guid Uid { get; private set; }
        public DateTime? CaptureDate { get; private set; }
    }

    /// <summary>
    /// Every property has an internal setter, so outside code reads a probe result but cannot build
    /// one.
    /// </summary>
    public sealed class HeyexProbeResult
    {
        public bool Ok { get; internal set; }
        public string FailureSentence { get; internal set; }
        public string Sentence { get; internal set; }
        public string RootPath { get; internal set; }
        public string DatabasePath { get; internal set; }
        public string ExportPath { get; internal set; }
        public int Patients { get; internal set; }
        public int Series { get; internal set; }
        public int OctSeries { get; internal set; }
        public DateTime? NewestExamUtc { get; internal set; }
        public long DatabaseBytes { get; internal set; }
        public long ReadMilliseconds { get; internal set; }
        public long ParseMilliseconds { get; internal set; }
        public bool IsImagePool { get; internal set; }
        public int Reports { get; internal set; }
        public int Pools { get; internal set; }
        public bool HistoryListed { get; internal set; }
        public int FoldersQueued { get; internal set; }
    }

    /// <summary>
    /// The setters are internal, as in the probe result, so only this assembly fills in browse
    /// results.
    /// </summary>
    public sealed class HeyexBrowseResult
    {
        public bool Ok { get; internal set; }
        public string FailureSentence { get; internal set; }
        public HeyexBrowsePage Page { get; internal set; }
        public int IndexedPatients { get; internal set; }
        public int IndexedSeries { get; internal set; }
        public long IndexMilliseconds { get; internal set; }
        public bool Refreshed { get; internal set; }
        public DateTime? IndexUtc { get; internal set; }
        public string Note { get; internal set; }
        public Task<HeyexBrowseRefreshOutcome> BackgroundRefresh { get; internal set; }
        public bool NothingReadYet { get; internal set; }
        public string IndexGeneration { get; internal set; }
    }

    public sealed class HeyexBrowseRefreshOutcome
    {
        public bool Changed { get; internal set; }
        public string Note { get; internal set; }
    }

    public sealed class HeyexCardCounts
    {
        public HeyexWalkProgress Walk { get; internal set; }
        public int IndexedSeries { get; internal set; }
        public DateTime? NewestExamUtc { get; internal set; }
        public bool HistoryListed { get; internal set; }
        public int PoolObjectsGivenUp { get; internal set; }
        public int PoolFoldersGivenUp { get; internal set; }
        public bool IsImagePool { get; internal set; }
        public HeyexTransferSizes Sizes { get; internal set; }
        public DateTime CountedUtc { get; internal set; }
    }

    public sealed class HeyexImportOutcome
    {
        public int Sid { get; internal set; }
        public HeyexImportResult Result { get; internal set; }
        public string Detail { get; internal set; }
    }

    /// <summary>
    /// Unlike ImageNet5ImportSummary, these counts are stored directly rather than derived from a
    /// list. Held has its own count here.
    /// </summary>
    public sealed class HeyexImportSummary
    {
        public bool Ok { get; internal set; }
        public string FailureSentence { get; internal set; }
        public int Imported { get; internal set; }
        public int Skipped { get; internal set; }
        public int Failed { get; internal set; }
        public int Held { get; internal set; }
    }
}
