namespace LORVIDEX.Dicom.Zenlelio;

/// <summary>
/// Per-frame scan-plan location lines, with the confidence of their derivation.
/// </summary>
public sealed class CirrusFrameLocationPlan
{
    public CirrusFrameLocationConfidence Confidence { get; set; }
    public string? Reason { get; set; }

    /// <summary>
    /// Frame line pairs in STORED pixel coordinates. Null when no derivation was
    /// sound.
    /// </summary>
    public float[][]? StoredFrameLines { get; set; }

    public bool HasLines => StoredFrameLines != null && Confidence != CirrusFrameLocationConfidence.None;

    public static CirrusFrameLocationPlan Omit(string reason) =>
        new CirrusFrameLocationPlan { Confidence = CirrusFrameLocationConfidence.Omitted, Reason = reason };
}
