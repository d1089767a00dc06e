namespace AlbeRo.Classes
{
    /// <summary>The keys the CIRRUS section remembers its typed values under.</summary>
    internal static class CirrusUploadKeys
    {
        /// <summary>The CIRRUS store folder typed on the settings page.</summary>
        public const string StoreFolder = "cirrusstorefolder";
    }
}
