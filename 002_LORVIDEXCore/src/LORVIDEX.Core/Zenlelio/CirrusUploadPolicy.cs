/*
 * Decides from a file's facts and role whether it goes into an upload bundle: a stub never does,
 * the eight listed imaging roles always do, and an Unknown role does only when its kind is Photo.
 * SkipReason labels a file with a short reason string, and IsOct flags OCT frame files.
 */
namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Which members go into an upload bundle, and why the others are skipped.
    /// </summary>
    public static class CirrusUploadPolicy
    {
        public static bool IsUploaded(CirrusFileFacts facts, CirrusRole role)
        {
            if (facts == null || facts.IsStub)
            {
                return false;
            }
            switch (role)
            {
                case CirrusRole.Cube:
                case CirrusRole.AngioCube:
                case CirrusRole.HdLinePair:
                case CirrusRole.RawLinePair:
                case CirrusRole.LsoFundus:
                case CirrusRole.FundusImage:
                case CirrusRole.EnFace:
                case CirrusRole.Raster:
                    return true;
                // An unrecognised role still uploads when the file's own kind shows it is a photo.
                case CirrusRole.Unknown:
                    return facts.Kind == CirrusSopKind.Photo;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does not consult IsUploaded: a stub wins over any role, and every role except the two
        /// named, including uploaded ones, yields "unknown-object"; null facts fall through to the
        /// role.
        /// </summary>
        public static string SkipReason(CirrusFileFacts facts, CirrusRole role)
        {
            if (facts != null && facts.IsStub)
            {
                return "stub";
            }
            switch (role)
            {
                case CirrusRole.NoiseFrame:
                    return "noise-frame";
                case CirrusRole.IrisImage:
                    return "iris-camera";
                default:
                    return "unknown-object";
            }
        }

        public static bool IsOct(CirrusFileFacts facts)
        {
            return facts != null && facts.Kind == CirrusSopKind.OctFrames;
        }
    }
}
