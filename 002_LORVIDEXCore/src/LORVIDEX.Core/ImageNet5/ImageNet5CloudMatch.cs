/*
 * Matches a local image row to at most one cloud asset by kind, eye and capture time.
 * CloudImageFact normalizes an asset's eye, modality, device and file type once at construction
 * and derives its OCT and date-only flags from them. The static finders scan a sequence of facts
 * and rely on those flags. FindMatch and FindConnectorUpload take an optional shared consumed set:
 * they skip IDs already in it and add the one they return. Calling them row after row with the
 * same set therefore hands each asset to at most one row. FindOctExport neither reads nor writes
 * that set.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.ImageNet5
{
    /* One IMAGEnet Cloud asset reduced to the neutral eye/time/kind identity. */
    public sealed class CloudImageFact
    {
        /// <summary>
        /// Passes a null file type, so a fact built this way is never an OCT volume or OCT export.
        /// </summary>
        public CloudImageFact(
            Guid imageId,
            DateTime capturedLocal,
            string? eye,
            string? modalityName,
            string? deviceName)
            : this(imageId, capturedLocal, eye, modalityName, deviceName, null)
        {
        }

        public CloudImageFact(
            Guid imageId,
            DateTime capturedLocal,
            string? eye,
            string? modalityName,
            string? deviceName,
            string? fileType)
        {
            ImageId = imageId;
            CapturedLocal = capturedLocal;
            // Unrecognized eye text becomes null, which the finders treat as unknown laterality
            // that passes any eye filter.
            Eye = ImageNet5CloudMatch.NormalizeEye(eye);
            ModalityName = string.IsNullOrWhiteSpace(modalityName) ? null : modalityName.Trim();
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName.Trim();
            // Uppercasing lets the ordinal "DCM" comparisons accept any casing, e.g. " dcm "
            // becomes "DCM".
            FileType = string.IsNullOrWhiteSpace(fileType) ? null : fileType.Trim().ToUpperInvariant();
        }

        public Guid ImageId { get; }
        public DateTime CapturedLocal { get; }
        /* "OD"/"OS"/"OU" or null when Cloud recorded no laterality. */
        public string? Eye { get; }
        public string? ModalityName { get; }
        public string? DeviceName { get; }
        public string? FileType { get; }
        public bool IsOct => ImageNet5CloudMatch.IsOctModality(ModalityName);
        /// <summary>
        /// Volume and export are mutually exclusive, and an OCT fact with no file type is neither.
        /// </summary>
        public bool IsOctVolume => IsOct && FileType == "DCM";
        public bool IsOctExport => IsOct && FileType != null && FileType != "DCM";
        /* A capture stamp at local midnight carries a date only. */
        public bool IsDateOnly => CapturedLocal.TimeOfDay == TimeSpan.Zero;
    }

    public static class ImageNet5CloudMatch
    {
        /* Builds spell tomography differently: accept any name containing
         * "TOMOGRAPH" or "OCT", or the exact name "OPT". */
        public static bool IsOctModality(string? modalityName)
        {
            if (string.IsNullOrWhiteSpace(modalityName)) return false;
            // Examples: "Optical Coherence Tomography" and "OCT" match, "opt" matches after
            // uppercasing, while "OPTOS" does not, because only the exact text "OPT" counts.
            var upper = modalityName.Trim().ToUpperInvariant();
            return upper.Contains("TOMOGRAPH")
                || upper.Contains("OCT")
                || upper == "OPT";
        }

        public static string? NormalizeEye(string? eye)
        {
            if (string.IsNullOrWhiteSpace(eye)) return null;
            // Input is trimmed and uppercased first, so " right " maps to "OD"; any other spelling
            // yields null.
            switch (eye.Trim().ToUpperInvariant())
            {
                case "OD":
                case "RIGHT":
                case "R":
                    return "OD";
                case "OS":
                case "LEFT":
                case "L":
                    return "OS";
                case "OU":
                case "BOTH":
                    return "OU";
                default:
                    return null;
            }
        }
        /// <summary>
        /// FindConnectorUpload uses OctTolerance for every kind, not only OCT.
        /// </summary>
        public static readonly TimeSpan PhotoTolerance = TimeSpan.FromMinutes(3);
        public static readonly TimeSpan OctTolerance = TimeSpan.FromMinutes(10);

        public static TimeSpan ToleranceFor(bool isOct)
        {
            return isOct ? OctTolerance : PhotoTolerance;
        }

        /* Pick the Cloud asset of the same kind whose capture time is nearest
         * the local row's time within tolerance, skipping the other eye. */
        public static CloudImageFact? FindMatch(
            IEnumerable<CloudImageFact>? facts,
            bool isOct,
            string? eye,
            DateTime? capturedLocal,
            ISet<Guid>? consumed = null)
        {
            // Missing input returns null without touching the consumed set.
            if (facts == null || capturedLocal == null) return null;
            var wantedEye = NormalizeEye(eye);
            var tolerance = ToleranceFor(isOct);
            CloudImageFact? best = null;
            // Starting at MaxValue lets the first timed candidate within tolerance always take the
            // lead.
            var bestGap = TimeSpan.MaxValue;
            /* A date-only Cloud stamp is matched by local date, and only when
             * no timed candidate qualifies. */
            CloudImageFact? dateBest = null;
            foreach (var fact in facts)
            {
                /* For OCT only the DICOM volume counts; on-disk exports of the
                 * same volume are not matches. */
                if (fact == null || fact.IsOct != isOct) continue;
                if (isOct && !fact.IsOctVolume) continue;
                /* A Cloud asset belongs to at most one local row. */
                if (consumed != null && consumed.Contains(fact.ImageId)) continue;
                // Eyes are compared only when both sides are known, so a null on either side
                // passes, while "OU" against "OD" is rejected.
                if (wantedEye != null && fact.Eye != null && !string.Equals(wantedEye, fact.Eye, StringComparison.Ordinal))
                {
                    continue;
                }
                if (fact.IsDateOnly)
                {
                    // Only the first same-date date-only candidate in enumeration order is kept.
                    if (dateBest == null
                        && fact.CapturedLocal.Date == capturedLocal.Value.Date)
                    {
                        dateBest = fact;
                    }
                    continue;
                }
                var gap = (fact.CapturedLocal - capturedLocal.Value).Duration();
                // Example with a 3-minute tolerance and a local time of 10:00: 10:04 is rejected
                // (4 > 3); of 10:02 and 09:58 (both 2 minutes away) the one seen first stays,
                // because equal gaps do not replace it.
                if (gap > tolerance || gap >= bestGap) continue;
                bestGap = gap;
                best = fact;
            }
            // A timed match within tolerance always beats a date-only one.
            var chosen = best ?? dateBest;
            // The asset is marked consumed only when something is returned.
            if (chosen != null && consumed != null) consumed.Add(chosen.ImageId);
            return chosen;
        }

        /* An on-disk OCT export of the same eye on the same local day; the
         * earliest one wins. */
        public static CloudImageFact? FindOctExport(
            IEnumerable<CloudImageFact>? facts,
            string? eye,
            DateTime? capturedLocal)
        {
            if (facts == null || capturedLocal == null) return null;
            var wantedEye = NormalizeEye(eye);
            CloudImageFact? best = null;
            foreach (var fact in facts)
            {
                // Exports are matched by local date alone, with no time tolerance and no consumed
                // check, so the same export can be returned for several rows.
                if (fact == null || !fact.IsOctExport) continue;
                if (wantedEye != null && fact.Eye != null && !string.Equals(wantedEye, fact.Eye, StringComparison.Ordinal))
                {
                    continue;
                }
                if (fact.CapturedLocal.Date != capturedLocal.Value.Date) continue;
                // The strict comparison keeps the first of equally early exports.
                if (best == null || fact.CapturedLocal < best.CapturedLocal) best = fact;
            }
            return best;
        }

        /* Any DICOM asset of the same eye and time: OCT before other kinds,
         * timed before date-only, then the nearest time. */
        public static CloudImageFact? FindConnectorUpload(
            IEnumerable<CloudImageFact>? facts,
            string? eye,
            DateTime? capturedLocal,
            ISet<Guid>? consumed = null)
        {
            if (facts == null || capturedLocal == null) return null;
            var wantedEye = NormalizeEye(eye);
            CloudImageFact? best = null;
            var bestRank = int.MaxValue;
            var bestGap = TimeSpan.MaxValue;
            foreach (var fact in facts)
            {
                // Any DICOM asset qualifies here, whatever its modality.
                if (fact == null || !string.Equals(fact.FileType, "DCM", StringComparison.Ordinal)) continue;
                if (consumed != null && consumed.Contains(fact.ImageId)) continue;
                if (wantedEye != null && fact.Eye != null && !string.Equals(wantedEye, fact.Eye, StringComparison.Ordinal))
                {
                    continue;
                }
                TimeSpan gap;
                if (fact.IsDateOnly)
                {
                    if (fact.CapturedLocal.Date != capturedLocal.Value.Date) continue;
                    // A MaxValue gap makes the first date-only candidate of a rank win over later
                    // ones of that rank.
                    gap = TimeSpan.MaxValue;
                }
                else
                {
                    gap = (fact.CapturedLocal - capturedLocal.Value).Duration();
                    // A timed candidate more than 10 minutes away is dropped.
                    if (gap > OctTolerance) continue;
                }
                // Rank 0 is timed OCT, 1 date-only OCT, 2 timed other, 3 date-only other; lower is
                // better.
                var rank = (fact.IsOct ? 0 : 2) + (fact.IsDateOnly ? 1 : 0);
                // Skips a worse rank, or the same rank with a gap that is not smaller. Example: a
                // timed OCT 9 minutes away (rank 0) beats a timed photo 1 minute away (rank 2).
                if (rank >= bestRank && (rank != bestRank || gap >= bestGap)) continue;
                best = fact;
                bestRank = rank;
                bestGap = gap;
            }
            if (best != null && consumed != null) consumed.Add(best.ImageId);
            return best;
        }
    }
}
