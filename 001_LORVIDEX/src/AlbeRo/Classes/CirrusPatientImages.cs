/*
 * Carries a patient id, a read status and that patient's image facts in get-only properties set
 * once by the internal constructor.
 */
using System;
using System.Collections.Generic;
using LORVIDEX.Core.ImageNet5;

namespace AlbeRo.Classes
{
    // The image list for one patient plus the status of that read.
    internal sealed class CirrusPatientImages
    {
        internal CirrusPatientImages(
            CirrusPatientImagesStatus status,
            Guid patientId,
            List<CloudImageFact> images)
        {
            Status = status;
            PatientId = patientId;
            // A null list is replaced with a new empty one, so Images is never null and callers
            // can enumerate it without checking.
            Images = images ?? new List<CloudImageFact>();
        }

        internal CirrusPatientImagesStatus Status { get; }
        internal Guid PatientId { get; }
        /// <summary>
        /// Only the reference is fixed; the list's contents can still be changed.
        /// </summary>
        internal List<CloudImageFact> Images { get; }
    }
}
