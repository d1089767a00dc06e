/*
 * Holds the per-pass state and the small data records that the EyeSuite connector passes between
 * its steps, plus a probe that finds image files through the Windows storage API. The pass context
 * carries fixed settings and records for one pass, the slowest send seen so far and whether the
 * service's own folder can still be used. The probe resolves a path in one of two ways: by walking
 * down from the folder the user picked, or by opening the full path directly. It blocks on each
 * asynchronous storage call for at most a set time. Files it finds are cached by path, so a later
 * CRC check can read the same file without looking it up again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;
using LORVIDEX.Core.EyeSuite.Report;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using Microsoft.Data.Sqlite;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The EyeSuite connection.
    /// </summary>
    public sealed partial class EyeSuiteConnectorService
    {
        private sealed partial class EyeSuitePassContext
        {
            /// <summary>
            /// Client, InDrip and Images have setters open to the outer service, so they can change
            /// during a pass; getter-only properties can be assigned only in this class's
            /// constructors.
            /// </summary>
            internal MySqlWireClient Client { get; set; }

            internal EyeSuiteConnectionSettings Settings { get; }

            internal IReadOnlyList<EyeSuiteExamRecord> Records { get; }

            internal IReadOnlyList<EyeSuitePrintoutUnit> Units { get; }

            internal EyeSuitePauseReason Pause { get; }

            internal EyeSuitePlanOptions Options { get; }

            internal string DeviceName { get; }

            /// <summary>
            /// OwnFolder and OwnFolderState change only through MarkOwnFolderUnavailable in the
            /// code shown.
            /// </summary>
            internal StorageFolder OwnFolder { get; private set; }

            internal EyeSuiteOwnFolderState OwnFolderState { get; private set; }

            internal bool RecreateWhenOwnUnavailable { get; }

            internal int Generation { get; }

            internal CancellationToken Ct { get; }

            internal bool InDrip { get; set; }

            internal ImagePassState Images { get; set; }

            /// <summary>
            /// Starts at TimeSpan.Zero and only ever grows through NoteSendTook.
            /// </summary>
            internal TimeSpan SlowestSend { get; private set; }

            /// <summary>
            /// Keeps the maximum: sends taking 2 s, 5 s and 3 s leave SlowestSend at 5 s, and a
            /// negative span never replaces the zero start.
            /// </summary>
            internal void NoteSendTook(TimeSpan took)
            {
                if (took > SlowestSend)
                {
                    SlowestSend = took;
                }
            }

            internal void MarkOwnFolderUnavailable()
            {
                // A folder that was never set stays NotSet rather than being reported as
                // unavailable; calling this again once Unavailable changes nothing.
                if (OwnFolderState == EyeSuiteOwnFolderState.NotSet)
                {
                    return;
                }

                OwnFolder = null;
                OwnFolderState = EyeSuiteOwnFolderState.Unavailable;
            }
        }

        private sealed class EyeSuiteFolderTimeoutException : TimeoutException
        {
            public EyeSuiteFolderTimeoutException(string what, TimeSpan timeout)
                : base(what + " did not answer within " + timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture) + " s")
            {
                What = what;
            }

            /// <summary>
            /// Keeps the bare label separate from the composed message so handlers can tell which
            /// folder step timed out.
            /// </summary>
            public string What { get; private set; }
        }

        /// <summary>
        /// Plain bag of fields with no validation, so any reference field may be null; RecordLedger
        /// is carried as a callback together with the data.
        /// </summary>
        private sealed class EyeSuiteHandOver
        {
            internal string Key;
            internal string LogText;
            internal string WorkingName;
            internal byte[] Bytes;
            internal string Sha;
            internal Dictionary<string, string> ExtractedData;
            internal string OriginFolderPath;
            internal string OriginFileName;
            internal DateTime ExamDate;
            internal EyeSuitePrintoutSource Source;
            internal string DatabaseId;
            internal Action RecordLedger;
            internal bool IsPhoto;
        }

        private sealed class EyeSuitePauseInfo
        {
            internal EyeSuitePauseReason Reason;
            internal string DatabaseId;
            internal string BoundScope;
            internal string CurrentScope;
            internal string ConnectionKey;
            internal EyeSuiteConfirmFacts Facts;
        }

        private sealed class PollTelemetrySample
        {
            /// <summary>
            /// -1 marks a value that was not measured in this sample, so it is not mistaken for a
            /// real zero.
            /// </summary>
            internal long DbReadMs = -1L;
            internal long Exams = -1L;
            internal long Pending = -1L;
        }

        private sealed class ManualRequest
        {
            internal string Key;
            internal string LogText;
            internal EyeSuiteSendMode Mode;
            internal bool ChartAcknowledged;
            internal EyeSuiteManualSendState State;
            internal string Text;
            /// <summary>
            /// Both times are UTC ticks, so they compare directly with DateTime.UtcNow.Ticks.
            /// </summary>
            internal long QueuedUtcTicks;
            internal long UpdatedUtcTicks;
            internal bool DoneHidden;
        }

        private sealed class PersonName
        {
            internal string LastName;
            internal string FirstName;
            internal DateTime? DateOfBirth;
        }

        private sealed class ImagePassState
        {
            internal EyeSuiteImagePlan Plan;
            internal Func<EyeSuiteImageRecord, string> DeviceOf;
            internal EyeSuiteImageRoots Roots;
            internal EyeSuiteUwpFileProbe Probe;
            internal EyeSuiteRootGuardProbe Guard;
            internal bool LastWasRealSend;
            internal bool Ended;
            internal bool TodayBusy;
            /// <summary>
            /// Compared ignoring case, so keys that differ only in letter case count as already
            /// sent.
            /// </summary>
            internal HashSet<string> SentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class ImageFileRead
        {
            internal EyeSuiteImageFileProblem Problem;
            internal byte[] Bytes;
            internal string Path;
            internal long Size;
            internal EyeSuiteCrcCheck Crc;
            internal string Detail;
            internal bool OnlyBackingOff;
            /// <summary>
            /// Defaults to an empty array so readers can enumerate it without a null check.
            /// </summary>
            internal IReadOnlyList<EyeSuiteImageMiss> Misses = new EyeSuiteImageMiss[0];
        }

        private sealed class PhotoHandoff
        {
            internal string DisplayName;
            internal string Key;
            internal string DatabaseId;
            internal long AtUtcTicks;
        }

        private sealed class PhotoSaveOutcome
        {
            internal PhotoHandoff Handoff;
            internal Guid ImageId;
            internal bool Saved;
            internal bool SavedToUnassigned;
            internal bool EyeMissing;
            internal string StatusMessage;
            internal string Detail;
        }

        private sealed class UnsavedRetryReport
        {
            internal Guid ImageId;
            internal bool Saved;
            internal bool RefusedForGood;
            internal int HttpStatus;
        }

        /// <summary>
        /// Looks up image files through the Windows storage API, either below the
        /// folder the user picked or by full path, bounding every step by a timeout.
        /// Once any step has timed out, <see cref="TimedOut"/> stays true.
        /// </summary>
        internal sealed class EyeSuiteUwpFileProbe : IEyeSuiteFileProbe, IEyeSuiteTimedDirectoryProbe
        {
            private readonly EyeSuiteImageRoots mRoots;
            private readonly StorageFolder mChosen;
            /// <summary>
            /// Chosen folder path without trailing separators; it stays null when no folder was
            /// picked or its path is empty, which turns off the walk-below-chosen route for every
            /// lookup.
            /// </summary>
            private readonly string mChosenPath;
            private readonly TimeSpan mStepTimeout;
            /// <summary>
            /// An int rather than a bool so it can be set with Interlocked and read with Volatile
            /// from several threads; 0 means no timeout yet, 1 means one has happened.
            /// </summary>
            private int mTimedOut;
            /// <summary>
            /// Filled by ProbeFile only after a file's properties were read; keys are the path
            /// exactly as the caller passed it, matched ignoring case but not otherwise normalized.
            /// </summary>
            private readonly ConcurrentDictionary<string, StorageFile> mFound = new ConcurrentDictionary<string, StorageFile>(StringComparer.OrdinalIgnoreCase);

            internal EyeSuiteUwpFileProbe(EyeSuiteImageRoots roots, StorageFolder chosen, TimeSpan stepTimeout)
            {
                // A null roots argument becomes an empty instance, so the drive checks never need
                // a null test.
                mRoots = roots ?? new EyeSuiteImageRoots();
                mChosen = chosen;
                if (chosen != null && !string.IsNullOrEmpty(chosen.Path))
                {
                    // For example "D:\Photos\" is kept as "D:\Photos", which is the prefix
                    // UnderChosen matches against.
                    mChosenPath = chosen.Path.TrimEnd('\\', '/');
                }
                mStepTimeout = stepTimeout;
            }

            public bool TimedOut
            {
                get { return Volatile.Read(ref mTimedOut) != 0; }
            }

            internal StorageFile FileFor(string path)
            {
                StorageFile file;
                // Returns a file only if an earlier ProbeFile call found it under this same path
                // string; otherwise null.
                if (path != null && mFound.TryGetValue(path, out file))
                {
                    return file;
                }
                return null;
            }

            public EyeSuiteFileProbeResult ProbeFile(string path)
            {
                try
                {
                    StorageFile file;
                    string relative = UnderChosen(path);
                    if (relative == null)
                    {
                        // A drive path that does not belong to this PC is rejected before any
                        // storage call is made.
                        if (EyeSuiteImagePath.IsDrivePath(path) && !EyeSuiteImagePath.IsThisPcDrivePath(path, mRoots))
                        {
                            return new EyeSuiteFileProbeResult(EyeSuiteFileState.InvalidPath, null, "drive path of another PC");
                        }

                        try
                        {
                            // A FileNotFoundException here is followed by a check of the parent
                            // folder, which splits the result into FileMissing or FolderMissing;
                            // if that check times out, the result is Error with detail "TimedOut".
                            file = Step(StorageFile.GetFileFromPathAsync(path));
                        }
                        catch (FileNotFoundException)
                        {
                            bool folderTimedOut;
                            bool folderExists = DirectoryExists(System.IO.Path.GetDirectoryName(path), out folderTimedOut);
                            if (folderTimedOut)
                            {
                                return new EyeSuiteFileProbeResult(EyeSuiteFileState.Error, null, "TimedOut");
                            }
                            return new EyeSuiteFileProbeResult(folderExists ? EyeSuiteFileState.FileMissing : EyeSuiteFileState.FolderMissing, null, null);
                        }
                    }
                    else
                    {
                        // Parts are empty when the path is the chosen folder itself, which is not
                        // a file and so is reported as InvalidPath.
                        string[] parts = relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 0)
                        {
                            return new EyeSuiteFileProbeResult(EyeSuiteFileState.InvalidPath, null, "folder");
                        }

                        StorageFolder folder = mChosen;
                        int last = parts.Length - 1;
                        // Walks every segment except the last as a folder. TryGetItemAsync gives
                        // null for a missing item, and the cast gives null when the item is a
                        // file, so both cases yield FolderMissing. Example: chosen "D:\Photos" and
                        // path "D:\Photos\2020\a.jpg" give the parts "2020" and "a.jpg".
                        for (int i = 0; i < last; i++)
                        {
                            folder = Step(folder.TryGetItemAsync(parts[i])) as StorageFolder;
                            if (folder == null)
                            {
                                return new EyeSuiteFileProbeResult(EyeSuiteFileState.FolderMissing, null, null);
                            }
                        }

                        // The last segment must be a file; a missing item or a folder of that name
                        // both yield FileMissing.
                        file = Step(folder.TryGetItemAsync(parts[last])) as StorageFile;
                        if (file == null)
                        {
                            return new EyeSuiteFileProbeResult(EyeSuiteFileState.FileMissing, null, null);
                        }
                    }

                    BasicProperties properties = Step(file.GetBasicPropertiesAsync());
                    // Cached only after the properties call succeeds, so FileFor and CheckCrc see
                    // only files whose size was read.
                    mFound[path] = file;
                    long size = CheckedSize(properties.Size);
                    return new EyeSuiteFileProbeResult(EyeSuiteFileState.Found, size, null);
                }
                catch (TimeoutException)
                {
                    return new EyeSuiteFileProbeResult(EyeSuiteFileState.Error, null, "TimedOut");
                }
                catch (UnauthorizedAccessException ex)
                {
                    return new EyeSuiteFileProbeResult(EyeSuiteFileState.AccessDenied, null, ex.GetType().Name);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
                {
                    return new EyeSuiteFileProbeResult(EyeSuiteFileState.InvalidPath, null, ex.GetType().Name);
                }
                catch (Exception ex)
                {
                    // The detail is the exception type name followed by "0x" and its HResult as
                    // eight uppercase hex digits.
                    string detail = ex.GetType().Name + " 0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
                    return new EyeSuiteFileProbeResult(EyeSuiteFileState.Error, null, detail);
                }
            }

            /// <summary>
            /// This overload drops the timeout flag, so a timed-out lookup looks the same as a
            /// missing folder to its callers.
            /// </summary>
            public bool DirectoryExists(string path)
            {
                bool ignored;
                return DirectoryExists(path, out ignored);
            }

            public bool DirectoryExists(string path, out bool timedOut)
            {
                // Returns false for a null or empty path, for a timeout (with timedOut set), and
                // for any other exception.
                timedOut = false;
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }

                try
                {
                    string relative = UnderChosen(path);
                    if (relative != null)
                    {
                        StorageFolder folder = mChosen;
                        // If the path is the chosen folder itself, the relative part is empty, the
                        // loop runs zero times, and the result is true.
                        foreach (string part in relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            folder = Step(folder.TryGetItemAsync(part)) as StorageFolder;
                            if (folder == null)
                            {
                                return false;
                            }
                        }
                        return true;
                    }

                    string trimmed = path.TrimEnd('\\', '/');
                    bool isDrivePath = EyeSuiteImagePath.IsDrivePath(path);
                    // Appending a backslash to the trimmed path means "E:" and "E:\" are both
                    // checked as "E:\".
                    if (isDrivePath && !EyeSuiteImagePath.IsThisPcDrivePath(trimmed + "\\", mRoots))
                    {
                        return false;
                    }

                    // For a drive root such as "E:\" (three characters or fewer before trimming),
                    // trimming leaves "E:", so the backslash is put back to name the root; longer
                    // paths are passed without a trailing separator.
                    string folderPath = trimmed + (isDrivePath && path.Length <= 3 ? "\\" : string.Empty);
                    return Step(StorageFolder.GetFolderFromPathAsync(folderPath)) != null;
                }
                catch (TimeoutException)
                {
                    timedOut = true;
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            internal EyeSuiteCrcCheck CheckCrc(EyeSuiteImageRecord image, string path)
            {
                StorageFile file = FileFor(path);
                // Works only on a file that ProbeFile has cached, and only while no step has timed
                // out; otherwise the verdict is Unknown with detail "not opened".
                if (file == null || TimedOut)
                {
                    return new EyeSuiteCrcCheck(EyeSuiteCrcVerdict.Unknown, image.Crc32, null, "not opened");
                }

                try
                {
                    // Reads the whole file, bounded by ImageReadTimeout rather than the per-step
                    // timeout.
                    Task<IBuffer> reading = FileIO.ReadBufferAsync(file).AsTask();
                    if (reading.Wait(ImageReadTimeout))
                    {
                        byte[] bytes;
                        CryptographicBuffer.CopyToByteArray(reading.Result, out bytes);
                        // A null byte array from the copy is treated as an empty file.
                        return EyeSuiteImageCrc.Check(image.Crc32, bytes ?? new byte[0]);
                    }

                    // After a read timeout the flag is set, so every later CheckCrc call on this
                    // probe returns "not opened" at once.
                    Interlocked.Exchange(ref mTimedOut, 1);
                    // Observes a late fault of the abandoned read, so it is not left as an
                    // unobserved task exception.
                    reading.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    return new EyeSuiteCrcCheck(EyeSuiteCrcVerdict.Unknown, image.Crc32, null, "TimedOut");
                }
                catch (Exception ex)
                {
                    // A read that faults makes Wait throw an AggregateException, which ends up
                    // here as Unknown with that type name.
                    return new EyeSuiteCrcCheck(EyeSuiteCrcVerdict.Unknown, image.Crc32, null, ex.GetType().Name);
                }
            }

            /// <summary>
            /// The part of <paramref name="path"/> below the chosen folder, empty for
            /// the folder itself, or null when the path lies elsewhere.
            /// </summary>
            private string UnderChosen(string path)
            {
                if (mChosenPath == null || string.IsNullOrEmpty(path))
                {
                    return null;
                }

                // Forward slashes are normalized and case is ignored. Example: with chosen
                // "D:\Photos", "d:/photos/x.jpg" gives "x.jpg".
                string normalized = path.Replace('/', '\\');
                if (!normalized.StartsWith(mChosenPath, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                int length = mChosenPath.Length;
                if (normalized.Length == length)
                {
                    return string.Empty;
                }

                // Requiring a backslash right after the prefix stops a sibling such as
                // "D:\Photos2\x.jpg" from counting as inside "D:\Photos".
                return normalized[length] == '\\' ? normalized.Substring(length + 1) : null;
            }

            /// <summary>
            /// Turns a WinRT operation into a Task and blocks for at most mStepTimeout; every
            /// storage call in this probe goes through here.
            /// </summary>
            private T Step<T>(IAsyncOperation<T> operation)
            {
                Task<T> task = operation.AsTask();
                bool completed;
                try
                {
                    completed = task.Wait(mStepTimeout);
                }
                catch (AggregateException ex)
                {
                    // Unwrapping the AggregateException lets callers catch FileNotFoundException,
                    // UnauthorizedAccessException and the others directly.
                    throw ex.InnerException ?? ex;
                }

                if (completed)
                {
                    // GetResult returns the value, or throws the original exception rather than a
                    // wrapped one.
                    return task.GetAwaiter().GetResult();
                }

                try
                {
                    operation.Cancel();
                }
                catch
                {
                    // Cancelling is best effort only.
                }

                // The abandoned task's later fault is observed here. The flag is set before
                // throwing, so TimedOut reports true from now on.
                task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                Interlocked.Exchange(ref mTimedOut, 1);
                throw new TimeoutException("A photo folder step did not answer in time.");
            }
        }
    }
}
