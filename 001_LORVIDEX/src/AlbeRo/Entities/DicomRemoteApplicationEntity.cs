using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeRo.Classes;

namespace AlbeRo.Entities
{
    /// <summary>
    /// A registered remote DICOM application entity (PACS, modality or peer) that this computer may query, retrieve from or verify.
    /// </summary>
    public partial class DicomRemoteApplicationEntity
    {
        public string ProfileId { get; set; }
        public string FriendlyName { get; set; }
        public string AETitle { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsMarkedOffline { get; set; }
        public bool UseTls { get; set; }
        public bool RequireAeAllowlist { get; set; }
        /// <summary>Service tokens such as "verification", "remote-query", "remote-retrieve", "remote-mwl", "storage-commitment-callback".</summary>
        public List<string> AllowedServices { get; set; }
        public string RetrieveAcceptPolicy { get; set; }
        public string StorageCommitmentDurabilityPolicy { get; set; }
        public string LastVerificationStatus { get; set; }
        public string LastVerificationDetail { get; set; }
        public string LastVerificationAt { get; set; }
        public string Notes { get; set; }

        /// <summary>C-ECHO to this entity through the app's shared outbound verification service.</summary>
        internal Task<RemoteDicomVerificationResponse> VerifyConnectivityAsync()
        {
            return RemoteDicomQueryRetrieveService.Instance.VerifyAsync(new RemoteDicomVerificationCriteria
            {
                Source = this,
                AuditSource = "ConfigPage.remote-scu-verify"
            });
        }
    }
}
