using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>
    /// The closed vocabulary for WHY a listed study never came, shared by every place that reports it. A count
    /// whose reason the vocabulary does not know is still described, under a generic line.
    /// </summary>
    public static class TransferReasons
    {
        public const string FileMissing = "fileMissing";
        public const string NoPatientIdentity = "noPatientIdentity";
        public const string IdentityMismatch = "identityMismatch";
        public const string NotAnImage = "notAnImage";
        public const string OutsideWindow = "outsideWindow";
        public const string OwnedByOtherLane = "ownedByOtherLane";
        public const string ArchiveFolderNotSet = "archiveFolderNotSet";
        public const string ArchiveFileMissing = "archiveFileMissing";
        public const string RootUnreadable = "rootUnreadable";
        public const string DecodeFailed = "decodeFailed";
        public const string NotSupported = "notSupported";
        public const string Duplicate = "duplicate";
        public const string NotListable = "notListable";

        /// <summary>True when the reason is one of the known reasons.</summary>
        public static bool IsFixed(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return false;
            for (int i = 0; i < All.Count; i++)
            {
                if (string.Equals(All[i], reason, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>The count line for a reason.</summary>
        public static string Describe(string reason, string count)
        {
            switch (reason)
            {
                case FileMissing: return count + " on record but not on this PC's disk after every known location was tried (the device may have archived or purged them)";
                case ArchiveFolderNotSet: return count + " archived by the device and no archive folder is set (Options > this device > Archive folder)";
                case ArchiveFileMissing: return count + " archived by the device and not found under the archive folder";
                case NoPatientIdentity: return count + " with no patient this PC can match (a name or date of birth the record lacks)";
                case IdentityMismatch: return count + " whose file and database record disagree about the patient";
                case NotAnImage: return count + " that are not images (reports, notes, deleted or hidden records)";
                case OwnedByOtherLane: return count + " handled by another lane of the same device";
                case OutsideWindow: return count + " outside the chosen range";
                case DecodeFailed: return count + " that could not be read as an image";
                case NotSupported: return count + " of a kind DradeZa does not take yet";
                case Duplicate: return count + " duplicates of a record already counted";
                case NotListable: return count + " the device's database lists without a date or a file name";
                case RootUnreadable: return count + " not checked because the device's folder could not be read (temporary)";
                default: return count + " " + (reason ?? "other");
            }
        }

        /// <summary>
        /// The outcome key for a reason: `skippedFileMissing`, `skippedArchiveFolderNotSet`, and so on;
        /// `skippedOther` when there is no reason.
        /// </summary>
        public static string MetricKey(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return "skippedOther";
            return "skipped" + char.ToUpperInvariant(reason[0]) + reason.Substring(1);
        }

        /// <summary>Every known reason, in the order they are listed.</summary>
        public static readonly IReadOnlyList<string> All = Array.AsReadOnly(new[]
        {
            FileMissing,
            ArchiveFolderNotSet,
            ArchiveFileMissing,
            NoPatientIdentity,
            IdentityMismatch,
            NotAnImage,
            OwnedByOtherLane,
            OutsideWindow,
            DecodeFailed,
            NotSupported,
            Duplicate,
            NotListable,
            RootUnreadable
        });
    }
}
