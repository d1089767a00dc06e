using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The resume decision for one image row, from its already-probed inputs.
    /// </summary>
    public static class UnsentImageResume
    {
        /// <summary>Outcome tag for a resumed cloud send.</summary>
        public const string ResumeOutcome = "retained-unsent-resume";

        /// <summary>Outcome tag for a row that waits for a later pass.</summary>
        public const string WaitOutcome = "retained-unsent-wait";

        /// <summary>
        /// queueRecordExists carries three states: false when a Pending record for the image is
        /// confirmed absent, true when one is confirmed present, and null when the record cannot be
        /// probed at all, in which case the row waits for a later pass.
        /// </summary>
        public static UnsentImageVerdict Decide(bool rowHasAppImageId, bool cloudOriginalConfirmed, bool unsentSaveMarked, bool otherSaveRunning, bool? queueRecordExists)
        {
            if (!rowHasAppImageId || cloudOriginalConfirmed || !unsentSaveMarked)
            {
                return UnsentImageVerdict.Skip;
            }
            if (otherSaveRunning)
            {
                return UnsentImageVerdict.Wait;
            }
            if (!queueRecordExists.HasValue)
            {
                return UnsentImageVerdict.Wait;
            }
            return queueRecordExists.Value ? UnsentImageVerdict.Skip : UnsentImageVerdict.Resume;
        }

        /// <summary>
        /// The unsaved-folder record names a retained image's original could sit under, flat record
        /// first, then the subfolder records.
        /// </summary>
        public static IReadOnlyList<string> UnsavedFolderRecordNames(Guid imageId)
        {
            string flat = imageId.ToString("D") + ".SER";
            return new[] { flat, "handled-in-cloud\\" + flat, "legacy-unstamped\\unsaved-" + flat, "legacy-unstamped\\uploading-" + flat, "parked-already-in-cloud\\unsaved-" + flat, "parked-already-in-cloud\\uploading-" + flat };
        }

        /// <summary>The uploading-folder record names for an image: the flat record only.</summary>
        public static IReadOnlyList<string> UploadingFolderRecordNames(Guid imageId)
        {
            return new[] { imageId.ToString("D") + ".SER" };
        }
    }
}
