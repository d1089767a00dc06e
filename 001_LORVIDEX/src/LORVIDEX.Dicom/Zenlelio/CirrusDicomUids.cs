using System;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Zenlelio;

public static class CirrusDicomUids
{
    public const string SeedPrefix = "LORVIDEX-CIRRUS";
    public const string WriterVersion = "cirrus-writer-1";

    public const int KindStudy = 31;
    public const int KindFrameOfReference = 32;
    public const int KindOptSeries = 33;
    public const int KindOpSeries = 34;
    public const int KindSopInstance = 35;
    public const int KindDimensionOrganization = 36;
    public const int KindPachymetryMapSeries = 37;
    public const int KindPachymetryMapSop = 38;
    public const int KindDiscPageSeries = 39;
    public const int KindDiscPageSop = 40;

    // The MRN, name and birth date form one stable subject key. When a Patient ID
    // is present, two different MRNs get two patients while two different names
    // under one MRN do not.
    public static string PatientKey(string? patientId, string? patientName, string? birthDate)
    {
        string id = (patientId ?? string.Empty).Trim();
        if (id.Length > 0)
        {
            return "id:" + id.ToUpperInvariant() + "|" + (birthDate ?? string.Empty).Trim();
        }
        return "n:" + (patientName ?? string.Empty).Trim().ToUpperInvariant() + "|" + (birthDate ?? string.Empty).Trim();
    }

    // The Zenlelio study number plus patient plus acquisition day: stable across
    // re-bakes, and two scans of one eye on different days never share a study.
    public static string StudyInstanceUid(string zenlelioStudyUid, string patientKey, string acquisitionDay)
        => TopconDicomUids.Derive(KindStudy, Seed("study", zenlelioStudyUid, patientKey, acquisitionDay));

    public static string FrameOfReferenceUid(string zenlelioSeriesUid, string patientKey)
        => TopconDicomUids.Derive(KindFrameOfReference, Seed("for", zenlelioSeriesUid, patientKey));

    public static string OptSeriesInstanceUid(string zenlelioSeriesUid, string zenlelioSopUid, string patientKey)
        => TopconDicomUids.Derive(KindOptSeries, Seed("opt-series", zenlelioSeriesUid, zenlelioSopUid, patientKey));

    public static string OpSeriesInstanceUid(string zenlelioSeriesUid, string zenlelioSopUid, string patientKey)
        => TopconDicomUids.Derive(KindOpSeries, Seed("op-series", zenlelioSeriesUid, zenlelioSopUid, patientKey));

    // The source file hash is part of the seed so a re-bake of changed source
    // bytes mints a new instance instead of overwriting.
    public static string SopInstanceUid(string zenlelioSopUid, string sourceFileSha256, string pixelMode)
    {
        if (string.IsNullOrEmpty(sourceFileSha256))
        {
            throw new ArgumentException("The source file hash is required for a deterministic SOP UID.", nameof(sourceFileSha256));
        }
        return TopconDicomUids.Derive(KindSopInstance, Seed("sop", zenlelioSopUid, sourceFileSha256.ToLowerInvariant(), WriterVersion, pixelMode));
    }

    // Every analysis build for one analysis series, patient and map kind gets the
    // same Series Instance UID, while each rebuild changes the SOP hashes, so a
    // corrected build is stored beside the one it replaces.
    public static string PachymetryMapSeriesUid(string zenlelioAnalysisSeriesUid, string patientKey, string? mapKind)
    {
        return TopconDicomUids.Derive(KindPachymetryMapSeries, Seed("pachy-map-series", zenlelioAnalysisSeriesUid, patientKey, mapKind ?? string.Empty));
    }

    public static string PachymetryMapSopUid(string headerSha256, string zenlelioNumbersSha256, string drawingVersion)
    {
        if (string.IsNullOrEmpty(headerSha256))
        {
            throw new ArgumentException("The header hash is required.", nameof(headerSha256));
        }
        if (string.IsNullOrEmpty(zenlelioNumbersSha256))
        {
            throw new ArgumentException("The numbers hash is required.", nameof(zenlelioNumbersSha256));
        }
        // Both the header and the numbers drive the drawing, so both must be in the
        // SOP UID - otherwise a numbers-only rebuild would overwrite in place and
        // leave two datasets claiming one SOP UID with different content.
        return TopconDicomUids.Derive(KindPachymetryMapSop, Seed("pachy-map-sop-2", headerSha256.ToLowerInvariant(), zenlelioNumbersSha256.ToLowerInvariant(), WriterVersion, drawingVersion));
    }

    public static string DiscPageSeriesUid(string zenlelioAnalysisSeriesKey, string patientKey)
    {
        return TopconDicomUids.Derive(KindDiscPageSeries, Seed("disc-page-series", zenlelioAnalysisSeriesKey, patientKey));
    }

    public static string DiscPageSopUid(string headerSha256, string zenlelioNumbersSha256, string drawingVersion)
    {
        if (string.IsNullOrEmpty(headerSha256))
        {
            throw new ArgumentException("The header hash is required.", nameof(headerSha256));
        }
        if (string.IsNullOrEmpty(zenlelioNumbersSha256))
        {
            throw new ArgumentException("The numbers hash is required.", nameof(zenlelioNumbersSha256));
        }
        return TopconDicomUids.Derive(KindDiscPageSop, Seed("disc-page-sop-1", headerSha256.ToLowerInvariant(), zenlelioNumbersSha256.ToLowerInvariant(), WriterVersion, drawingVersion));
    }

    public static string DimensionOrganizationUid(string sopInstanceUid)
        => TopconDicomUids.Derive(KindDimensionOrganization, Seed("dim", sopInstanceUid));

    private static string Seed(params string[] parts)
    {
        return SeedPrefix + "|" + string.Join("|", Array.ConvertAll(parts, p => (p ?? string.Empty).Trim()));
    }
}
