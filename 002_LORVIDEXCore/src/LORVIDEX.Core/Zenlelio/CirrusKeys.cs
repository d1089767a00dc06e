using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// A folder's name and its write stamp.
    /// </summary>
    public sealed class CirrusFolderStamp
    {
        public CirrusFolderStamp(string name, DateTime lastWriteUtc)
        {
            Name = name ?? string.Empty;
            LastWriteUtcTicks = lastWriteUtc.Ticks;
        }

        private CirrusFolderStamp(string name, long stamp)
        {
            Name = name ?? string.Empty;
            LastWriteUtcTicks = stamp;
        }

        /// <summary>A stamp taken from the content rather than the directory's write time.</summary>
        public static CirrusFolderStamp FromContent(string name, long contentStamp) { return new CirrusFolderStamp(name, contentStamp); }

        public string Name { get; }
        public long LastWriteUtcTicks { get; }
    }

    /// <summary>
    /// One file's name, size and last write time.
    /// </summary>
    public sealed class CirrusFileStamp
    {
        public CirrusFileStamp(string name, long size, DateTime lastWriteUtc)
        {
            Name = name ?? string.Empty;
            Size = size;
            LastWriteUtcTicks = lastWriteUtc.Ticks;
        }

        public string Name { get; }
        public long Size { get; }
        public long LastWriteUtcTicks { get; }
    }

    /// <summary>The system clock.</summary>
    public sealed class CirrusSystemClock : ICirrusClock
    {
        public static readonly CirrusSystemClock Instance = new CirrusSystemClock();
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
        public DateTime ToLocal(DateTime utc) { return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(); }
    }

    /// <summary>Elapsed time since construction, on the monotonic system timer.</summary>
    public sealed class CirrusRealStopwatch : ICirrusStopwatch
    {
        public static readonly CirrusRealStopwatch Instance = new CirrusRealStopwatch();
        private readonly Stopwatch mWatch = Stopwatch.StartNew();
        public TimeSpan Elapsed { get { return mWatch.Elapsed; } }
    }

    /// <summary>
    /// What anything the app writes from a Cirrus study carries, as named fields.
    /// </summary>
    public sealed class CirrusOutputSeed
    {
        public CirrusPatientIdentity Patient { get; internal set; }
        public string SourceSeriesUid { get; internal set; }
        public string SourceSopUid { get; internal set; }
        public CirrusSopKind Kind { get; internal set; }
        public string FileKey { get; internal set; }
    }

    /// <summary>The cloud's images, or the fact that nobody could say.</summary>
    public sealed class CirrusCloudFacts
    {
        private CirrusCloudFacts(bool known, IReadOnlyList<CirrusCloudObject> objects, string reason)
        {
            Known = known;
            Objects = objects ?? new CirrusCloudObject[0];
            Reason = reason ?? string.Empty;
        }

        /// <summary>False when the cloud was asked and did not answer.</summary>
        public bool Known { get; }
        public IReadOnlyList<CirrusCloudObject> Objects { get; }
        public string Reason { get; }

        public static CirrusCloudFacts Of(IReadOnlyList<LORVIDEX.Core.ImageNet5.CloudImageFact> images)
        {
            var objects = new List<CirrusCloudObject>();
            foreach (LORVIDEX.Core.ImageNet5.CloudImageFact image in images ?? new LORVIDEX.Core.ImageNet5.CloudImageFact[0])
            {
                if (image != null) { objects.Add(CirrusCloudObject.From(image)); }
            }
            return new CirrusCloudFacts(true, objects, null);
        }

        /// <summary>Facts made from objects already known.</summary>
        public static CirrusCloudFacts OfObjects(IReadOnlyList<CirrusCloudObject> objects) { return new CirrusCloudFacts(true, objects, null); }

        public static CirrusCloudFacts Unknown(string reason) { return new CirrusCloudFacts(false, null, reason); }
    }

    /// <summary>The identity a Cirrus object carries - the archive's own strings, and the keys the app derives from them.</summary>
    public sealed class CirrusPatientIdentity
    {
        public CirrusPatientIdentity(string patientId, string patientName, string birthDate, string sex)
        {
            PatientId = (patientId ?? string.Empty).Trim();
            PatientName = (patientName ?? string.Empty).Trim();
            BirthDate = (birthDate ?? string.Empty).Trim();
            Sex = (sex ?? string.Empty).Trim();
            string[] parts = PatientName.Split('^');
            FamilyName = parts.Length > 0 ? parts[0].Trim() : string.Empty;
            GivenName = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            OrderKey = LORVIDEX.Core.OptosAdvance.OptosAdvanceIndexPlanner.PatientKeyOf(PatientId, FamilyName, GivenName, ParseDate(BirthDate));
            OrderKeyHash = CirrusPatientKey.Hash(OrderKey);
        }

        public string PatientId { get; }
        public string PatientName { get; }
        public string FamilyName { get; }
        public string GivenName { get; }
        public string BirthDate { get; }
        public string Sex { get; }
        /// <summary>The patient key built from the ID, family name, given name and birth date.</summary>
        public string OrderKey { get; }
        public string OrderKeyHash { get; }
        public bool IsEmpty { get { return PatientId.Length == 0 && PatientName.Trim('^', ' ').Length == 0 && BirthDate.Length == 0; } }

        public static CirrusPatientIdentity FromObject(CirrusObject header)
        {
            if (header == null) { return new CirrusPatientIdentity(null, null, null, null); }
            return new CirrusPatientIdentity(header.PatientId, header.PatientName, header.PatientBirthDate, header.PatientSex);
        }

        /// <summary>The archive's yyyyMMdd date, calendar-gated; null for anything else.</summary>
        internal static DateTime? ParseDate(string da)
        {
            if (!string.IsNullOrEmpty(da) && da.Length >= 8
                && DateTime.TryParseExact(da.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                return date;
            }
            return null;
        }
    }

    /// <summary>
    /// Sixteen lower-case hex characters of the key's SHA-256, over its UTF-8 bytes.
    /// </summary>
    public static class CirrusPatientKey
    {
        public static string Hash(string orderKey)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(orderKey ?? string.Empty));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8; i++) { sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture)); }
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Classifies an I/O failure by its HResult and its type.
    /// </summary>
    public sealed partial class CirrusIoFailure
    {
        private const int FileNotFound = unchecked((int)0x80070002);
        private const int PathNotFound = unchecked((int)0x80070003);
        private const int AccessDenied = unchecked((int)0x80070005);
        private const int NetworkAccessDenied = unchecked((int)0x80070041);
        private const int BadNetPath = unchecked((int)0x80070035);
        private const int BadNetName = unchecked((int)0x80070043);
        private const int NetNameDeleted = unchecked((int)0x80070040);
        private const int UnexpNetErr = unchecked((int)0x8007003B);
        private const int DeviceNotReady = unchecked((int)0x80070015);
        private const int SemTimeout = unchecked((int)0x80070079);

        public static CirrusIoFailureKind Classify(Exception ex)
        {
            if (ex == null) { return CirrusIoFailureKind.None; }
            // A failure carried by a task is classified by its inner exception.
            if (ex is AggregateException && ex.InnerException != null) { return Classify(ex.InnerException); }
            // A timeout or a cancellation is a call that did not answer.
            if (ex is CirrusTimeoutException || ex is TimeoutException || ex is OperationCanceledException) { return CirrusIoFailureKind.NotAnswering; }
            int code = ex.HResult;
            // In-use is checked first.
            if (Heidelberg.HeyexSettlePolicy.IsInUseByAnotherProcess(code)) { return CirrusIoFailureKind.InUse; }
            if (ex is FileNotFoundException || code == FileNotFound) { return CirrusIoFailureKind.Gone; }
            // A share that stopped answering inside its window is not answering, not unreachable.
            if (code == SemTimeout) { return CirrusIoFailureKind.NotAnswering; }
            if (ex is DirectoryNotFoundException || code == PathNotFound || code == BadNetPath
                || code == BadNetName || code == NetNameDeleted || code == UnexpNetErr || code == DeviceNotReady
                || ex is DriveNotFoundException)
            {
                return CirrusIoFailureKind.Unreachable;
            }
            if (ex is UnauthorizedAccessException || code == AccessDenied || code == NetworkAccessDenied
                || ex is System.Security.SecurityException)
            {
                return CirrusIoFailureKind.NotAllowed;
            }
            return CirrusIoFailureKind.Other;
        }

        /// <summary>
        /// <c>ExceptionType 0xHRESULT</c>.
        /// </summary>
        public static string Describe(Exception ex)
        {
            if (ex == null) { return string.Empty; }
            return ex.GetType().Name + " 0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The archive listed no scan folders while scans are known to be there.
    /// </summary>
    public sealed class CirrusArchiveEmptyException : IOException
    {
        public CirrusArchiveEmptyException(int scansKnown)
            : base("the archive answered with no scan folders while " + scansKnown.ToString(CultureInfo.InvariantCulture) + " scans are known", unchecked((int)0x80070035))
        {
        }
    }

    /// <summary>
    /// A call that gave no answer in time - thrown by <see cref="CirrusGuard.RunAsync"/>.
    /// </summary>
    public sealed class CirrusTimeoutException : Exception
    {
        public CirrusTimeoutException(string what, TimeSpan limit)
            : base(what + " did not answer within " + ((int)limit.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " s")
        {
        }
    }

    /// <summary>
    /// Runs a call within a time limit. A call that outlives its limit may keep
    /// running; the caller is told it timed out.
    /// </summary>
    public static class CirrusGuard
    {
        public static async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> call, TimeSpan limit, string what, CancellationToken runToken)
        {
            if (call == null) { throw new ArgumentNullException("call"); }
            runToken.ThrowIfCancellationRequested();
            using (var limitSource = CancellationTokenSource.CreateLinkedTokenSource(runToken))
            {
                limitSource.CancelAfter(limit);
                Task<T> task;
                try
                {
                    task = call(limitSource.Token) ?? Task.FromResult(default(T));
                }
                catch (OperationCanceledException) when (!runToken.IsCancellationRequested)
                {
                    throw new CirrusTimeoutException(what, limit);
                }
                if (!task.IsCompleted)
                {
                    var giveUp = new TaskCompletionSource<bool>();
                    using (CancellationTokenRegistration held = limitSource.Token.Register(() => giveUp.TrySetResult(true)))
                    {
                        if (ReferenceEquals(await Task.WhenAny(task, giveUp.Task).ConfigureAwait(false), task) == false)
                        {
                            Abandon(task);
                            runToken.ThrowIfCancellationRequested();
                            throw new CirrusTimeoutException(what, limit);
                        }
                    }
                }
                try
                {
                    return await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!runToken.IsCancellationRequested)
                {
                    throw new CirrusTimeoutException(what, limit);
                }
            }
        }

        /// <summary>The call that did not answer still owns its own completion; observe it so a late faulted task cannot surface as unobserved.</summary>
        private static void Abandon(Task task)
        {
            task.ContinueWith(
                t => { var ignored = t.Exception; },
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled);
        }
    }
}
