namespace AlbeRo.Classes
{
    /// <summary>What a cloud image can be exported as when it has no DICOM of its own.</summary>
    internal enum VirtualDicomExportIdentityStatus
    {
        /// <summary>Not exportable as DICOM; the identity carries the reason.</summary>
        Unsupported,
        /// <summary>A bitmap wrapped as Secondary Capture.</summary>
        GeneratedBitmapCandidate,
        /// <summary>A PDF wrapped as Encapsulated PDF.</summary>
        EncapsulatedPdfCandidate,
        /// <summary>A PDF whose export is left for later.</summary>
        PdfDeferred
    }
}
