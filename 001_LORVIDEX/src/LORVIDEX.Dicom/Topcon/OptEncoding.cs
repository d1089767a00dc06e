namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>How the OPT writer encodes the B-scan frames.</summary>
    public enum OptEncoding
    {
        JpegBaseline,
        Lossless,
        Raw
    }
}
