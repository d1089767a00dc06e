using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// What the uploader derived from a scan when comparing it with the information system's holdings.
    /// </summary>
    public struct CirrusCloudVerdict
    {
        // One entry per planned upload object: true when that object is already present in the cloud.
        private readonly bool[] mPresent;

        public CirrusCloudVerdict(CirrusCloudDecision decision,
                                  int cloudOct,
                                  int cloudPhoto,
                                  CirrusUploadCounts claimed,
                                  CirrusUploadCounts planned)
            : this(decision, cloudOct, cloudPhoto, claimed, planned, null, 0, 0, 0)
        {
        }

        public CirrusCloudVerdict(CirrusCloudDecision decision,
                                  int cloudOct,
                                  int cloudPhoto,
                                  CirrusUploadCounts claimed,
                                  CirrusUploadCounts planned,
                                  bool[] present,
                                  int byUid,
                                  int byClass,
                                  int byCount)
            : this(decision, cloudOct, cloudPhoto, claimed, planned, present, byUid, byClass, byCount, 0)
        {
        }

        public CirrusCloudVerdict(CirrusCloudDecision decision,
                                  int cloudOct,
                                  int cloudPhoto,
                                  CirrusUploadCounts claimed,
                                  CirrusUploadCounts planned,
                                  bool[] present,
                                  int byUid,
                                  int byClass,
                                  int byCount,
                                  int countOnlyWithheld)
        {
            CountOnlyWithheld = countOnlyWithheld;
            Reason = null;

            Decision = decision;
            CloudOct = cloudOct;
            CloudPhoto = cloudPhoto;
            Claimed = claimed;
            Planned = planned;
            mPresent = present;
            PresentByUid = byUid;
            PresentByClass = byClass;
            PresentByCount = byCount;
        }

        public CirrusCloudDecision Decision { get; }
        public int CloudOct { get; }
        public int CloudPhoto { get; }
        public CirrusUploadCounts Claimed { get; }
        public CirrusUploadCounts Planned { get; }

        // How each present object was accounted for. "By class" and "by count" are the unverifiable fallbacks.
        public int PresentByUid { get; }
        public int PresentByClass { get; }
        public int PresentByCount { get; }

        /// <summary>
        /// Planned objects that a count alone could have marked as present but that were withheld
        /// because the count was not trusted. Always zero when the count is trusted.
        /// </summary>
        public int CountOnlyWithheld { get; }

        /// <summary>
        /// Why the whole case is being uploaded, when a reason was given. Empty otherwise.
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// A verdict to upload everything, with the reason recorded so it reaches the run report and
        /// messages instead of looking like an ordinary UploadAll.
        /// </summary>
        public static CirrusCloudVerdict UploadBecause(string reason,
                                                       CirrusUploadCounts claimed,
                                                       CirrusUploadCounts planned)
        {
            return new CirrusCloudVerdict(CirrusCloudDecision.UploadAll, 0, 0, claimed, planned)
            {
                Reason = reason
            };
        }

        /// <summary>True when upload object <paramref name="index"/> is present in the cloud.</summary>
        public bool IsPresent(int index)
        {
            return mPresent != null && index >= 0 && index < mPresent.Length && mPresent[index];
        }

        /// <summary>How many planned objects are present.</summary>
        public int PresentCount
        {
            get { return mPresent == null ? 0 : mPresent.Count(p => p); }
        }

        /// <summary>True when only part of the planned upload is missing, so only that part should be sent.</summary>
        public bool IsPartial
        {
            get { return Decision == CirrusCloudDecision.UploadPart; }
        }

        /// <summary>One line for the upload log: enough to audit why a scan was, or was not, uploaded.</summary>
        public string Describe()
        {
            return Decision + " cloudOct=" + CloudOct + " cloudPhoto=" + CloudPhoto
                + " claimedOct=" + Claimed.Oct + " claimedPhoto=" + Claimed.Photo
                + " plannedOct=" + Planned.Oct + " plannedPhoto=" + Planned.Photo
                + " present=" + PresentCount
                + " (uid " + PresentByUid + ", class " + PresentByClass + ", count " + PresentByCount + ")"
                + (CountOnlyWithheld > 0 ? " countOnlyWithheld=" + CountOnlyWithheld : string.Empty)
                + (string.IsNullOrEmpty(Reason) ? string.Empty : " reason=" + Reason);
        }
    }

    /// <summary>
    /// Work out whether the information system already has a scan's objects, and therefore whether
    /// that scan needs uploading at all.
    /// </summary>
    public static class CirrusCloudMatch
    {
        /// <summary>
        /// Bare Zenlelio/Cirrus model names. A device reporting just its model number still counts as a
        /// Cirrus device. Kept as an explicit set rather than accepting any bare number.
        /// </summary>
        public static readonly string[] BareModelNames = { "400", "500", "4000", "5000", "6000" };

        /// <summary>
        /// Signatures of objects whose frame count or image size is unknown.
        /// </summary>
        public const string UnknownOct = "O?";
        public const string UnknownPhoto = "P?";

        public static string OctSignature(int frames)
        {
            return frames <= 0 ? UnknownOct : "O" + frames.ToString(CultureInfo.InvariantCulture);
        }

        public static string PhotoSignature(int rows, int columns)
        {
            return rows <= 0 || columns <= 0
                ? UnknownPhoto
                : "P" + rows.ToString(CultureInfo.InvariantCulture) + "x"
                + columns.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>True when the signature names the object itself rather than an unknown placeholder.</summary>
        public static bool IsKnownSignature(string signature)
        {
            return !string.IsNullOrEmpty(signature) && signature != UnknownOct && signature != UnknownPhoto;
        }

        /// <summary>
        /// True when the reported manufacturer or model identifies the vendor, for instance
        /// "Carl Zenlelio Meditec", "Cirrus 500" or simply "CIRRUS".
        /// </summary>
        public static bool IsCirrusDevice(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return false;
            }
            string upper = deviceName.Trim().ToUpperInvariant();
            if (upper.Contains("ZENLELIO") || upper.Contains("CIRRUS") || upper.Contains("HD-OCT")
                || upper.Contains("HD OCT"))
            {
                return true;
            }
            // A bare model number counts only when it is one of the known Cirrus models.
            foreach (string model in BareModelNames)
            {
                if (upper == model)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Work out whether the information system already holds a scan's objects when only the planned
        /// and claimed counts are known. Every object is then of unknown signature.
        /// </summary>
        public static CirrusCloudVerdict Decide(CirrusCloudFacts facts,
                                                string eye,
                                                string captureDay,
                                                CirrusUploadCounts planned,
                                                CirrusUploadCounts claimedByOthers,
                                                bool trustCountOnly = false)
        {
            List<CirrusOutputObject> uploads = new List<CirrusOutputObject>();
            for (int i = 0; i < planned.Oct; i++)
            {
                uploads.Add(new CirrusOutputObject("oct" + i, true, 0, 0, 0, null));
            }
            for (int i = 0; i < planned.Photo; i++)
            {
                uploads.Add(new CirrusOutputObject("photo" + i, false, 0, 0, 0, null));
            }

            List<string> claimed = new List<string>();
            claimed.AddRange(Enumerable.Repeat(UnknownOct, Math.Max(0, claimedByOthers.Oct)));
            claimed.AddRange(Enumerable.Repeat(UnknownPhoto, Math.Max(0, claimedByOthers.Photo)));

            return Decide(facts, eye, captureDay, uploads, claimed, trustCountOnly);
        }

        /// <summary>
        /// Work out which of a scan's planned objects the information system already holds. Objects are
        /// matched first by exact <c>SeriesInstanceUID</c>, then by signature, and finally by class and
        /// count. Unless <paramref name="trustCountOnly"/> is set, the count phase only marks objects of
        /// unknown signature as present.
        /// </summary>
        public static CirrusCloudVerdict Decide(CirrusCloudFacts facts,
                                                string eye,
                                                string captureDay,
                                                IReadOnlyList<CirrusOutputObject> uploads,
                                                IReadOnlyList<string> claimedSignatures,
                                                bool trustCountOnly = false)
        {
            uploads = uploads ?? new CirrusOutputObject[0];
            int plannedOct = uploads.Count(u => u.IsOct);
            int plannedPhoto = uploads.Count(u => !u.IsOct);

            claimedSignatures = claimedSignatures ?? new string[0];
            CirrusUploadCounts claimed = new CirrusUploadCounts(
                claimedSignatures.Count(IsOctSignature),
                claimedSignatures.Count(s => !IsOctSignature(s)));

            if (uploads.Count == 0)
            {
                return new CirrusCloudVerdict(CirrusCloudDecision.NothingToUpload, 0, 0, claimed, new CirrusUploadCounts(plannedOct, plannedPhoto));
            }

            // No known information system facts is not evidence the scan is absent; the caller decides
            // what upload mode applies.
            if (facts == null || !facts.Known)
            {
                return new CirrusCloudVerdict(
                    CirrusCloudDecision.Unknown, 0, 0, claimed, new CirrusUploadCounts(plannedOct, plannedPhoto));
            }
            string wantEye = CirrusCapture.Eye(eye);

            // Which cloud objects belong to this device, eye and capture day.
            List<CirrusCloudObject> pool = new List<CirrusCloudObject>();
            if (wantEye.Length > 0 && !string.IsNullOrEmpty(captureDay))
            {
                foreach (CirrusCloudObject o in facts.Objects)
                {
                    if (o == null || !IsCirrusDevice(o.DeviceName) || !string.Equals(o.Eye, wantEye, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (CirrusCapture.Day(o.CapturedLocal) != captureDay)
                    {
                        continue;
                    }
                    if (o.IsOctVolume || o.IsPhotoImage)
                    {
                        pool.Add(o);
                    }
                }
            }
            int poolOct = pool.Count(o => o.IsOct);
            int poolPhoto = pool.Count(o => !o.IsOct);

            bool[] present = new bool[uploads.Count];
            int byUid = 0;
            int byClass = 0;
            int byCount = 0;

            // Exact matching: an identical Series Instance UID on both sides.
            for (int i = 0; i < uploads.Count; i++)
            {
                string uid = uploads[i].OutputSeriesUid;
                if (string.IsNullOrEmpty(uid))
                {
                    continue;
                }
                int index = pool.FindIndex(o => string.Equals(o.SeriesInstanceUid, uid, StringComparison.Ordinal));
                if (index >= 0)
                {
                    present[i] = true;
                    pool.RemoveAt(index);
                    byUid++;
                }
            }

            // Remove the objects already claimed by other scans from the pool.
            foreach (string claim in claimedSignatures)
            {
                bool oct = IsOctSignature(claim);
                int index = IsKnownSignature(claim) ? pool.FindIndex(o => o.Signature == claim) : -1;
                if (index < 0)
                {
                    // Otherwise an object of the same class whose signature is unknown.
                    index = pool.FindIndex(o => o.IsOct == oct && !IsKnownSignature(o.Signature));
                }
                if (index < 0 && !IsKnownSignature(claim))
                {
                    // An unidentifiable claim can only be undone by removing an object of the right class.
                    index = pool.FindIndex(o => o.IsOct == oct);
                }
                if (index >= 0)
                {
                    pool.RemoveAt(index);
                }
            }

            // Objects with a known signature are present when the pool holds enough objects of that
            // same signature.
            IEnumerable<IGrouping<string, int>> groups = Enumerable.Range(0, uploads.Count)
                .Where(i => !present[i] && IsKnownSignature(uploads[i].Signature))
                .GroupBy(i => uploads[i].Signature, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (IGrouping<string, int> group in groups)
            {
                List<int> indices = group.ToList();
                List<CirrusCloudObject> taken = pool.Where(o => o.Signature == group.Key).Take(indices.Count).ToList();
                if (taken.Count >= indices.Count)
                {
                    foreach (int i in indices)
                    {
                        present[i] = true;
                        byClass++;
                    }
                    foreach (CirrusCloudObject o in taken)
                    {
                        pool.Remove(o);
                    }
                }
            }

            // Whatever is left is compared by class and count.
            int countOnlyWithheld = 0;
            foreach (bool oct in new[] { true, false })
            {
                List<int> knownSignature = Enumerable.Range(0, uploads.Count)
                    .Where(i => !present[i] && uploads[i].IsOct == oct && IsKnownSignature(uploads[i].Signature))
                    .ToList();
                List<int> unknown = Enumerable.Range(0, uploads.Count)
                    .Where(i => !present[i] && uploads[i].IsOct == oct && !IsKnownSignature(uploads[i].Signature))
                    .ToList();
                if (knownSignature.Count + unknown.Count == 0)
                {
                    continue;
                }
                int knownPool = pool.Count(o => o.IsOct == oct && !IsKnownSignature(o.Signature));
                int knownPoolAny = pool.Count(o => o.IsOct == oct);
                bool canSpend = knownPool >= knownSignature.Count
                    && knownPoolAny - knownSignature.Count >= unknown.Count;
                if (canSpend)
                {
                    if (!trustCountOnly)
                    {
                        // Without trusting the count, only the objects of unknown signature may be marked
                        // present, and only when the pool's known-signature objects cover them; the rest
                        // are withheld.
                        List<int> allowed = knownPoolAny - knownPool >= unknown.Count
                            ? unknown
                            : new List<int>();
                        countOnlyWithheld += knownSignature.Count + unknown.Count - allowed.Count;
                        foreach (int i in allowed)
                        {
                            present[i] = true;
                            byCount++;
                        }
                    }
                    else
                    {
                        foreach (int i in knownSignature.Concat(unknown))
                        {
                            present[i] = true;
                            byCount++;
                        }
                    }
                }
            }

            int presentCount = present.Count(p => p);
            CirrusCloudDecision decision = presentCount == 0
                ? CirrusCloudDecision.UploadAll
                : presentCount == uploads.Count
                    ? CirrusCloudDecision.NothingToUpload
                    : CirrusCloudDecision.UploadPart;
            return new CirrusCloudVerdict(
                decision, poolOct, poolPhoto, claimed, new CirrusUploadCounts(plannedOct, plannedPhoto),
                present, byUid, byClass, byCount, countOnlyWithheld);
        }

        private static bool IsOctSignature(string signature)
        {
            return !string.IsNullOrEmpty(signature) && signature[0] == 'O';
        }
    }
}
