using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace AlbeRo.Classes
{
    /// <summary>What the settings page's DICOM section asks of the settings: this PC's addresses, the DICOMweb calls, a retained object and the remote SCP sources.</summary>
    public static partial class ConfigService
    {
        /// <summary>This PC's first IPv4 and first IPv6 address (from <see cref="GetLocalIpAddresses"/>).</summary>
        public sealed class LocalIpAddresses
        {
            public string Ipv4 { get; set; }
            public string Ipv6 { get; set; }

            public static implicit operator LocalIpAddresses(List<string> addresses)
            {
                List<IPAddress> parsed = (addresses ?? new List<string>())
                    .Select(text => IPAddress.TryParse(text, out IPAddress address) ? address : null)
                    .Where(address => address != null)
                    .ToList();
                return new LocalIpAddresses
                {
                    Ipv4 = parsed.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString(),
                    Ipv6 = parsed.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)?.ToString()
                };
            }
        }

        /// <summary>A QIDO-RS study search of the settings page's DICOMweb panel (DicomWebClientService).</summary>
        public static Task<DicomWebStudySearchResponse> SearchDicomWebStudiesForWizard(DicomWebStudySearchCriteria criteria)
        {
            return DicomWebClientService.Instance.SearchStudiesAsync(criteria);
        }

        /// <summary>A WADO-RS retrieve of one instance into the local store (DicomWebClientService).</summary>
        public static Task<DicomWebRetrieveInstanceResponse> RetrieveDicomWebInstance(DicomWebRetrieveInstanceCriteria criteria)
        {
            return DicomWebClientService.Instance.RetrieveInstanceAsync(criteria);
        }

        /// <summary>
        /// Saves a remote SCP source from the settings page's editor into the remote AE registry (the entry of that AE title is
        /// updated, keeping what it observed and how it is used; a new one is allowed verification, query and retrieve) and
        /// hands back what was saved.
        /// </summary>
        public static RemoteDicomScpSource SaveRegisteredRemoteDicomScpSource(RemoteDicomScpSource source)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.RemoteCalledAeTitle) || string.IsNullOrWhiteSpace(source.Host) || source.Port < 1 || source.Port > 65535)
            {
                throw new ArgumentException("The remote source needs an AE title, a host and a port from 1 to 65535.");
            }

            string aeTitle = source.RemoteCalledAeTitle.Trim();
            Entities.DicomRemoteApplicationEntity entity = GetRegisteredDicomRemoteApplicationEntity(aeTitle) ?? new Entities.DicomRemoteApplicationEntity
            {
                FriendlyName = aeTitle,
                IsEnabled = true,
                AllowedServices = new List<string> { "verification", "remote-query", "remote-retrieve" },
                Direction = "bidirectional",
                SourceRole = "pacs",
                PreferredQueryModels = new List<string> { "study-root" },
                SetupStatus = "needs-validation"
            };
            entity.ProfileId = string.IsNullOrWhiteSpace(source.SourceId) ? entity.ProfileId : source.SourceId.Trim();
            entity.AETitle = aeTitle;
            entity.Host = source.Host.Trim();
            entity.Port = source.Port;
            entity.RetrieveAcceptPolicy = string.IsNullOrWhiteSpace(source.RetrieveAcceptPolicy) ? entity.RetrieveAcceptPolicy ?? "manual" : source.RetrieveAcceptPolicy;
            UpsertRegisteredDicomRemoteApplicationEntity(entity, aeTitle);
            source.SourceId = entity.ProfileId ?? aeTitle;
            return source;
        }

        /// <summary>The bytes of the retained file the local index holds for a SOP instance; null when none is kept or it cannot be read.</summary>
        public static byte[] ReadRegisteredDicomObjectDataset(string sopInstanceUid)
        {
            if (string.IsNullOrWhiteSpace(sopInstanceUid))
            {
                return null;
            }

            try
            {
                LocalDicomIndexRecord record = Task.Run(() => LocalDicomIndexStore.Instance.TryGetInstanceAsync(sopInstanceUid)).GetAwaiter().GetResult();
                return record == null || string.IsNullOrWhiteSpace(record.FilePath) || !File.Exists(record.FilePath)
                    ? null
                    : File.ReadAllBytes(record.FilePath);
            }
            catch (Exception ex)
            {
                LogException("ReadRegisteredDicomObjectDataset failed for " + sopInstanceUid, ex);
                return null;
            }
        }
    }
}
