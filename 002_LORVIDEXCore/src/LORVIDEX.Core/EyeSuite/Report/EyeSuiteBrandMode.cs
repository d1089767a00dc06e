namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The recreated-footer brand choice.
    /// </summary>
    public enum EyeSuiteBrandMode
    {
        None,

        RecreatedNotice
    }
}
