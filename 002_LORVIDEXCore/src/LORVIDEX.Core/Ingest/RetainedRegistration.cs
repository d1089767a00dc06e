using LORVIDEX.Core.Identity;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Rules for the rows the local DICOM store keeps registered.
    /// </summary>
    public static class RetainedRegistration
    {
        /// <summary>
        /// True when the SOP Instance UID is a well-formed UI value (<see cref="SopUid.IsConformant"/>) whose
        /// components also carry no leading zero, as DICOM PS3.5 section 9.1 requires.
        /// </summary>
        public static bool IsStructurallyConformantSopInstanceUid(string sopInstanceUid)
        {
            if (!SopUid.IsConformant(sopInstanceUid)) return false;
            foreach (string component in SopUid.Normalize(sopInstanceUid).Split('.'))
                if (component.Length > 1 && component[0] == '0') return false;
            return true;
        }
    }
}
