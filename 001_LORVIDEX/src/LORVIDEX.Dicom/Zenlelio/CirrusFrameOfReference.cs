/*
 * Gathers per-object conversion outcomes into one result that can count them, list written output
 * files and write itself as a JSON manifest. Each CirrusObjectReport is filled in separately and
 * added to the result's Objects list. ToManifestJson then writes every report in list order, using
 * Q for each string value. CirrusConvertException carries a reason code and detail text for a
 * failed conversion.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Dicom.Zenlelio;

/// <summary>
/// Plain mutable record. The manifest writes only some of these fields: Kind,
/// SourceCodestreamBytes, ElapsedMs, DecodeMs and EncodeMs are never written to it.
/// </summary>
public sealed class CirrusObjectReport
{
    public string? SourceFilePrefix { get; set; }
    public string? Role { get; set; }
    public string? Kind { get; set; }
    public CirrusObjectOutcome Outcome { get; set; }
    public CirrusConvertReason Reason { get; set; }
    public string? Detail { get; set; }
    public string? OutputFileName { get; set; }
    public string? SopClassUid { get; set; }
    public string? SopInstanceUid { get; set; }
    public string? SeriesInstanceUid { get; set; }
    public string? TransferSyntaxUid { get; set; }
    public bool Lossy { get; set; }
    public int Frames { get; set; }
    public int Rows { get; set; }
    public int Columns { get; set; }
    public long SourceBytes { get; set; }
    public long SourceCodestreamBytes { get; set; }
    public long OutputBytes { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>Wall time spent decoding the source volume.</summary>
    public long DecodeMs { get; set; }
    /// <summary>Wall time spent encoding the DICOM pixel data.</summary>
    public long EncodeMs { get; set; }
    public CirrusFrameLocationConfidence FrameLocation { get; set; }
    public string? FrameLocationNote { get; set; }
}

public sealed class CirrusConversionResult
{
    /// <summary>
    /// The lists are created here and have no setters, so callers fill them in place. They are
    /// never null.
    /// </summary>
    public CirrusConversionResult()
    {
        Objects = new List<CirrusObjectReport>();
        SidecarFiles = new List<string>();
        Flags = new List<string>();
    }

    public string? StudyInstanceUid { get; set; }
    public List<CirrusObjectReport> Objects { get; }
    public List<string> SidecarFiles { get; }
    public List<string> Flags { get; }
    public long ElapsedMs { get; set; }

    /// <summary>
    /// Both counts walk the whole Objects list on every read, so they always match its current
    /// contents.
    /// </summary>
    public int WrittenCount => Count(CirrusObjectOutcome.Written);
    public int FailedCount => Count(CirrusObjectOutcome.Failed);

    /// <summary>
    /// Lazy iterator over Objects, so it shows the list as it is when enumerated. A report marked
    /// Written with no OutputFileName is skipped.
    /// </summary>
    public IEnumerable<string> OutputFileNames
    {
        get
        {
            foreach (CirrusObjectReport report in Objects)
            {
                if (report.Outcome == CirrusObjectOutcome.Written && report.OutputFileName != null)
                {
                    yield return report.OutputFileName;
                }
            }
        }
    }

    private int Count(CirrusObjectOutcome outcome)
    {
        int n = 0;
        foreach (CirrusObjectReport report in Objects)
        {
            if (report.Outcome == outcome)
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Builds the JSON by hand with a fixed field order. Numbers use the invariant culture, so a
    /// locale cannot add group or decimal separators, and enums are written by name as strings. The
    /// result's own ElapsedMs is not written. With no objects, the array is written as "[\n  ]".
    /// </summary>
    public string ToManifestJson()
    {
        var sb = new System.Text.StringBuilder(2048);
        sb.Append("{\n  \"version\": \"1.0\",\n  \"source\": \"ZENLELIO CIRRUS archive\",\n");
        sb.Append("  \"writer\": ").Append(Q(CirrusDicomUids.WriterVersion)).Append(",\n");
        sb.Append("  \"studyUid\": ").Append(Q(StudyInstanceUid)).Append(",\n");
        sb.Append("  \"flags\": [");
        for (int i = 0; i < Flags.Count; i++)
        {
            // The separator is written before every item except the first, so there is no trailing
            // comma. An empty list gives "[]".
            sb.Append(i == 0 ? string.Empty : ", ").Append(Q(Flags[i]));
        }
        sb.Append("],\n  \"sidecars\": [");
        for (int i = 0; i < SidecarFiles.Count; i++)
        {
            sb.Append(i == 0 ? string.Empty : ", ").Append(Q(SidecarFiles[i]));
        }
        sb.Append("],\n  \"objects\": [\n");
        for (int i = 0; i < Objects.Count; i++)
        {
            CirrusObjectReport r = Objects[i];
            sb.Append("    {");
            sb.Append("\"file\": ").Append(Q(r.SourceFilePrefix));
            sb.Append(", \"role\": ").Append(Q(r.Role));
            sb.Append(", \"outcome\": ").Append(Q(r.Outcome.ToString()));
            sb.Append(", \"reason\": ").Append(Q(r.Reason.ToString()));
            sb.Append(", \"detail\": ").Append(Q(r.Detail));
            sb.Append(", \"output\": ").Append(Q(r.OutputFileName));
            sb.Append(", \"sopClass\": ").Append(Q(r.SopClassUid));
            sb.Append(", \"sop\": ").Append(Q(r.SopInstanceUid));
            sb.Append(", \"series\": ").Append(Q(r.SeriesInstanceUid));
            sb.Append(", \"transferSyntax\": ").Append(Q(r.TransferSyntaxUid));
            sb.Append(", \"lossy\": ").Append(r.Lossy ? "true" : "false");
            sb.Append(", \"frames\": ").Append(r.Frames.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(", \"rows\": ").Append(r.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(", \"columns\": ").Append(r.Columns.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(", \"sourceBytes\": ").Append(r.SourceBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(", \"outputBytes\": ").Append(r.OutputBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(", \"frameLocation\": ").Append(Q(r.FrameLocation.ToString()));
            sb.Append(", \"frameLocationNote\": ").Append(Q(r.FrameLocationNote));
            // The last object closes without a comma so the array stays valid JSON.
            sb.Append(i == Objects.Count - 1 ? "}\n" : "},\n");
        }
        sb.Append("  ]\n}");
        return sb.ToString();
    }

    internal static string Q(string? value)
    {
        if (value == null)
        {
            return "null";
        }
        var sb = new System.Text.StringBuilder(value.Length + 2);
        sb.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.Append('"').ToString();
    }
}

/// <summary>
/// The message joins the reason's name and the detail, as "Reason: detail". Reason and Detail are
/// also kept as separate properties, so handlers can read them without parsing the message.
/// </summary>
public sealed class CirrusConvertException : Exception
{
    public CirrusConvertException(CirrusConvertReason reason, string detail)
        : base(reason + ": " + detail)
    {
        Reason = reason;
        Detail = detail;
    }

    public CirrusConvertReason Reason { get; }
    public string Detail { get; }
}
