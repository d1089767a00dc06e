namespace LORVIDEX.Core.OptosAdvance
{
    public sealed partial class OptosAdvanceVisitBrowseRow
    {
        /// <summary>The key a visit's cloud evidence is logged under: its study's instance UID.</summary>
        public string EvidenceKey => Visit.StudyInstanceUid;
    }
}
