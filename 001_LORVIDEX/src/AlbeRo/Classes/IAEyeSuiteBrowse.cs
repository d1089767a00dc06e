/*
 * Data holders for the browse feature: a snapshot gathers exam, ledger, note and image state in
 * fields, while the result and check classes hand outcomes to callers through read-only properties
 * filled by internal constructors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.EyeSuite.Imaging;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Has no constructor, so each field stays at its default (null, false or zero) until the code
    /// building the snapshot assigns it.
    /// </summary>
    internal sealed class EyeSuiteBrowseSnapshot
    {
        internal IReadOnlyList<EyeSuiteExamRecord> Exams;
        internal string DatabaseId;
        internal IReadOnlyDictionary<string, EyeSuiteLedgerFact> Ledger;
        internal HashSet<string> ReservedKeys;
        internal IReadOnlyDictionary<string, EyeSuiteUnitNote> Notes;
        internal HashSet<string> NotSupportedKeys;
        internal HashSet<string> HeldAtHostKeys;
        internal HashSet<uint> PrintoutHeldInScope;
        internal IReadOnlyDictionary<string, EyeSuitePrintoutSource> Sources;
        internal IReadOnlyDictionary<string, EyeSuiteOwnHoldReason> RecreatedBecause;
        internal bool RecreateWhenOwnUnavailable;
        internal HashSet<string> OwnFolderNames;
        internal EyeSuiteOwnFolderState OwnFolderState;
        internal bool HasSentBefore;
        internal EyeSuitePauseReason HostPause;
        internal string DeviceName;
        internal DateTimeOffset SnapshotUtc;
        internal int Version;
        internal bool ImagesOn;
        internal IReadOnlyList<EyeSuiteImageRecord> ImageRows;
        internal IReadOnlyDictionary<uint, int> ImageGenders;
        internal IReadOnlyDictionary<string, EyeSuiteImageNote> ImageNotes;
        internal IReadOnlyDictionary<string, EyeSuiteImageFileHold> ImageFileHolds;
        internal bool ImagePrintoutHistoryPending;
        internal IReadOnlyDictionary<string, long> ImageFirstSeen;
        internal IReadOnlyCollection<uint> ImagePresentAtFirstRead;
        internal IReadOnlyCollection<string> ImageChangedWhileWatched;
        internal IReadOnlyCollection<uint> ImageHeldInScope;
    }

    /// <summary>
    /// Is either a failure or a success, depending on which internal constructor runs; Ok tells
    /// them apart.
    /// </summary>
    public sealed class EyeSuiteBrowseResult
    {
        /// <summary>
        /// On the failure path Ok stays false and Page stays null, but the report map and
        /// not-supported set are created empty and case-insensitive so lookups need no null check.
        /// </summary>
        internal EyeSuiteBrowseResult(string failureSentence)
        {
            FailureSentence = failureSentence;
            ReportByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            NotSupportedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        internal EyeSuiteBrowseResult(EyeSuiteBrowsePage page, int version, DateTimeOffset asOfUtc,
            string staleSentence, IReadOnlyDictionary<string, string> reportByKey,
            HashSet<string> notSupportedKeys)
        {
            // The success path keeps the given map and set as they are, so their key comparison is
            // whatever the caller built them with.
            Ok = true;
            Page = page;
            Version = version;
            AsOfUtc = asOfUtc;
            StaleSentence = staleSentence;
            ReportByKey = reportByKey;
            NotSupportedKeys = notSupportedKeys;
        }

        public bool Ok { get; }

        public string FailureSentence { get; }

        public EyeSuiteBrowsePage Page { get; }

        public int Version { get; }

        public DateTimeOffset AsOfUtc { get; }

        public string StaleSentence { get; }

        public IReadOnlyDictionary<string, string> ReportByKey { get; }

        /// <summary>
        /// This is a mutable set, so code holding the result can change it.
        /// </summary>
        public HashSet<string> NotSupportedKeys { get; }
    }

    public sealed class EyeSuitePersonCheck
    {
        internal EyeSuitePersonCheck(EyeSuiteBrowsePatient patient, EyeSuitePersonCloudFacts facts)
        {
            Patient = patient;
            Facts = facts;
        }

        public EyeSuiteBrowsePatient Patient { get; }

        public EyeSuitePersonCloudFacts Facts { get; }
    }

    public sealed class EyeSuiteImagesTest
    {
        internal EyeSuiteImagesTest(bool ok, IReadOnlyList<string> lines)
        {
            Ok = ok;
            // A null list becomes an empty array, so Lines and Text never fail on null.
            Lines = lines ?? new string[0];
        }

        public bool Ok { get; }

        public IReadOnlyList<string> Lines { get; }

        /// <summary>
        /// Joined on each read; lines "a" and "b" give "a", the platform newline, then "b".
        /// </summary>
        public string Text => string.Join(Environment.NewLine, Lines);

        /// <summary>
        /// FolderCheck and Summary are not set by the constructor and stay null until internal code
        /// assigns them.
        /// </summary>
        public EyeSuiteImageFolderCheck FolderCheck { get; internal set; }

        public string Summary { get; internal set; }

        internal string RecordedRoot { get; set; }
    }

    public sealed partial class EyeSuiteFirstPhotoNote
    {
        /// <summary>
        /// Copies image values at construction, so later changes to the image record do not reach
        /// this note.
        /// </summary>
        internal EyeSuiteFirstPhotoNote(string databaseId, string key, EyeSuiteImageRecord image)
        {
            DatabaseId = databaseId;
            Key = key;
            // Key is taken from the caller while CurrentKey is recomputed from the database id and
            // image, so the two can differ.
            CurrentKey = EyeSuiteImageKeys.Key(databaseId, image);
            LastName = image.LastName;
            FirstName = image.FirstName;
            // Keeps only the date part of the birth date, or null when the image has none.
            DateOfBirth = image.BirthDate.HasValue ? image.BirthDate.Value.Date : null;
            Eye = EyeSuiteImageRecord.EyeTextOf(image.Eye);
            CapturedAt = image.CaptureTime;
            PersonKey = image.OrderKey;
        }

        public string DatabaseId { get; }

        public string Key { get; }

        public string CurrentKey { get; }

        public string LastName { get; }

        public string FirstName { get; }

        public DateTime? DateOfBirth { get; }

        public string Eye { get; }

        public DateTime? CapturedAt { get; }

        public string PersonKey { get; }

        /// <summary>
        /// Built on every read with the current culture, so the same note can render differently if
        /// the culture changes.
        /// </summary>
        public string Line => EyeSuiteImageCardText.FirstSentLine(LastName, FirstName, Eye, CapturedAt,
            CultureInfo.CurrentCulture);
    }
}
