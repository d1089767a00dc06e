using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// What one file's dataset says about it: its kind, the patient,
    /// study, series and eye it belongs to, when it was taken, and its
    /// image dimensions. Files are joined into acquisitions by these
    /// facts alone.
    /// </summary>
    public sealed class CirrusFileFacts
    {
        const int NoInstance = int.MinValue;

        // Null stands for an empty acquisition date-time.
        private string mAcquisitionDateTime;

        public CirrusSopKind Kind { get; internal set; }
        public string PatientHash { get => mShared.PatientHash; internal set => Own().PatientHash = value ?? string.Empty; }
        public string Eye { get => mShared.Eye; internal set => Own().Eye = value ?? string.Empty; }
        public string StudyUid { get => mShared.StudyUid; internal set => Own().StudyUid = value ?? string.Empty; }
        public string SeriesUid { get => mShared.SeriesUid; internal set => Own().SeriesUid = value ?? string.Empty; }
        public string PpsDate { get => mShared.PpsDate; internal set => Own().PpsDate = value ?? string.Empty; }
        public string PpsTime { get => mShared.PpsTime; internal set => Own().PpsTime = value ?? string.Empty; }
        public string AcquisitionDateTime { get => mAcquisitionDateTime ?? string.Empty; internal set => mAcquisitionDateTime = string.IsNullOrEmpty(value) ? null : value; }
        public string StudyDate { get => mShared.StudyDate; internal set => Own().StudyDate = value ?? string.Empty; }
        public int? Instance { get => mInstance == NoInstance ? null : mInstance; internal set => mInstance = value.GetValueOrDefault(NoInstance); }
        public int Rows { get; internal set; }
        public int Columns { get; internal set; }
        public int Frames { get; internal set; }
        public bool FrameOfReferenceEmpty { get; internal set; }
        public bool IsStub { get; internal set; }
        /// <summary>Ties two index entries to the same file on disk.</summary>
        public long SopHash { get; internal set; }

        /// <summary>
        /// The protocol code-meaning Cirrus printed. Never read for grouping.
        /// </summary>
        public string Protocol { get => mShared.Protocol; internal set => Own().Protocol = value ?? string.Empty; }

        /// <summary>True for an OCT volume or a photo that carries a series UID.</summary>
        public bool IsImage { get { return (Kind == CirrusSopKind.OctFrames || Kind == CirrusSopKind.Photo)
                && !string.IsNullOrEmpty(SeriesUid); } }
        public bool IsAnalysis { get { return Kind == CirrusSopKind.Analysis; } }

        /// <summary>The series-grouping key, read off the shared facts:
        /// the series UID and the patient hash.</summary>
        public string AcquisitionKey { get { return mShared.AcquisitionKey; } }

        /// <summary>What acquisition and analysis must agree on: the case,
        /// the study, the eye and the clinic's own time of day - which is
        /// why the printed code-meaning takes no part.</summary>
        public string LinkKey { get { return CirrusBundleBuilder.Key(PatientHash, StudyUid, Eye, PpsDate, PpsTime); } }

        /// <summary>The link key's hash over patient, study, eye, PPS date
        /// and PPS time, read off the shared facts.</summary>
        internal ulong LinkHash { get { return mShared.LinkHash; } }

        /// <summary>The identity strings this file shares with the other
        /// files of its series.</summary>
        internal CirrusSeriesFacts Shared => mShared;

        /// <summary>When the exam was performed, on the clinic's clock:
        /// the PPS date and time, else the acquisition tag, else the
        /// study date.
        /// </summary>
        public System.DateTime? CapturedLocal { get { return CirrusCapture.Parse(PpsDate, PpsTime, AcquisitionDateTime, StudyDate); } }

        /// <summary>True when two files belong to one acquisition of one
        /// patient: the same case, study, eye, PPS date and PPS time.</summary>
        internal bool SameLink(CirrusSeriesFacts other) { return other != null && mShared.SameLink(other); }

        public static CirrusFileFacts From(CirrusObject o)
        {
            if (o == null) return null;
            var f = new CirrusFileFacts
            {
                Kind = o.Kind,
                PatientHash = CirrusPatientIdentity.FromObject(o).OrderKeyHash,
                Eye = CirrusCapture.Eye(o.Laterality)
            };
            f.StudyUid = o.StudyInstanceUid ?? string.Empty;
            f.SeriesUid = o.SeriesInstanceUid ?? string.Empty;
            f.PpsDate = o.PerformedProcedureStepStartDate ?? string.Empty;
            f.PpsTime = o.PerformedProcedureStepStartTime ?? string.Empty;
            f.StudyDate = o.StudyDate ?? string.Empty;
            f.Instance = o.InstanceNumber;
            f.Rows = o.Rows;
            f.Columns = o.Columns;
            f.Frames = o.Frames;
            f.FrameOfReferenceEmpty = string.IsNullOrEmpty(o.FrameOfReferenceUid);
            f.IsStub = o.IsStub;
            f.Protocol = o.ProtocolCodeMeaning ?? string.Empty;
            f.SopHash = CirrusHash.Of(o.SopInstanceUid);
            // The acquisition tag is kept only when no PPS date stands in for it.
            var capturedLocal = CirrusPatientIdentity.ParseDate(f.PpsDate);
            f.AcquisitionDateTime = capturedLocal.HasValue ? string.Empty : (o.AcquisitionDateTime ?? string.Empty);
            return f;
        }

        // Points this file at one shared set of identity strings.
        internal void ShareWith(CirrusSeriesFacts shared)
        {
            if (shared != null)
            {
                mShared = shared;
            }
        }

        internal CirrusObject ToRoleObject(string path)
        {
            return new CirrusObject
            {
                Path = path,
                Kind = Kind,
                Rows = Rows,
                Columns = Columns,
                Frames = Frames,
                InstanceNumber = Instance,
                FrameOfReferenceUid = FrameOfReferenceEmpty ? string.Empty : "1",
                IsStub = IsStub,
            };
        }

        // A write while the shared facts are frozen first moves this file
        // onto its own copy, leaving the other files' shared object as it is.
        CirrusSeriesFacts mShared = new CirrusSeriesFacts();
        int mInstance = NoInstance;
        private CirrusSeriesFacts Own() { if (mShared.Frozen) mShared = mShared.Copy(); return mShared; }

    }

    /// <summary>
    /// The identity strings one acquisition's files have in common, held
    /// once rather than copied onto each of them. Once frozen, writers
    /// go through a copy.
    /// </summary>
    internal sealed class CirrusSeriesFacts : System.IEquatable<CirrusSeriesFacts>
    {
        internal string PatientHash = string.Empty;
        internal string Eye = string.Empty;
        internal string StudyUid = string.Empty;
        internal string SeriesUid = string.Empty;
        internal string PpsDate = string.Empty;
        internal string PpsTime = string.Empty;
        internal string StudyDate = string.Empty;
        internal string Protocol = string.Empty;

        internal bool Frozen { get; private set; }

        // Computed on every access while mutable; memoized once frozen.
        string mAcquisitionKey;
        ulong mLinkHash;
        bool mLinkHashed;

        internal string AcquisitionKey
        {
            get
            {
                if (!Frozen) return SeriesUid + "@" + PatientHash;
                return mAcquisitionKey ?? (mAcquisitionKey = SeriesUid + "@" + PatientHash);
            }
        }

        internal ulong LinkHash
        {
            get
            {
                if (Frozen && mLinkHashed) return mLinkHash;
                ulong h = CirrusHash.Fnv(14695981039346656037ul, PatientHash);
                h = CirrusHash.Fnv(h, "\u0001" + StudyUid);
                h = CirrusHash.Fnv(h, "\u0001" + (Eye ?? string.Empty).ToUpperInvariant());
                h = CirrusHash.Fnv(h, "\u0001" + PpsDate);
                h = CirrusHash.Fnv(h, "\u0001" + PpsTime);
                if (Frozen) { mLinkHash = h; mLinkHashed = true; }
                return h;
            }
        }

        internal bool SameLink(CirrusSeriesFacts o)
        {
            return string.Equals(PatientHash, o.PatientHash, StringComparison.Ordinal)
                && string.Equals(StudyUid, o.StudyUid, StringComparison.Ordinal)
                && string.Equals(Eye, o.Eye, StringComparison.OrdinalIgnoreCase)
                && string.Equals(PpsDate, o.PpsDate, StringComparison.Ordinal)
                && string.Equals(PpsTime, o.PpsTime, StringComparison.Ordinal);
        }

        internal void Freeze() { Frozen = true; }

        // A new, unfrozen instance with every member copied.
        internal CirrusSeriesFacts Copy()
        {
            return new CirrusSeriesFacts
            {
                PatientHash = PatientHash,
                Eye = Eye,
                StudyUid = StudyUid,
                SeriesUid = SeriesUid,
                PpsDate = PpsDate,
                PpsTime = PpsTime,
                StudyDate = StudyDate,
                Protocol = Protocol,
            };
        }

        public bool Equals(CirrusSeriesFacts o)
        {
            return o != null
                && string.Equals(PatientHash, o.PatientHash, StringComparison.Ordinal)
                && string.Equals(Eye, o.Eye, StringComparison.Ordinal)
                && string.Equals(StudyUid, o.StudyUid, StringComparison.Ordinal)
                && string.Equals(SeriesUid, o.SeriesUid, StringComparison.Ordinal)
                && string.Equals(PpsDate, o.PpsDate, StringComparison.Ordinal)
                && string.Equals(PpsTime, o.PpsTime, StringComparison.Ordinal)
                && string.Equals(StudyDate, o.StudyDate, StringComparison.Ordinal)
                && string.Equals(Protocol, o.Protocol, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) { return Equals(obj as CirrusSeriesFacts); }

        // Four of the members, ordinally, combined with a prime multiplier.
        public override int GetHashCode()
        {
            return ((((((17 * 31)
                + StringComparer.Ordinal.GetHashCode(PatientHash ?? string.Empty)) * 31)
                + StringComparer.Ordinal.GetHashCode(SeriesUid ?? string.Empty)) * 31)
                + StringComparer.Ordinal.GetHashCode(PpsTime ?? string.Empty)) * 31
                + StringComparer.Ordinal.GetHashCode(StudyUid ?? string.Empty);
        }
    }

    internal static class CirrusHash
    {
        internal const ulong FnvStart = 14695981039346656037ul;
        const ulong FnvPrime = 1099511628211ul;

        internal static ulong Fnv(ulong h, string s)
        {
            if (s != null)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    h = (h ^ (byte)c) * FnvPrime;
                    h = (h ^ (byte)(c >> 8)) * FnvPrime;
                }
            }
            return h;
        }

        internal static long Of(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0L;
            long h = (long)Fnv(FnvStart, text.Trim());
            return h == 0 ? 1L : h;
        }

        // The same FNV hash over a name, case-insensitively.
        internal static ulong Name(string name)
        {
            ulong h = FnvStart;
            if (name == null) return h;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                c = c < 128 ? (c >= 'a' && c <= 'z' ? (char)(c - 32) : c) : char.ToUpperInvariant(c);
                h = (h ^ (byte)c) * FnvPrime;
                h = (h ^ (byte)(c >> 8)) * FnvPrime;
            }
            return h;
        }
    }

    /// <summary>
    /// When a capture was taken, as the clinic system's own clock writes
    /// it.
    /// </summary>
    public static class CirrusCapture
    {
        /// <summary>The PPS date and time; failing that, the acquisition
        /// date-time; failing that, the fallback date.</summary>
        public static System.DateTime? Parse(string date, string time, string dateTime, string fallbackDate)
        {
            var day = CirrusPatientIdentity.ParseDate(date);
            if (day != null) return day + TimeOf(time);
            if (!string.IsNullOrEmpty(dateTime) && dateTime.Length >= 8)
            {
                var fallback = CirrusPatientIdentity.ParseDate(dateTime.Substring(0, 8));
                if (fallback != null) return fallback + TimeOf(dateTime.Length > 8 ? dateTime.Substring(8) : string.Empty);
            }
            return CirrusPatientIdentity.ParseDate(fallbackDate);
        }

        /// <summary>HHMMSS, DICOM's own, possibly followed by fractions.</summary>
        public static TimeSpan TimeOf(string tm)
        {
            if (string.IsNullOrEmpty(tm)) return TimeSpan.Zero;
            int hour = Digits(tm, 0), minute = Digits(tm, 2), second = Digits(tm, 4);
            return hour < 0 || hour > 23 ? TimeSpan.Zero
                : new TimeSpan(hour, Math.Max(0, Math.Min(59, minute)), Math.Max(0, Math.Min(59, second)));
        }

        /// <summary>OD, OS or OU from a laterality value; empty when it
        /// says nothing recognizable.</summary>
        public static string Eye(string laterality)
        {
            switch ((laterality ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "OD": case "RIGHT": case "R": return "OD";
                case "OS": case "LEFT": case "L": return "OS";
                case "OU": case "BOTH": case "B": return "OU";
                default: return string.Empty;
            }
        }

        /// <summary>A capture's calendar day as yyyyMMdd, culture-invariant;
        /// empty when there is none.</summary>
        public static string Day(System.DateTime? capturedLocal)
        {
            return capturedLocal == null ? string.Empty
                : capturedLocal.Value.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        }

        static int Digits(string s, int at)
        {
            if (s.Length < at + 2) return 0;
            int v;
            return int.TryParse(s.Substring(at, 2), NumberStyles.None, CultureInfo.InvariantCulture, out v) ? v : -1;
        }
    }
}
