/*
 * Holds the shared constants, private result carriers and string helpers of the remote DICOM
 * query/retrieve service. Two transfer-syntax lists separate a broad accepted set from a narrow
 * uncompressed default, and two timing values bound a settlement wait. Criteria summaries all go
 * through AppendSummaryPart, so blank fields drop out and "(none)" stands for an empty filter.
 * Staging paths flow from SanitizePathToken into BuildStagingFileName and then
 * GetUniqueStageFilePath, with NormalizeText as the common trim-or-null rule beneath them.
 */
using FellowOakDicom;
using AlbeRo.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AlbeRo.Classes
{
    internal sealed partial class RemoteDicomQueryRetrieveService
    {
        /// <summary>
        /// Single lazily built instance; Lazy&lt;T&gt; with the default constructor uses
        /// ExecutionAndPublication mode, so the factory runs once even if several threads touch it
        /// first at the same time.
        /// </summary>
        private static readonly Lazy<RemoteDicomQueryRetrieveService> sInstance = new Lazy<RemoteDicomQueryRetrieveService>(() => new RemoteDicomQueryRetrieveService());
        /// <summary>
        /// Broad accepted set: the uncompressed and deflated syntaxes plus the JPEG, JPEG-LS, JPEG
        /// 2000, JPIP, RLE, MPEG-2, H.264 and HEVC encodings, including retired JPEG processes.
        /// </summary>
        private static readonly DicomTransferSyntax[] AcceptedRetrieveStoreTransferSyntaxes = new[]
        {
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian,
            DicomTransferSyntax.DeflatedExplicitVRLittleEndian,
            DicomTransferSyntax.JPEGProcess1,
            DicomTransferSyntax.JPEGProcess2_4,
            DicomTransferSyntax.JPEGProcess3_5Retired,
            DicomTransferSyntax.JPEGProcess6_8Retired,
            DicomTransferSyntax.JPEGProcess7_9Retired,
            DicomTransferSyntax.JPEGProcess10_12Retired,
            DicomTransferSyntax.JPEGProcess11_13Retired,
            DicomTransferSyntax.JPEGProcess14,
            DicomTransferSyntax.JPEGProcess14SV1,
            DicomTransferSyntax.JPEGProcess15Retired,
            DicomTransferSyntax.JPEGProcess16_18Retired,
            DicomTransferSyntax.JPEGProcess17_19Retired,
            DicomTransferSyntax.JPEGProcess20_22Retired,
            DicomTransferSyntax.JPEGProcess21_23Retired,
            DicomTransferSyntax.JPEGProcess24_26Retired,
            DicomTransferSyntax.JPEGProcess25_27Retired,
            DicomTransferSyntax.JPEGProcess28Retired,
            DicomTransferSyntax.JPEGProcess29Retired,
            DicomTransferSyntax.JPEGLSLossless,
            DicomTransferSyntax.JPEGLSNearLossless,
            DicomTransferSyntax.JPEG2000Lossless,
            DicomTransferSyntax.JPEG2000Lossy,
            DicomTransferSyntax.JPEG2000Part2MultiComponentLosslessOnly,
            DicomTransferSyntax.JPEG2000Part2MultiComponent,
            DicomTransferSyntax.JPIPReferenced,
            DicomTransferSyntax.JPIPReferencedDeflate,
            DicomTransferSyntax.RLELossless,
            DicomTransferSyntax.MPEG2,
            DicomTransferSyntax.MPEG2MainProfileHighLevel,
            DicomTransferSyntax.MPEG4AVCH264HighProfileLevel41,
            DicomTransferSyntax.MPEG4AVCH264BDCompatibleHighProfileLevel41,
            DicomTransferSyntax.MPEG4AVCH264HighProfileLevel42For2DVideo,
            DicomTransferSyntax.MPEG4AVCH264HighProfileLevel42For3DVideo,
            DicomTransferSyntax.MPEG4AVCH264StereoHighProfileLevel42,
            DicomTransferSyntax.HEVCH265MainProfileLevel51,
            DicomTransferSyntax.HEVCH265Main10ProfileLevel51
        };
        /// <summary>
        /// Narrow set of only the three uncompressed syntaxes, with explicit VR little endian
        /// listed first.
        /// </summary>
        private static readonly DicomTransferSyntax[] DefaultNegotiationTransferSyntaxes = new[]
        {
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian
        };
        /// <summary>
        /// With the 250 ms interval below, a 5 second wait allows about 20 checks before it gives
        /// up.
        /// </summary>
        private static readonly TimeSpan LocalMoveSettlementWaitTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan LocalMoveSettlementPollInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Plain data carrier with no behaviour; it pairs an application image id with the SOP
        /// instance UID, an image URL and a text naming how the match was found.
        /// </summary>
        private sealed class DradeZaPresenceMatch
        {
            public Guid AppImageId { get; set; }
            public string SopInstanceUid { get; set; }
            public string CloudHdImgUrl { get; set; }
            public string MatchSource { get; set; }
        }

        /// <summary>
        /// DateOfBirthMillis holds the birth date as a long count of milliseconds, not as a DICOM
        /// date string.
        /// </summary>
        private sealed class RetainedDicomPatientIdentity
        {
            public string LastName { get; set; }
            public string FirstName { get; set; }
            public string PatientId { get; set; }
            public long DateOfBirthMillis { get; set; }
        }

        /// <summary>
        /// Outcome of resolving a move destination: Succeeded says whether resolution worked,
        /// IsLocalDestination and LocalAETitle describe a local target, and Detail carries
        /// explanatory text.
        /// </summary>
        private sealed class MoveDestinationResolution
        {
            public bool Succeeded { get; set; }
            public bool IsLocalDestination { get; set; }
            public string LocalAETitle { get; set; }
            public string Detail { get; set; }
        }

        /// <summary>
        /// Snapshot of a local move's progress, holding a status and detail, one counter per
        /// outcome (received, registered, queued, skipped, failed, quarantined) and the
        /// per-instance list.
        /// </summary>
        private sealed class LocalMoveSettlementObservation
        {
            public bool IsLocalMoveDestination { get; set; }
            public string Status { get; set; }
            public string Detail { get; set; }
            public int ReceivedInstanceCount { get; set; }
            public int RegisteredInstanceCount { get; set; }
            public int ImportQueuedInstanceCount { get; set; }
            public int ImportQueueFailureCount { get; set; }
            public int SkippedAlreadySavedInstanceCount { get; set; }
            public int DuplicateLinkFailureCount { get; set; }
            public int ConflictQuarantineCount { get; set; }
            public int InvalidQuarantineCount { get; set; }
            public IReadOnlyList<RemoteDicomLocalMoveSettlementInstance> Instances { get; set; }
        }

        /// <summary>
        /// Produces space-separated name=value pairs in this fixed field order, e.g. PatientId "
        /// 123 " and Modality "CT" give "patientId=123 modality=CT"; a null criteria object or
        /// all-blank fields give "(none)".
        /// </summary>
        private static string BuildMwlQueryFilterSummary(RemoteDicomMwlQueryCriteria criteria)
        {
            var parts = new System.Collections.Generic.List<string>();
            AppendSummaryPart(parts, "patientId", criteria?.PatientId);
            AppendSummaryPart(parts, "patientName", criteria?.PatientName);
            AppendSummaryPart(parts, "patientBirthDate", criteria?.PatientBirthDate);
            AppendSummaryPart(parts, "accessionNumber", criteria?.AccessionNumber);
            AppendSummaryPart(parts, "requestedProcedureId", criteria?.RequestedProcedureId);
            AppendSummaryPart(parts, "requestedProcedureDescription", criteria?.RequestedProcedureDescription);
            AppendSummaryPart(parts, "scheduledProcedureStepId", criteria?.ScheduledProcedureStepId);
            AppendSummaryPart(parts, "scheduledProcedureStepDescription", criteria?.ScheduledProcedureStepDescription);
            AppendSummaryPart(parts, "scheduledStartDate", criteria?.ScheduledStartDate);
            AppendSummaryPart(parts, "scheduledStartTime", criteria?.ScheduledStartTime);
            AppendSummaryPart(parts, "modality", criteria?.Modality);
            AppendSummaryPart(parts, "scheduledStationAETitle", criteria?.ScheduledStationAETitle);
            AppendSummaryPart(parts, "scheduledStationName", criteria?.ScheduledStationName);
            return parts.Count == 0 ? "(none)" : string.Join(" ", parts);
        }

        /// <summary>
        /// Same scheme limited to the three UID levels, e.g. only a study UID gives
        /// "studyInstanceUid=&lt;uid&gt;".
        /// </summary>
        private static string BuildRetrieveKeySummary(RemoteDicomRetrieveCriteria criteria)
        {
            var parts = new System.Collections.Generic.List<string>();
            AppendSummaryPart(parts, "studyInstanceUid", criteria?.StudyInstanceUid);
            AppendSummaryPart(parts, "seriesInstanceUid", criteria?.SeriesInstanceUid);
            AppendSummaryPart(parts, "sopInstanceUid", criteria?.SopInstanceUid);
            return parts.Count == 0 ? "(none)" : string.Join(" ", parts);
        }

        /// <summary>
        /// Identical to BuildRetrieveKeySummary but reads the move criteria type.
        /// </summary>
        private static string BuildMoveKeySummary(RemoteDicomMoveCriteria criteria)
        {
            var parts = new System.Collections.Generic.List<string>();
            AppendSummaryPart(parts, "studyInstanceUid", criteria?.StudyInstanceUid);
            AppendSummaryPart(parts, "seriesInstanceUid", criteria?.SeriesInstanceUid);
            AppendSummaryPart(parts, "sopInstanceUid", criteria?.SopInstanceUid);
            return parts.Count == 0 ? "(none)" : string.Join(" ", parts);
        }

        private static void AppendSummaryPart(System.Collections.Generic.List<string> parts, string name, string value)
        {
            // Blank values are skipped rather than written as "name=", which keeps the summaries
            // short and lets an empty filter fall through to "(none)".
            if (parts == null || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Only the value is trimmed; the name is written exactly as passed.
            parts.Add($"{name}={value.Trim()}");
        }

        private static string DescribeRemoteApplicationEntity(DicomRemoteApplicationEntity source)
        {
            if (source == null)
            {
                return "n/a";
            }

            // Each missing piece falls back to "(unknown)" on its own, e.g. AETitle " PACS ", Host
            // "pacs-host" and Port 0 give "PACS@pacs-host:(unknown)"; any port of zero or below
            // counts as unknown.
            return $"{NormalizeText(source.AETitle) ?? "(unknown)"}@{NormalizeText(source.Host) ?? "(unknown)"}:{(source.Port <= 0 ? "(unknown)" : source.Port.ToString())}";
        }

        private static string JoinDisplayParts(string separator, params string[] parts)
        {
            // A null separator becomes one space and a null array becomes empty, while blank parts
            // are dropped and the rest trimmed, e.g. (", ", "A ", null, " ", "B") gives "A, B".
            return string.Join(separator ?? " ", (parts ?? Array.Empty<string>()).Where((part) => !string.IsNullOrWhiteSpace(part)).Select((part) => part.Trim()));
        }

        private static string BuildStagingFileName(string sopInstanceUid)
        {
            // e.g. "1.2.3" gives "1.2.3.dcm"; a blank UID gives "item.dcm".
            return SanitizePathToken(sopInstanceUid) + ".dcm";
        }

        private static string GetUniqueStageFilePath(string folderPath, string fileName)
        {
            // Name and extension are split so that a numeric suffix can go between them.
            var name = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            var candidatePath = Path.Combine(folderPath, fileName);
            var suffix = 1;
            // Tries suffixes until a free path appears, e.g. with "x.dcm" and "x-1.dcm" present it
            // returns "x-2.dcm"; it only picks the path and creates no file.
            while (File.Exists(candidatePath))
            {
                candidatePath = Path.Combine(folderPath, name + "-" + suffix + extension);
                suffix++;
            }

            return candidatePath;
        }

        /// <summary>
        /// Reduces a value to characters that are usable in a file name, falling back to "item"
        /// when nothing usable is left.
        /// </summary>
        private static string SanitizePathToken(string value)
        {
            var normalized = NormalizeText(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "item";
            }

            var builder = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                // Letters, digits and dots are kept and every other character, whitespace
                // included, becomes '-'; char.IsLetterOrDigit also accepts non-ASCII letters.
                builder.Append(char.IsLetterOrDigit(ch) || ch == '.' ? ch : '-');
            }

            // Trimming the dashes at the ends keeps names tidy, e.g. " /x y/ " normalizes to "/x
            // y/", maps to "-x-y-" and ends as "x-y"; input made only of symbols ends up empty and
            // falls back to "item".
            var sanitized = builder.ToString().Trim('-');
            return string.IsNullOrWhiteSpace(sanitized) ? "item" : sanitized;
        }

        private static string NormalizeText(string value)
        {
            // Null, empty and whitespace-only input all become null, so callers can apply ??
            // fallbacks; anything else is returned trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
