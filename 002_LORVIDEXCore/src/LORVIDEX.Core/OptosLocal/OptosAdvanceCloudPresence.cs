using System.Security.Cryptography;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>Whether each received visit is already in the cloud, exam by exam.</summary>
    public enum OptosAdvanceCloudPresence
    {
        /// <summary>No answer yet this session.</summary>
        Unknown,

        /// <summary>Being asked now.</summary>
        Checking,

        /// <summary>Everything the imported copy names is in the cloud.</summary>
        Present,

        /// <summary>Part of it is in the cloud.</summary>
        Partial,

        /// <summary>The cloud answered and does not hold this examination's pictures.</summary>
        Absent,

        /// <summary>There is no Medical Record Number to ask with. A gap in what is known about the exam, not the server being wrong.</summary>
        NoMrn,

        /// <summary>The cloud answered and has no patient by that Medical Record Number.</summary>
        PatientNotFound,

        /// <summary>More than one patient carries it, so the answer cannot be read as "the cloud is missing the pictures".</summary>
        PatientAmbiguous,

        /// <summary>The cloud could not be asked. A dropped connection says nothing about whether the cloud holds the pictures.</summary>
        Failed
    }
}
