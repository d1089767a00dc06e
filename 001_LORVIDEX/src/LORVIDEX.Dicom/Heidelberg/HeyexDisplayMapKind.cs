namespace LORVIDEX.Dicom.Heidelberg
{
    /// <summary>How HEYEX's raw OCT intensities are mapped to display grey levels.</summary>
    public enum HeyexDisplayMapKind
    {
        Log,
        Linear
    }
}
