using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    // Official DICOM storage SOP classes that may not carry embedded pixel data yet remain
    // ordinary exam payloads.
    public static class DicomAcceptanceCatalog
    {
        public const string EncapsulatedPdfStorageSopClassUid = "1.2.840.10008.5.1.4.1.1.104.1";

        public static bool IsAcceptedSopClass(string sopClassUid)
        {
            string normalized = NormalizeUid(sopClassUid);
            return normalized != null && SupplementalStorageSopClassUidSet.Contains(normalized);
        }

        public static bool IsCompanionStorageSopClass(string sopClassUid)
        {
            string normalized = NormalizeUid(sopClassUid);
            return normalized != null && CompanionStorageSopClassUidSet.Contains(normalized);
        }

        public static bool IsNonPixelOriginalStorageSopClass(string sopClassUid)
        {
            string normalized = NormalizeUid(sopClassUid);
            return normalized != null && NonPixelOriginalStorageSopClassUidSet.Contains(normalized);
        }

        public static string TryGetNonRenderableReason(string sopClassUid, bool hasPixelData)
        {
            string normalized = NormalizeUid(sopClassUid);
            if (normalized != null && CompanionStorageSopClassUidSet.Contains(normalized))
                return "companion-sop-class";
            if (normalized != null &&
                string.Equals(normalized, EncapsulatedPdfStorageSopClassUid, StringComparison.OrdinalIgnoreCase))
                return null;
            if (hasPixelData)
                return null;
            if (normalized != null && NonPixelOriginalStorageSopClassUidSet.Contains(normalized))
                return "non-pixel-sop-class";
            return "no-pixel-data";
        }

        private static string NormalizeUid(string uid)
        {
            return string.IsNullOrWhiteSpace(uid) ? null : uid.Trim();
        }

        public static readonly IReadOnlyList<string> SupplementalStorageSopClassUids = new[]
        {
            "1.2.840.10008.5.1.4.1.1.66",
            EncapsulatedPdfStorageSopClassUid,
            "1.2.840.10008.5.1.4.1.1.77.1.5.1",
            "1.2.840.10008.5.1.4.1.1.77.1.5.3",
            "1.2.840.10008.5.1.4.1.1.77.1.5.8",
            "1.2.840.10008.5.1.4.1.1.78.1",
            "1.2.840.10008.5.1.4.1.1.78.2",
            "1.2.840.10008.5.1.4.1.1.78.3",
            "1.2.840.10008.5.1.4.1.1.78.4",
            "1.2.840.10008.5.1.4.1.1.78.5",
            "1.2.840.10008.5.1.4.1.1.78.6",
            "1.2.840.10008.5.1.4.1.1.78.7",
            "1.2.840.10008.5.1.4.1.1.78.8",
            "1.2.840.10008.5.1.4.1.1.79.1",
            "1.2.840.10008.5.1.4.1.1.80.1",
            "1.2.840.10008.5.1.4.1.1.81.1",
            "1.2.840.10008.5.1.4.1.1.82.1",
            "1.2.840.10008.5.1.4.1.1.77.1.8",
            "1.2.840.10008.5.1.4.1.1.77.1.9",
        };

        // Raw data and ophthalmic measurement and report objects carry no renderable pixel
        // data yet remain legitimate exam context rather than unsupported diagnostic storage.
        public static readonly IReadOnlyList<string> NonPixelOriginalStorageSopClassUids = new[]
        {
            "1.2.840.10008.5.1.4.1.1.66",      // Raw data
            "1.2.840.10008.5.1.4.1.1.77.1.5.3", // Stereometric relationship
            "1.2.840.10008.5.1.4.1.1.78.1",    // Lensometry measurements
            "1.2.840.10008.5.1.4.1.1.78.2",    // Autorefraction measurements
            "1.2.840.10008.5.1.4.1.1.78.3",    // Keratometry measurements
            "1.2.840.10008.5.1.4.1.1.78.4",    // Subjective refraction measurements
            "1.2.840.10008.5.1.4.1.1.78.5",    // Visual acuity measurements
            "1.2.840.10008.5.1.4.1.1.78.6",    // Spectacle prescription report
            "1.2.840.10008.5.1.4.1.1.78.7",    // Ophthalmic axial measurements
            "1.2.840.10008.5.1.4.1.1.78.8",    // Intraocular lens calculations
            "1.2.840.10008.5.1.4.1.1.79.1",    // Macular grid thickness and volume report
            "1.2.840.10008.5.1.4.1.1.80.1",    // Visual field static perimetry measurements
        };

        // Presentation states reference other images rather than being an original;
        // never a diagnostic image in their own right.
        public static readonly IReadOnlyList<string> CompanionStorageSopClassUids = new[]
        {
            "1.2.840.10008.5.1.4.1.1.11.1",  // Grayscale Softcopy Presentation State
            "1.2.840.10008.5.1.4.1.1.11.2",  // Color Softcopy Presentation State
            "1.2.840.10008.5.1.4.1.1.11.3",  // Pseudo-Color Softcopy Presentation State
            "1.2.840.10008.5.1.4.1.1.11.4",  // Blending Softcopy Presentation State
            "1.2.840.10008.5.1.4.1.1.11.5",  // XA/XRF Grayscale Softcopy Presentation State
            "1.2.840.10008.5.1.4.1.1.11.6",  // Grayscale Planar MPR Volumetric Presentation State
            "1.2.840.10008.5.1.4.1.1.11.7",  // Compositing Planar MPR Volumetric Presentation State
            "1.2.840.10008.5.1.4.1.1.11.8",  // Advanced Blending Presentation State
            "1.2.840.10008.5.1.4.1.1.11.9",  // Volume Rendering Volumetric Presentation State
            "1.2.840.10008.5.1.4.1.1.11.10", // Segmented Volume Rendering Volumetric Presentation State
            "1.2.840.10008.5.1.4.1.1.11.11", // Multiple Volume Rendering Volumetric Presentation State
            "1.2.840.10008.5.1.4.1.1.11.12", // Variable Modality LUT Softcopy Presentation State
        };

        private static readonly HashSet<string> SupplementalStorageSopClassUidSet =
            new HashSet<string>(SupplementalStorageSopClassUids, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> CompanionStorageSopClassUidSet =
            new HashSet<string>(CompanionStorageSopClassUids, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> NonPixelOriginalStorageSopClassUidSet =
            new HashSet<string>(NonPixelOriginalStorageSopClassUids, StringComparer.OrdinalIgnoreCase);
    }
}
