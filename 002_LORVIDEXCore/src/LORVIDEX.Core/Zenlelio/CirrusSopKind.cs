namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The kind of object the device wrote, as read from its SOP class.
    /// </summary>
    public enum CirrusSopKind
    {
        Unknown,
        OctFrames,
        Photo,
        Analysis
    }
}
