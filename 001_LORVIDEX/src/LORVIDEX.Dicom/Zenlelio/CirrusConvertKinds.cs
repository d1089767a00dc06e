namespace LORVIDEX.Dicom.Zenlelio;

/// <summary>Why a CIRRUS object was not converted (None when it was).</summary>
public enum CirrusConvertReason
{
    None,
    UnknownRole,
    NotUploadedRole,
    RawLinePairsDisabled,
    StubPayload,
    HeaderUnreadable,
    NoPixelData,
    FrameUnreadable,
    FrameDecodeFailed,
    FrameCountMismatch,
    FrameGeometryMismatch,
    NotGray8,
    LayoutUnsupported,
    LayoutPathologyRefused,
    SourceLossyStateInconsistent,
    EncodeFailed,
    EncodedNotSingleComponent,
    LosslessRoundTripMismatch,
    IoError,
    InternalError
}

/// <summary>What became of one CIRRUS object in a conversion.</summary>
public enum CirrusObjectOutcome
{
    Written,
    /// <summary>The connector's name for Written: one outcome.</summary>
    Converted = Written,
    Skipped,
    Stub,
    Failed
}

/// <summary>The acquisition pattern of an OCT object, as its frames are laid out.</summary>
public enum CirrusScanPattern
{
    Unsupported,
    Cube,
    RasterTopFirst,
    RasterBottomFirst,
    HdLinePair,
    RawLinePair
}

/// <summary>How sure the writer is of where each OCT frame lies on the fundus image.</summary>
public enum CirrusFrameLocationConfidence
{
    None,
    Omitted,
    Approximate,
    Likely,
    Precise
}

/// <summary>How OCT pixel planes are written: as stored, or transposed losslessly to B-scan order.</summary>
public enum CirrusOctPixelMode
{
    PreservePlane,
    TransposeLossless
}

/// <summary>Hands the writer one source frame's JPEG 2000 codestream at a time, by stored index.</summary>
public delegate byte[] CirrusFrameSource(int index);
