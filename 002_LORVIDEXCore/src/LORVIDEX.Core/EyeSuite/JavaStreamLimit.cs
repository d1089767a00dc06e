namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// Which budget the decoder hit.
    /// </summary>
    public enum JavaStreamLimit
    {
        None = 0,


        Depth,

        Budget,

        Stack
    }
}
