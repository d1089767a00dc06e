using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Recognises the CIRRUS archive folder a user picked and finds the folder that holds the bucket
    /// folders. Accepted: the `DATAFILES` folder itself, a folder that holds `DATAFILES`, a folder whose
    /// `Database` subfolder holds `DATAFILES`, or a folder that directly holds bucket folders.
    /// </summary>
    public sealed partial class CirrusArchiveLayout
    {
        /// <summary>`FutureAccessList` entry name; never rename.</summary>
        public const string GrantToken = "CirrusArchiveToken";

        /// <summary>The literal subfolder of a CIRRUS archive that holds the bucket folders.</summary>
        public const string DataFilesFolderName = "DATAFILES";

        /// <summary>The folder that may hold `DATAFILES` one level below the archive root.</summary>
        public const string DatabaseFolderName = "Database";

        /// <summary>User-facing sentences, shared by every caller so they never disagree.</summary>
        public const string NotChosenSentence = "Choose the CIRRUS archive folder first: press 'Choose CIRRUS folder' on the CIRRUS tab.";
        public const string WrongFolderSentence = "That folder is not the CIRRUS archive. Press 'Choose CIRRUS folder' and pick the DATAFILES folder, or the 'Database' folder that holds it.";
        public const string BucketFolderSentence = "That is one folder inside the CIRRUS archive. Press 'Choose CIRRUS folder' and pick the DATAFILES folder one level up.";
        public const string UnreachableSentence = "The CIRRUS folder cannot be reached. Check that the CIRRUS PC is on, then press 'Test CIRRUS folder'. If the folder moved, press 'Choose CIRRUS folder'.";
        public const string NotAllowedSentence = "DradeZa is not allowed to read the CIRRUS folder. Press 'Choose CIRRUS folder' and pick it again.";
        public const string NotAnsweringSentence = "The CIRRUS folder is not answering (the share or its disk is slow). DradeZa keeps trying; nothing is lost.";

        /// <summary>True when the folder name has the bucket shape: "E" followed by 2 to 6 hex digits.</summary>
        public static bool IsBucketName(string name)
            => !string.IsNullOrEmpty(name) && BucketPattern.IsMatch(name);

        /// <summary>True for a ".DCM" file (any case) whose name does not start with `~` or `.`.</summary>
        public static bool IsArchiveFileName(string name)
            => !string.IsNullOrEmpty(name)
               && name.EndsWith(".DCM", StringComparison.OrdinalIgnoreCase)
               && !name.StartsWith("~", StringComparison.Ordinal)
               && !name.StartsWith(".", StringComparison.Ordinal);

        public sealed class Resolution
        {
            public StorageFolder DataFiles { get; internal set; }
            /// <summary>"datafiles", "database", "archive-root" or "bucket-parent" — which shape validated.</summary>
            public string Shape { get; internal set; }
            public int Buckets { get; internal set; }
            /// <summary>Null on success, else the user-facing sentence.</summary>
            public string ProblemSentence { get; internal set; }
            public string Detail { get; internal set; }
            public CirrusIoFailureKind Failure { get; internal set; }
            public long ElapsedMs { get; internal set; }
            public bool Ok => DataFiles != null && ProblemSentence == null;
        }

        /// <summary>Bounds for one shallow listing / lookup; one slow share call can never stall a choose.</summary>
        public static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(30);

        private static readonly Regex BucketPattern = new Regex(@"^[Ee][0-9A-Fa-f]{2,6}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Decides what `folder` is and where the bucket folders live. Distinguishes "not the CIRRUS
        /// archive", "a bucket inside the archive" and an unreachable share, with one sentence per
        /// reason. Shallow lookups and one folder listing only.
        /// </summary>
        public static async Task<Resolution> ResolveAsync(StorageFolder picked, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            var result = new Resolution();

            if (picked == null)
            {
                result.ProblemSentence = NotChosenSentence;
                result.Detail = "reason=no-grant";
                return result;
            }

            try
            {
                StorageFolder dataFiles = null;
                string shape = null;

                if (string.Equals(picked.Name, DataFilesFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    dataFiles = picked;
                    shape = "datafiles";
                }
                else
                {
                    var fromDataFiles = await TryGetFolderAsync(picked, DataFilesFolderName, ct).ConfigureAwait(false);
                    if (fromDataFiles != null)
                    {
                        dataFiles = fromDataFiles;
                        shape = "database";
                    }
                    else
                    {
                        var sibling = await TryGetFolderAsync(picked, DatabaseFolderName, ct).ConfigureAwait(false);
                        if (sibling != null)
                        {
                            var alsoThere = await TryGetFolderAsync(sibling, DataFilesFolderName, ct).ConfigureAwait(false);
                            if (alsoThere != null)
                            {
                                dataFiles = alsoThere;
                                shape = "archive-root";
                            }
                        }
                    }
                }

                // One bounded listing of the found DATAFILES folder, or of the picked folder when none
                // was found; the bucket-shaped subfolders it holds are counted.
                var entries = await CirrusGuard.RunAsync(
                    t => (dataFiles ?? picked).GetFoldersAsync().AsTask(t), LookupTimeout, "layout: folder list", ct).ConfigureAwait(false);
                var subfolders = entries == null ? 0 : entries.Count(f => f != null && IsBucketName(f.Name));
                result.Buckets = subfolders;

                if (dataFiles == null)
                {
                    // A folder that directly holds bucket folders is taken as the DATAFILES folder.
                    if (subfolders > 0)
                    {
                        dataFiles = picked;
                        shape = "bucket-parent";
                    }
                    else if (IsBucketName(picked.Name))
                    {
                        result.ProblemSentence = BucketFolderSentence;
                        result.Detail = "reason=bucket-picked name=" + picked.Name;
                    }
                    else
                    {
                        result.ProblemSentence = WrongFolderSentence;
                        result.Detail = "reason=no-datafiles name=" + picked.Name + " subfolders=" + (entries == null ? 0 : entries.Count).ToString(CultureInfo.InvariantCulture);
                    }
                }

                if (result.ProblemSentence == null)
                {
                    result.DataFiles = dataFiles;
                    result.Shape = shape;
                    result.Detail = "shape=" + shape + " buckets=" + subfolders.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                result.DataFiles = null;
                result.Failure = CirrusIoFailure.Classify(ex);
                result.ProblemSentence = SentenceFor(result.Failure);
                result.Detail = "phase=layout " + CirrusIoFailure.Describe(ex);
            }
            finally
            {
                result.ElapsedMs = sw.ElapsedMilliseconds;
            }
            return result;
        }

        /// <summary>Maps a failure kind to its user-facing sentence (not-chosen and wrong-folder are
        /// NOT failure kinds).</summary>
        public static string SentenceFor(CirrusIoFailureKind kind) => kind switch
        {
            CirrusIoFailureKind.NotAllowed => NotAllowedSentence,
            CirrusIoFailureKind.NotAnswering => NotAnsweringSentence,
            CirrusIoFailureKind.Gone => UnreachableSentence,
            CirrusIoFailureKind.InUse => NotAnsweringSentence,
            _ => UnreachableSentence,
        };

        /// <summary>
        /// One bounded `TryGetItemAsync` on an immediate child by name; null when it does not exist or
        /// is not a folder.
        /// </summary>
        private static async Task<StorageFolder> TryGetFolderAsync(StorageFolder parent, string name, CancellationToken ct)
        {
            var item = await CirrusGuard.RunAsync(
                t => parent.TryGetItemAsync(name).AsTask(t),
                LookupTimeout, "layout: " + name, ct).ConfigureAwait(false);
            return item as StorageFolder;
        }
    }
}
