/*
 * Decides whether CellChek pictures already exist in the cloud by matching them against a person's
 * cloud image facts. CellChekPersonCloudFacts holds one lookup result with its facts.
 * PicturesOfThisEyeNearby counts local cell pictures of one eye taken near an exam, and
 * IsAlreadyInCloud passes that count as the number of matches needed. Evaluate keeps only device
 * JPEG pictures through IsDevicePicture, asks ImageNet5CloudMatch.FindMatch for up to that many
 * matches, and returns a CellChekCloudVerdict saying whether enough were found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.Garvilia
{
    public sealed partial class CellChekPersonCloudFacts
    {
        /// <summary>
        /// Leaves both record counts at -1, the value the full constructor uses for an unknown
        /// count.
        /// </summary>
        public CellChekPersonCloudFacts(OptosAdvanceCloudPresence status, Guid? patientId, IEnumerable<CloudImageFact> facts)
            : this(status, patientId, facts, -1, -1)
        {
        }

        public CellChekPersonCloudFacts(OptosAdvanceCloudPresence status, Guid? patientId,
                                        IEnumerable<CloudImageFact> facts, int recordCount,
                                        int exactBirthDateRecordCount)
        {
            Status = status;
            PatientId = patientId;
            // Null facts become an empty list and null entries are dropped, so Facts can be
            // enumerated without null checks.
            Facts = (facts ?? Enumerable.Empty<CloudImageFact>()).Where(fact => fact != null).ToList();
            // Any negative count is stored as -1, so -1 is the only unknown marker; for example -5
            // is stored as -1.
            RecordCount = recordCount < 0 ? -1 : recordCount;
            ExactBirthDateRecordCount = exactBirthDateRecordCount < 0 ? -1 : exactBirthDateRecordCount;
        }

        public OptosAdvanceCloudPresence Status { get; init; }

        public Guid? PatientId { get; }

        public IReadOnlyList<CloudImageFact> Facts { get; }

        /// <summary>
        /// True only for the Absent and Present statuses; any other status makes IsAlreadyInCloud
        /// return false before any facts are examined.
        /// </summary>
        public bool PatientFound
        {
            get
            {
                return Status == OptosAdvanceCloudPresence.Absent || Status == OptosAdvanceCloudPresence.Present;
            }
        }

        public int RecordCount { get; }

        public int ExactBirthDateRecordCount { get; }
    }

    public sealed class CellChekCloudVerdict
    {
        internal CellChekCloudVerdict(int needed, int matched, CloudImageFact firstMatch)
        {
            Needed = needed;
            Matched = matched;
            FirstMatch = firstMatch;
        }

        public int Needed { get; }

        public int Matched { get; }

        /// <summary>
        /// Held once Matched reaches Needed; Evaluate always raises Needed to at least 1, so its
        /// verdicts with no matches are never held.
        /// </summary>
        public bool IsHeld { get { return Matched >= Needed; } }

        public CloudImageFact FirstMatch { get; }
    }

    public static class CellChekCloudMatch
    {
        /// <summary>
        /// Reuses the ImageNet5CloudMatch window, so nearby-exam counting and cloud matching share
        /// one tolerance.
        /// </summary>
        public static readonly TimeSpan PhotoTolerance = ImageNet5CloudMatch.PhotoTolerance;

        /// <summary>
        /// A fact qualifies only with a non-null Eye, a DeviceName equal to the trimmed deviceName
        /// ignoring case, and a FileType of exactly JPG or JPEG; lower-case jpg fails, and a stored
        /// DeviceName with spaces around it does not match.
        /// </summary>
        public static bool IsDevicePicture(CloudImageFact fact, string deviceName)
        {
            return fact != null
                && fact.Eye != null
                && !string.IsNullOrWhiteSpace(deviceName)
                && string.Equals(fact.DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase)
                && (string.Equals(fact.FileType, "JPG", StringComparison.Ordinal)
                    || string.Equals(fact.FileType, "JPEG", StringComparison.Ordinal));
        }

        public static CellChekCloudVerdict Evaluate(IEnumerable<CloudImageFact> facts, string deviceName,
                                                    string eye, DateTime capturedLocal, int needed,
                                                    ISet<Guid> consumed)
        {
            // A needed count of 0 or below is raised to 1, so asking for zero matches still
            // requires one.
            var want = Math.Max(1, needed);
            // With no facts or no device name the verdict has 0 matches and is not held.
            if (facts == null || string.IsNullOrWhiteSpace(deviceName))
            {
                return new CellChekCloudVerdict(want, 0, null);
            }

            var candidates = facts.Where(fact => IsDevicePicture(fact, deviceName)).ToList();
            // A null consumed set is replaced by a fresh set, so nothing is shared with the
            // caller.
            var used = consumed ?? new HashSet<Guid>();
            CloudImageFact first = null;
            var picked = 0;
            // Each round calls FindMatch again with the same candidates and used set and stops at
            // the first round that finds nothing; for example with want 2 and only one match,
            // Matched is 1 and the verdict is not held.
            for (var round = 0; round < want; round++)
            {
                var fact = ImageNet5CloudMatch.FindMatch(candidates, false, eye, capturedLocal, used);
                if (fact == null)
                {
                    break;
                }

                // FirstMatch keeps the first round's result.
                if (first == null)
                {
                    first = fact;
                }
                picked++;
            }

            return new CellChekCloudVerdict(want, picked, first);
        }

        public static bool IsAlreadyInCloud(CellChekPersonCloudFacts person, string deviceName,
                                            string eye, DateTime capturedLocal, int picturesOfThisEyeNearby)
        {
            // Passes a null consumed set, so each call starts from an empty used set.
            return person != null
                && person.PatientFound
                && Evaluate(person.Facts, deviceName, eye, capturedLocal, picturesOfThisEyeNearby, null).IsHeld;
        }

        /// <summary>
        /// Counts cell pictures of the given eye across exams with the same patient key whose dates
        /// lie within PhotoTolerance of this exam's date, including the exam itself when it is in
        /// the list.
        /// </summary>
        public static int PicturesOfThisEyeNearby(IEnumerable<CellChekExam> exams, CellChekExam exam,
                                                  string eye)
        {
            // A null exam yields 1, the minimum count.
            if (exam == null)
            {
                return 1;
            }

            var person = CellChekTransferPlanner.PatientKey(exam);
            var pictures = 0;
            foreach (var other in exams ?? Enumerable.Empty<CellChekExam>())
            {
                // Duration makes the window symmetric, so earlier and later exams count alike.
                if (other == null
                    || (other.ExamDate - exam.ExamDate).Duration() > PhotoTolerance
                    || !string.Equals(CellChekTransferPlanner.PatientKey(other), person, StringComparison.Ordinal))
                {
                    continue;
                }

                foreach (var imaged in other.Eyes)
                {
                    // Eye codes are compared case-sensitively, and only eyes with a cell image
                    // file count, so eyes kept only for a pachy file are ignored.
                    if (imaged.HasCellImage && string.Equals(imaged.Eye, eye, StringComparison.Ordinal))
                    {
                        pictures += 1;
                    }
                }
            }

            // Returns at least 1; for example two OD cell pictures in the window give 2, so
            // IsAlreadyInCloud then needs two cloud matches.
            return Math.Max(1, pictures);
        }
    }
}
