using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>What the settings page's HEYEX import reads of a series beyond its index fields.</summary>
    public sealed partial class HeyexSeriesIndexEntry
    {
        /// <summary>True when the series names its patient (an ID or a surname).</summary>
        public bool IdentityKnown
        {
            get { return !string.IsNullOrWhiteSpace(PatientId) || !string.IsNullOrWhiteSpace(Surname); }
        }

        /// <summary>The patient as the page names them: "Surname, Given name" (empty when unknown).</summary>
        public string Patient
        {
            get
            {
                string surname = (Surname ?? string.Empty).Trim();
                string given = (GivenName ?? string.Empty).Trim();
                return surname.Length > 0 && given.Length > 0 ? surname + ", " + given : surname + given;
            }
        }

        /// <summary>The folder the series lives in (its patient folder, or its ImagePool folder).</summary>
        public string FolderPath
        {
            get { return FolderName; }
        }

        /// <summary>When the scan was started: its exam time (UTC ticks; 0 when unknown).</summary>
        public long StartTime
        {
            get { return ExamUtcTicks; }
        }

        /// <summary>The images in the scan's image buffer: its B-scans as indexed.</summary>
        public int BufImg
        {
            get { return BscanCount; }
        }

        /// <summary>The images in the scan's reference buffer; -1 when the index does not count them.</summary>
        public int BufRef
        {
            get { return -1; }
        }

        /// <summary>1 when the scan has images, else 0.</summary>
        public int ImagePresent
        {
            get { return BscanCount > 0 ? 1 : 0; }
        }

        /// <summary>1 when the scan's reference image is known to be there; the index does not record it, so 0.</summary>
        public int ReferencePresent
        {
            get { return 0; }
        }

        /// <summary>True when the import found the scan's birth date does not match the patient it is filed under.</summary>
        public bool DobMismatch { get; set; }

        /// <summary>Why the birth dates did not match (for the page's sentence); null when they did.</summary>
        public string DobMismatchReason { get; set; }
    }
}
