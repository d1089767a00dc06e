namespace AlbeRo
{
    /// <summary>The pages the gallery lays over itself.</summary>
    public static class Pages
    {
        /// <summary>Keys of overlay pages in the page collection; negative, so they never meet a print page's number.</summary>
        public enum OverlayPages
        {
            CompareAndReconcilePatientPage = -1
        }
    }
}
