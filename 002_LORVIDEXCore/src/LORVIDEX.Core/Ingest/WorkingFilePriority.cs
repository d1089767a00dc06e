using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// How work gets picked out of the working folder — pure, so the policy
    /// can be covered without a worker, a folder, or a socket.
    /// </summary>
    /// <remarks>
    /// Order is by tier ascending (today, then history, then not-yet-known),
    /// then by exam date within the history tier (newest first by default),
    /// then by arrival, then by listing position.
    /// </remarks>
    public static class WorkingFilePriority
    {
        /// <summary>
        /// The shortest wait between full history relists; a slow listing
        /// stretches the wait instead of repeating at this pace.
        /// </summary>
        public static readonly TimeSpan HistoryRelistInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The longest wait between full history relists, however slow the
        /// last listing was.
        /// </summary>
        public static readonly TimeSpan HistoryRelistCeiling = TimeSpan.FromMinutes(10);

        public const int HistoryRelistCostMultiplier = 20;

        public static TimeSpan HistoryRelistDelay(TimeSpan lastRelistCost)
        {
            if (lastRelistCost <= TimeSpan.Zero)
                return HistoryRelistInterval;

            var scaled = lastRelistCost.Ticks * (double)HistoryRelistCostMultiplier;
            if (scaled >= HistoryRelistCeiling.Ticks)
                return HistoryRelistCeiling;

            var delay = TimeSpan.FromTicks((long)scaled);
            return delay > HistoryRelistInterval ? delay : HistoryRelistInterval;
        }

        /// <summary>
        /// Which exam day a received image belongs to — from its DICOM dates,
        /// so a received current exam jumps ahead of the history queue.
        /// With no readable date it reads as today.
        /// </summary>
        public static DateTime ExamDayOfReceivedDicom(DateTime todayLocal, params string[] dicomDates)
        {
            var date = ExamDateFromDicomDates(dicomDates);
            return date.HasValue ? date.Value : todayLocal.Date;
        }

        /// <summary>
        /// An arrival's exam day as read from its DICOM exam dates. With no
        /// readable date it reads as today.
        /// </summary>
        public static DateTime ExamDayOf(DateTime todayLocal, DicomExamDates dates)
        {
            var date = DicomExamMoment.Day(dates);
            return date.HasValue ? date.Value : todayLocal.Date;
        }

        /// <summary>
        /// True when a working file belongs with the day's live arrivals —
        /// exam date today or later.
        /// </summary>
        public static bool IsTodayArrival(DateTime? examDate, DateTime todayLocal)
        {
            return TierOf(examDate, todayLocal) == WorkingFileTier.Today;
        }

        /// <summary>
        /// True unless the exam date places the file in the history queue —
        /// an exam dated today or later, or one with no date, counts as live.
        /// </summary>
        public static bool IsLiveArrival(DateTime? examDate, DateTime todayLocal)
        {
            return TierOf(examDate, todayLocal) != WorkingFileTier.History;
        }

        /// <summary>Classify a working file's exam date against today.</summary>
        public static WorkingFileTier TierOf(DateTime? examDate, DateTime todayLocal)
        {
            if (examDate == null)
                return WorkingFileTier.Unknown;
            return examDate.Value.Date >= todayLocal.Date ? WorkingFileTier.Today : WorkingFileTier.History;
        }

        /// <summary>The order files should be fetched in: tier, then exam date, then arrival.</summary>
        /// <remarks>
        /// History files go newest exam first unless historyNewestFirst is
        /// false, in which case they go oldest exam first.
        /// </remarks>
        public static IReadOnlyList<int> Order(IReadOnlyList<WorkingFileFacts> files, DateTime todayLocal)
        => Order(files, todayLocal, true);

        public static IReadOnlyList<int> Order(IReadOnlyList<WorkingFileFacts> files, DateTime todayLocal,
            bool historyNewestFirst)
        {
            if (files == null || files.Count == 0)
                return new int[0];

            var keyed = Enumerable.Range(0, files.Count)
                .Select(i => new
                {
                    Index = i,
                    Tier = TierOf(files[i] == null ? (DateTime?)null : files[i].ExamDate, todayLocal),
                    Exam = files[i] != null && files[i].ExamDate != null
                        ? files[i].ExamDate.Value.Date : DateTime.MinValue,
                    Arrived = files[i] == null ? 0L : files[i].ArrivedUtcTicks
                })
                .OrderBy(x => (int)x.Tier);

            return keyed
                .ThenBy(x => x.Tier == WorkingFileTier.History
                    ? (historyNewestFirst ? -x.Exam.Ticks : x.Exam.Ticks)
                    : 0L)
                .ThenBy(x => x.Arrived)
                .ThenBy(x => x.Index)
                .Select(x => x.Index)
                .ToList();
        }

        /// <summary>
        /// True when the next file is not today's and either a today arrival
        /// is waiting, or the folder changed and the relist wait has passed
        /// since the last listing.
        /// </summary>
        public static bool ShouldYield(WorkingFileTier nextFileTier, bool todayArrivalWaiting,
            bool folderChanged, TimeSpan sinceListed)
        {
            return ShouldYield(nextFileTier, todayArrivalWaiting, folderChanged, sinceListed, TimeSpan.Zero);
        }

        /// <summary>
        /// Same yield policy, with the stretch from HistoryRelistDelay applied
        /// to the changed-folder case so a slow listing cannot immediately
        /// relist every minute.
        /// </summary>
        public static bool ShouldYield(WorkingFileTier nextFileTier, bool todayArrivalWaiting,
            bool folderChanged, TimeSpan sinceListed, TimeSpan lastRelistCost)
        {
            if (nextFileTier == WorkingFileTier.Today)
                return false;
            if (todayArrivalWaiting)
                return true;
            return folderChanged && sinceListed >= HistoryRelistDelay(lastRelistCost);
        }

        /// <summary>
        /// The exam day a received CaptureMillis value falls on — the
        /// capture moment as Unix milliseconds in UTC, read in the machine's
        /// local day. Null for a value that cannot be read as a positive
        /// millisecond instant.
        /// </summary>
        public static DateTime? ExamDayFromCaptureMillis(string captureMillis)
        {
            long millis;
            if (string.IsNullOrWhiteSpace(captureMillis)
                || !long.TryParse(captureMillis.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out millis)
                || millis <= 0)
                return null;

            try
            {
                var instant = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(millis);
                return instant.ToLocalTime().Date;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// The first leading YYYYMMDD naming a real date among the given DICOM
        /// date values — a value may carry a time (YYYYMMDDHHMMSS) or a date
        /// range (YYYYMMDD-YYYYMMDD); only the first eight digits are read.
        /// The order given is the caller's priority.
        /// </summary>
        public static DateTime? ExamDateFromDicomDates(params string[] dicomDates)
        {
            if (dicomDates == null)
                return null;

            foreach (var raw in dicomDates)
            {
                var value = raw == null ? null : raw.Trim();
                if (string.IsNullOrEmpty(value) || value.Length < 8)
                    continue;

                DateTime parsed;
                if (DateTime.TryParseExact(value.Substring(0, 8), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                    return parsed.Date;
            }
            return null;
        }
    }
}
