using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    public static class CloudPresenceCheck
    {
        public const string CStoreSourceKind = "dicom-c-store";
        public const string WorkingReceiveSourceKind = "working-dicom-receive";

        // Only a DICOM C-STORE receive is checked against the cloud at receive time,
        // and only when the check is not deferred to the save pass.
        public static bool ShouldRunAtReceive(string sourceKind, bool deferToSavePass)
        {
            return !deferToSavePass && IsCStore(sourceKind);
        }

        // A SOP-only match is ambiguous when any candidate row's recorded content hash
        // is missing or differs from the incoming instance's hash, or when the incoming
        // hash itself is missing.
        public static bool IsSopOnlyMatchAmbiguous(IEnumerable<string> sopRowContentHashes, string incomingContentSha256)
        {
            if (sopRowContentHashes == null)
            {
                return false;
            }
            var incoming = (incomingContentSha256 ?? string.Empty).Trim();
            foreach (var candidate in sopRowContentHashes)
            {
                var stored = (candidate ?? string.Empty).Trim();
                if (stored.Length == 0 || incoming.Length == 0 ||
                    !string.Equals(stored, incoming, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // A working-file receive whose file is named for the existing row's own instance
        // id, where that row is a C-STORE save with no app image id and no durable cloud
        // original.
        public static bool IsUnsavedCStoreReceive(string incomingSourceKind, string existingRecordSourceKind, bool existingRecordHasAppImageId, bool existingRecordCloudOriginalDurable, string workingFileName, string existingRecordInternalInstanceId)
        {
            if (!string.Equals(incomingSourceKind, WorkingReceiveSourceKind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!IsNamedByInternalInstanceId(workingFileName, existingRecordInternalInstanceId))
            {
                return false;
            }
            return IsCStore(existingRecordSourceKind) && !existingRecordHasAppImageId && !existingRecordCloudOriginalDurable;
        }

        // True when the file's bare name (directory and a ".dcm" extension ignored) is
        // the row's own instance id.
        public static bool IsNamedByInternalInstanceId(string workingFileName, string internalInstanceId)
        {
            if (string.IsNullOrWhiteSpace(workingFileName) || string.IsNullOrWhiteSpace(internalInstanceId))
            {
                return false;
            }
            var file = workingFileName.Trim();
            var slash = Math.Max(file.LastIndexOf('\\'), file.LastIndexOf('/'));
            if (slash >= 0)
            {
                file = file.Substring(slash + 1);
            }
            if (file.EndsWith(".dcm", StringComparison.OrdinalIgnoreCase))
            {
                file = file.Substring(0, file.Length - 4);
            }
            return string.Equals(file, internalInstanceId.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCStore(string sourceKind)
        {
            return string.Equals(sourceKind?.Trim(), CStoreSourceKind, StringComparison.OrdinalIgnoreCase);
        }
    }
}
