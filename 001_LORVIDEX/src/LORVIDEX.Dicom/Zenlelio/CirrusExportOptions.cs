using System;

namespace LORVIDEX.Dicom.Zenlelio;

public sealed class CirrusExportOptions
{
    public static CirrusExportOptions Default => new CirrusExportOptions();

    public CirrusOctPixelMode OctPixelMode { get; set; }

    /// <summary>
    /// Whether each encapsulated frame is decoded back and compared sample for
    /// sample with the native decode.
    /// </summary>
    public bool VerifyLosslessRoundTrip { get; set; }

    /// <summary>
    /// Station name; null/empty omits it.
    /// </summary>
    public string? StationName { get; set; }

    public bool IncludeRawLinePairs { get; set; } = true;
    public bool WriteFrameLocations { get; set; } = true;
    public bool WriteAnalysisSidecars { get; set; } = true;

    /// <summary>
    /// Decode frames with this many concurrent readers (1..16).
    /// </summary>
    public int MaxParallelFrames { get; set; } = 1;

    /// <summary>Optional progress callback.</summary>
    public Action<int>? FrameWritten { get; set; }

    internal void Validate()
    {
        if (MaxParallelFrames < 1 || MaxParallelFrames > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxParallelFrames), MaxParallelFrames, "MaxParallelFrames must be 1..16.");
        }
    }
}
