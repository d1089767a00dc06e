namespace AlbeRo.Entities
{
    public partial class OctFrameMetadata
    {
        private string mSopInstanceUid;

        /// <summary>The frame's own SOP instance UID, when the OCT is stored one instance per frame; empty otherwise.</summary>
        public string SopInstanceUID
        {
            get { return mSopInstanceUid ?? string.Empty; }
            set { mSopInstanceUid = value; }
        }
    }
}
