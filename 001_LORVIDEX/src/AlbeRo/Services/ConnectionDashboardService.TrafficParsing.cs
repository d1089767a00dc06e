/*
 * Turns DICOM log lines, local index records, remote sources, DICOMweb endpoints and automation
 * rules into short display text and status evaluations for a connection dashboard.
 * TryParseDicomTrafficEvent handles a log line in two passes. ExtractBetween first cuts out the
 * bracketed timestamp, the category and the message, and lines whose category is outside a fixed
 * set are dropped. ExtractTokenValue then reads key=value pairs from the message to choose the
 * peer AE title, summary and Err/Warn/Ok/Info status, while the category sets the direction. The
 * remaining helpers are static formatters and rollups with no shared state; the endpoint and
 * remote-source counts include only enabled entries, but the configured totals count every entry,
 * null ones included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlbeRo.Classes;
using AlbeRo.Entities;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    public sealed partial class ConnectionDashboardService : IConnectionDashboardService
    {
        /// <summary>
        /// Chooses the richest label it can: name and ID together, then the name alone, then the ID
        /// alone. It returns null when neither has text, which is also what a null record produces.
        /// </summary>
        private static string BuildRetainedPatientText( LocalDicomIndexRecord record )
        {
            string patientName = FormatDicomPersonName( record?.PatientName );
            string patientId = Normalize( record?.PatientId );

            if ( !string.IsNullOrWhiteSpace( patientName ) && !string.IsNullOrWhiteSpace( patientId ) )
            {
                return $"Patient {patientName} ({patientId})";
            }
            if ( !string.IsNullOrWhiteSpace( patientName ) )
            {
                return $"Patient {patientName}";
            }

            return string.IsNullOrWhiteSpace( patientId ) ? null : $"Patient {patientId}";
        }

        /// <summary>
        /// Study date and modality are joined with ", ", and each is passed as null when it is
        /// blank.
        /// </summary>
        private static string BuildRetainedStudyText( LocalDicomIndexRecord record )
        {
            string studyDate = FormatDicomDate( record?.StudyDate );
            string modality = Normalize( record?.Modality );
            return JoinDisplayParts(
                ", ",
                string.IsNullOrWhiteSpace( studyDate ) ? null : $"study {studyDate}",
                string.IsNullOrWhiteSpace( modality ) ? null : modality );
        }

        private static string BuildRetainedSourceText( LocalDicomIndexRecord record )
        {
            // The working name comes first; SourceKind is used only when the normalized working
            // name comes back null.
            string source = Normalize( record?.SourceWorkingName ) ?? Normalize( record?.SourceKind );
            return string.IsNullOrWhiteSpace( source ) ? null : $"source {source}";
        }

        /// <summary>
        /// Eviction is checked first, so an evicted record that is also cloud-confirmed gets the
        /// combined text. A confirmed record that was not evicted reports "cloud-confirmed"
        /// whatever its retention state. Any other pair of states returns null.
        /// </summary>
        private static string BuildRetainedStatusText( LocalDicomIndexRecord record )
        {
            if ( record == null )
            {
                return null;
            }

            string retentionState = Normalize( record.RetentionState );
            string cloudOriginalState = Normalize( record.CloudOriginalState );

            if ( string.Equals( retentionState, "evicted", StringComparison.OrdinalIgnoreCase ) )
            {
                return string.Equals( cloudOriginalState, "confirmed", StringComparison.OrdinalIgnoreCase )
                    ? "cloud-confirmed (local copy removed to save space)"
                    : "local copy removed to save space";
            }

            if ( string.Equals( cloudOriginalState, "confirmed", StringComparison.OrdinalIgnoreCase ) )
            {
                return "retained locally and cloud-confirmed";
            }

            return string.Equals( retentionState, "retained", StringComparison.OrdinalIgnoreCase )
                ? "retained locally"
                : null;
        }

        private static string FormatDicomPersonName( string patientName )
        {
            string normalized = Normalize( patientName );
            if ( string.IsNullOrWhiteSpace( normalized ) )
            {
                return null;
            }

            // Carets, which separate DICOM person-name components, become spaces, and runs of
            // whitespace collapse to one space, so "DOE^JANE^^" ends up as "DOE JANE" after the
            // trim.
            return Regex.Replace( normalized.Replace( '^', ' ' ), "\\s+", " " ).Trim();
        }

        private static string FormatDicomDate( string dicomDate )
        {
            string normalized = Normalize( dicomDate );
            if ( string.IsNullOrWhiteSpace( normalized ) )
            {
                return null;
            }

            // Only an exact eight-digit yyyyMMdd value parses under the invariant culture.
            // Anything else, such as a DICOM date range, is returned unchanged instead of being
            // dropped.
            if ( !DateTime.TryParseExact( normalized, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed ) )
            {
                return normalized;
            }

            // The month abbreviation and the order of the parts follow the current culture, so the
            // same record can display differently under different UI cultures.
            return parsed.ToString( "MMM d, yyyy", CultureInfo.CurrentCulture );
        }
        /// <summary>
        /// The line is expected to read as "[timestamp] ... category=X message=... user=...". The
        /// method returns null for a blank line, for a category outside the accepted set, or for an
        /// empty message.
        /// </summary>
        private static DicomTrafficEventRow TryParseDicomTrafficEvent( string line )
        {
            if ( string.IsNullOrWhiteSpace( line ) )
            {
                return null;
            }

            // The category runs up to " message=". If that marker is missing, ExtractBetween takes
            // the rest of the line, and the resulting long value then fails the category filter.
            string category = ExtractBetween( line, "category=", " message=" );
            if ( !IsDicomTrafficCategory( category ) )
            {
                return null;
            }

            // The message ends at the first " user=". If that marker is missing, the message runs
            // to the end of the line, so any text after a literal " user=" inside the message is
            // lost.
            string message = ExtractBetween( line, " message=", " user=" ) ?? string.Empty;
            if ( string.IsNullOrWhiteSpace( message ) )
            {
                return null;
            }

            // The timestamp is taken from the first "[" to the first "]". An unparseable timestamp
            // becomes DateTimeOffset.MinValue for sorting, while TimeText still shows the raw
            // text.
            string timestampRaw = ExtractBetween( line, "[", "]" );
            DateTimeOffset timestamp = ParseLogTimestamp( timestampRaw );
            StatusEvaluation status = EvaluateTrafficEvent( category, message );
            return new DicomTrafficEventRow
            {
                Timestamp = timestamp,
                TimeText = FormatLogTimestamp( timestampRaw ),
                PeerAETitle = ResolveTrafficPeerAETitle( message ),
                Category = NormalizeTrafficCategory( category ),
                Direction = ResolveTrafficDirection( category, message ),
                Summary = BuildTrafficSummary( category, message ),
                Detail = message.Trim(),
                StatusKind = status.Kind,
                StatusLabel = status.Label
            };
        }

        /// <summary>
        /// The candidate keys are listed in priority order, with requestor and source keys ahead of
        /// called and destination keys. A message that carries both a callingAe and a calledAe
        /// therefore reports the caller.
        /// </summary>
        private static string ResolveTrafficPeerAETitle( string message )
            => Coalesce(
                ExtractTokenValue( message, "requestorAe" ),
                ExtractTokenValue( message, "sourceAeTitle" ),
                ExtractTokenValue( message, "sourceAe" ),
                ExtractTokenValue( message, "callingAe" ),
                ExtractTokenValue( message, "calledAe" ),
                ExtractTokenValue( message, "moveDestinationAe" ),
                ExtractTokenValue( message, "destinationAe" ),
                ExtractTokenValue( message, "reportDestinationAe" ) );

        private static bool IsDicomTrafficCategory( string category )
        {
            // A C# string switch compares ordinally and case-sensitively, so a category spelled
            // "dicomreceive" is rejected and its line is dropped.
            switch ( Normalize( category ) )
            {
                case "DicomReceive":
                case "DicomStorageCommitment":
                case "LocalDicomRepository":
                case "RemoteDicomScu":
                case "DicomMove":
                case "DicomRetrieve":
                case "DicomQuery":
                case "DicomMwl":
                case "DicomServer":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The rules are ranked: failure wins only when no completion marker is present, a warning
        /// outranks completion, and completion gives Ok. For example, "stage=c-store-accepted
        /// failureCount=0" is not a failure, because the count is zero and the token is exactly
        /// "0". It has no warning words and it matches "c-store-accepted", so it rates Ok.
        /// </summary>
        private static StatusEvaluation EvaluateTrafficEvent( string category, string message )
        {
            string normalizedMessage = Normalize( message ) ?? string.Empty;
            bool failed = IsFailureTrafficMessage( normalizedMessage );
            // These are plain case-insensitive substring tests, so "pending", "stale" or "timeout"
            // anywhere in the message, including inside token values, raises a warning.
            bool warned =
                ContainsAny( normalizedMessage, "retained-conflict-quarantined", "Quarantined conflicting", "conflict quarantined" ) ||
                ContainsAny( normalizedMessage, "pending", "stale", "timeout" );
            // A DicomQuery line whose stage token reads "completed" counts as completed even when
            // none of the marker words appear.
            bool completed =
                ( string.Equals( Normalize( category ), "DicomQuery", StringComparison.OrdinalIgnoreCase ) &&
                  string.Equals( ExtractTokenValue( normalizedMessage, "stage" ), "completed", StringComparison.OrdinalIgnoreCase ) ) ||
                ContainsAny(
                    normalizedMessage,
                    "succeeded",
                    "Success",
                    "c-store-accepted",
                    "retained-duplicate-skipped",
                    "journaled",
                    "sync-succeeded",
                    "Running:" );

            // A completion marker suppresses failure. A message containing both "failed" and
            // "sync-succeeded" therefore rates OK, or Review if a warning word is also present,
            // but never Failed.
            if ( failed && !completed )
            {
                return new StatusEvaluation { Kind = StatusKind.Err, Label = "Failed" };
            }

            if ( warned )
            {
                return new StatusEvaluation { Kind = StatusKind.Warn, Label = "Review" };
            }

            return new StatusEvaluation { Kind = completed ? StatusKind.Ok : StatusKind.Info, Label = completed ? "OK" : "Info" };
        }

        /// <summary>
        /// The checks run in order and the first match wins. When nothing matches, the result falls
        /// back to a stage-based join, then to the whole message, then to "DICOM event".
        /// </summary>
        private static string BuildTrafficSummary( string category, string message )
        {
            string stage = ExtractTokenValue( message, "stage" );
            string outcome = ExtractTokenValue( message, "outcome" );
            // responseStatus is preferred, and cStoreStatus is used only when responseStatus is
            // absent.
            string cStoreStatus = ExtractTokenValue( message, "responseStatus" ) ?? ExtractTokenValue( message, "cStoreStatus" );
            string sopInstanceUid = ExtractTokenValue( message, "sopInstanceUid" );
            string peer = ExtractTokenValue( message, "requestorAe" ) ?? ExtractTokenValue( message, "sourceAeTitle" );

            // The quarantine text is recognised only for the LocalDicomRepository category. The
            // same text under another category falls through to the token-based branches.
            if ( string.Equals( Normalize( category ), "LocalDicomRepository", StringComparison.OrdinalIgnoreCase ) &&
                 message.IndexOf( "Quarantined conflicting DICOM instance", StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return "Same SOP with different content quarantined";
            }

            if ( string.Equals( outcome, "retained-duplicate-skipped", StringComparison.OrdinalIgnoreCase ) )
            {
                return "Duplicate DICOM skipped after receive";
            }

            if ( string.Equals( outcome, "retained-conflict-quarantined", StringComparison.OrdinalIgnoreCase ) )
            {
                return "DICOM conflict quarantined after receive";
            }

            if ( string.Equals( stage, "c-store-accepted", StringComparison.OrdinalIgnoreCase ) )
            {
                return JoinDisplayParts(
                    " ",
                    "C-STORE accepted",
                    cStoreStatus,
                    peer );
            }

            // Because this check comes after the outcome and c-store checks, a DicomQuery line
            // that carries one of those outcomes gets the earlier summary, not a C-FIND one.
            if ( string.Equals( Normalize( category ), "DicomQuery", StringComparison.OrdinalIgnoreCase ) )
            {
                return BuildQueryRetrieveTrafficSummary( stage, message );
            }

            return !string.IsNullOrWhiteSpace( stage )
                ? JoinDisplayParts(
                    " ",
                    stage,
                    cStoreStatus,
                    peer,
                    AbbreviateUid( sopInstanceUid ) )
                : Normalize( message ) ?? "DICOM event";
        }

        /// <summary>
        /// Builds "action level | result count | detail" for C-FIND events. For example,
        /// stage=completed level=STUDY matchCount=3 detail=n/a passes "C-FIND completed STUDY",
        /// then "3 result(s)", then null for the detail, because "n/a" is discarded.
        /// </summary>
        private static string BuildQueryRetrieveTrafficSummary( string stage, string message )
        {
            // A missing stage produces "C-FIND event" and a missing level shows as "UNKNOWN".
            // Unrecognised stages are echoed as "C-FIND <stage>".
            string normalizedStage = Normalize( stage ) ?? "event";
            string level = Normalize( ExtractTokenValue( message, "level" ) ) ?? "UNKNOWN";
            string matchCount = Normalize( ExtractTokenValue( message, "matchCount" ) );
            // ExtractTokenValue stops at the first space, so this detail holds only the first word
            // of a multi-word value.
            string detail = Normalize( ExtractTokenValue( message, "detail" ) );

            string serviceAction;
            if ( string.Equals( normalizedStage, "request", StringComparison.OrdinalIgnoreCase ) )
            {
                serviceAction = "C-FIND request";
            }
            else if ( string.Equals( normalizedStage, "completed", StringComparison.OrdinalIgnoreCase ) )
            {
                serviceAction = "C-FIND completed";
            }
            else if ( string.Equals( normalizedStage, "invalid-request", StringComparison.OrdinalIgnoreCase ) )
            {
                serviceAction = "C-FIND rejected";
            }
            else if ( string.Equals( normalizedStage, "error", StringComparison.OrdinalIgnoreCase ) )
            {
                serviceAction = "C-FIND failed";
            }
            else
            {
                serviceAction = $"C-FIND {normalizedStage}";
            }

            string resultText = !string.IsNullOrWhiteSpace( matchCount ) ? $"{matchCount} result(s)" : null;
            string detailText = !string.IsNullOrWhiteSpace( detail ) && !string.Equals( detail, "n/a", StringComparison.OrdinalIgnoreCase ) ? detail : null;

            return JoinDisplayParts(
                " | ",
                $"{serviceAction} {level}",
                resultText,
                detailText );
        }

        private static bool IsFailureTrafficMessage( string normalizedMessage )
        {
            // The blank check matters here because ExtractTokenValue calls IndexOf on the message,
            // which cannot be done on null.
            if ( string.IsNullOrWhiteSpace( normalizedMessage ) )
            {
                return false;
            }

            // A non-numeric or missing failureCount fails to parse and counts as no failure. For
            // example, failureCount=2 is a failure and failureCount=0 is not.
            bool failedCountSeen = int.TryParse( ExtractTokenValue( normalizedMessage, "failureCount" ), NumberStyles.Integer, CultureInfo.InvariantCulture, out int failureCount ) && failureCount > 0;
            // The word "failure" anywhere in the message counts, except when the failureCount
            // token is exactly "0". Without that exception, the key name "failureCount" would mark
            // every line that carries it as failed.
            bool failedSuffixSeen = normalizedMessage.IndexOf( "failure", StringComparison.OrdinalIgnoreCase ) >= 0 &&
                !string.Equals( ExtractTokenValue( normalizedMessage, "failureCount" ), "0", StringComparison.OrdinalIgnoreCase );

            return failedCountSeen ||
                failedSuffixSeen ||
                ContainsAny( normalizedMessage, "failed", "rejected", "exception", "unavailable" );
        }

        /// <summary>
        /// The direction depends only on the category. Inside TryParseDicomTrafficEvent the
        /// category has already passed IsDicomTrafficCategory, so the "DICOM" default is not
        /// reached from that path.
        /// </summary>
        private static string ResolveTrafficDirection( string category, string message )
        {
            switch ( Normalize( category ) )
            {
                case "DicomReceive":
                case "LocalDicomRepository":
                case "DicomMwl":
                case "DicomServer":
                case "DicomQuery":
                    return "Inbound";

                case "RemoteDicomScu":
                case "DicomMove":
                    return "Outbound";

                case "DicomStorageCommitment":
                    return "Commit";

                case "DicomRetrieve":
                    return "Retrieve";

                default:
                    return "DICOM";
            }
        }

        /// <summary>
        /// DicomMove and DicomRetrieve have no friendly name here, so they fall to the default and
        /// display their normalized category text.
        /// </summary>
        private static string NormalizeTrafficCategory( string category )
        {
            switch ( Normalize( category ) )
            {
                case "DicomReceive":
                    return "Receive";
                case "DicomStorageCommitment":
                    return "Storage Commitment";
                case "LocalDicomRepository":
                    return "Repository";
                case "RemoteDicomScu":
                    return "Remote SCU";
                case "DicomMwl":
                    return "MWL";
                case "DicomQuery":
                    return "Query/Retrieve";
                case "DicomServer":
                    return "Listener";
                default:
                    return Normalize( category ) ?? "DICOM";
            }
        }

        /// <summary>
        /// The search is ordinal and case-sensitive. The end token is searched for only after the
        /// start token, and a null, empty or missing end token means "to the end of the string".
        /// For example, "[t1] x" with "[" and "]" yields "t1", while "[]" yields null because the
        /// slice would be empty.
        /// </summary>
        private static string ExtractBetween( string value, string startToken, string endToken )
        {
            if ( string.IsNullOrEmpty( value ) || string.IsNullOrEmpty( startToken ) )
            {
                return null;
            }

            int start = value.IndexOf( startToken, StringComparison.Ordinal );
            if ( start < 0 )
            {
                return null;
            }

            start += startToken.Length;
            int end = string.IsNullOrEmpty( endToken ) ? -1 : value.IndexOf( endToken, start, StringComparison.Ordinal );
            if ( end < 0 )
            {
                end = value.Length;
            }

            return start < value.Length && end > start ? value.Substring( start, end - start ) : null;
        }

        /// <summary>
        /// The key is matched case-insensitively and anywhere in the text, including as the tail of
        /// a longer key. The value runs to the next space, so values that contain spaces are cut
        /// short. The message must not be null.
        /// </summary>
        private static string ExtractTokenValue( string message, string token )
        {
            string marker = $"{token}=";
            int start = message.IndexOf( marker, StringComparison.OrdinalIgnoreCase );
            if ( start < 0 )
            {
                return null;
            }

            start += marker.Length;
            int end = message.IndexOf( ' ', start );
            if ( end < 0 )
            {
                end = message.Length;
            }

            return start < message.Length && end > start ? message.Substring( start, end - start ).Trim() : null;
        }

        /// <summary>
        /// Case-insensitive substring test that stops at the first hit. The value must not be null,
        /// so callers pass string.Empty instead.
        /// </summary>
        private static bool ContainsAny( string value, params string[] candidates )
            => candidates.Any( candidate => value.IndexOf( candidate, StringComparison.OrdinalIgnoreCase ) >= 0 );

        /// <summary>
        /// Parsed timestamps are shown as local HH:mm:ss. When parsing fails, the raw text is
        /// shown, or "Unknown" when that text normalizes to null.
        /// </summary>
        private static string FormatLogTimestamp( string timestamp )
        {
            DateTimeOffset value = ParseLogTimestamp( timestamp );
            return value == DateTimeOffset.MinValue
                ? Normalize( timestamp ) ?? "Unknown"
                : value.ToLocalTime().ToString( "HH:mm:ss", CultureInfo.CurrentCulture );
        }

        private static DateTimeOffset ParseLogTimestamp( string timestamp )
        {
            // MinValue serves as the "unparsed" marker, so a null or malformed timestamp sorts
            // earliest. A timestamp that really equals MinValue cannot be told apart from a failed
            // parse.
            return DateTimeOffset.TryParse( timestamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset value )
                ? value
                : DateTimeOffset.MinValue;
        }

        private static string AbbreviateUid( string uid )
        {
            uid = Normalize( uid );
            if ( string.IsNullOrWhiteSpace( uid ) )
            {
                return null;
            }

            // UIDs of up to 18 characters are shown in full. A longer UID, for example one of 40
            // characters, is shown as "SOP ..." followed by its last 12 characters.
            return uid.Length <= 18
                ? uid
                : $"SOP ...{uid.Substring( uid.Length - 12 )}";
        }

        private static string BuildOverallSummary(
            IList<ConnectionDashboardRow> rows,
            IReadOnlyList<DicomRemoteApplicationEntity> remoteSources,
            LocalDicomModalityWorklistSyncState mwlState )
        {
            // Both Warn and Err rows count as needing review. With no such rows, or an empty list,
            // the fixed all-loaded sentence is returned.
            int warningCount = rows.Count( row => row.StatusKind == StatusKind.Warn || row.StatusKind == StatusKind.Err );
            return warningCount > 0
                ? $"{warningCount} DICOM administration area(s) need review."
                : "Local listener, remote sources, worklist cache, and automation runner are loaded.";
        }

        private static string BuildRemoteSourcesSummary( IReadOnlyList<DicomRemoteApplicationEntity> sources )
        {
            sources ??= Array.Empty<DicomRemoteApplicationEntity>();
            // Each count calls ResolveRemoteSourceReadiness again for every enabled source. Null
            // and disabled sources are left out of the counts, but the configured total includes
            // them.
            int queryReady = sources.Count( source => source?.IsEnabled == true && ResolveRemoteSourceReadiness( source ).QueryReady );
            int retrieveReady = sources.Count( source => source?.IsEnabled == true && ResolveRemoteSourceReadiness( source ).RetrieveReady );
            int worklistReady = sources.Count( source => source?.IsEnabled == true && ResolveRemoteSourceReadiness( source ).WorklistReady );
            int verified = sources.Count( source => source?.IsEnabled == true && IsVerified( source ) );
            return $"{queryReady} query-ready, {retrieveReady} retrieve-ready, {worklistReady} MWL-ready, {verified} verified, {sources.Count} configured.";
        }

        private static string BuildDicomWebEndpointsSummary( IReadOnlyList<DicomWebEndpoint> endpoints )
        {
            endpoints ??= Array.Empty<DicomWebEndpoint>();
            int qidoReady = endpoints.Count( endpoint => endpoint?.IsEnabled == true && IsDicomWebEndpointReady( endpoint, "qido-rs" ) );
            int wadoReady = endpoints.Count( endpoint => endpoint?.IsEnabled == true && IsDicomWebEndpointReady( endpoint, "wado-rs" ) );
            // An enabled endpoint whose auth mode is missing is treated as "none". Any other mode
            // counts as auth-pending, matching the Warn rule in EvaluateDicomWebEndpoint.
            int authPending = endpoints.Count( endpoint => endpoint?.IsEnabled == true && !string.Equals( Normalize( endpoint.AuthMode ) ?? "none", "none", StringComparison.OrdinalIgnoreCase ) );
            // Validation is recognised by substring, so a status such as "validation succeeded"
            // counts as validated.
            int validated = endpoints.Count( endpoint => endpoint?.IsEnabled == true && ContainsAny( Normalize( endpoint.LastValidationStatus ) ?? string.Empty, "success", "succeeded", "completed" ) );
            return $"{qidoReady} QIDO-ready, {wadoReady} WADO-ready, {validated} validated, {authPending} auth-pending, {endpoints.Count} configured.";
        }

        /// <summary>
        /// The parts are joined with " | ". Each flag contributes text only when it is set, and
        /// disabled sources are described as well.
        /// </summary>
        private static string BuildRemoteSourceDetail( DicomRemoteApplicationEntity source )
        {
            if ( source == null )
            {
                return "No remote source details are available.";
            }

            RemoteSourceReadiness readiness = ResolveRemoteSourceReadiness( source );
            return JoinDisplayParts(
                " | ",
                source.IsEnabled ? "Enabled" : "Disabled",
                source.IsMarkedOffline ? "Marked offline" : null,
                source.UseTls ? "DICOM-TLS" : null,
                source.RequireAeAllowlist ? "AE allowlist member" : null,
                BuildRemoteSourceReadinessDetail( readiness ),
                BuildRemoteVerificationDetail( source ),
                BuildServiceList( source ),
                BuildQueryModelList( source ),
                BuildCapabilityList( source ),
                Normalize( source.Notes ) );
        }

        private static string BuildRemoteSourceMetric( DicomRemoteApplicationEntity source )
        {
            if ( source == null )
            {
                return "No services";
            }

            RemoteSourceReadiness readiness = ResolveRemoteSourceReadiness( source );
            // The parts are joined with " / ". When the join yields null, the metric falls back to
            // "No services".
            return JoinDisplayParts(
                " / ",
                IsVerified( source ) ? "C-ECHO" : null,
                readiness.QueryReady ? "Query" : null,
                readiness.RetrieveReady ? "Retrieve" : null,
                readiness.WorklistReady ? "MWL" : null ) ?? "No services";
        }

        private static string BuildRemoteSourceShortDetail( DicomRemoteApplicationEntity source )
        {
            if ( source == null )
            {
                return "No source details";
            }

            RemoteSourceReadiness readiness = ResolveRemoteSourceReadiness( source );
            // A successful verification is reported first, then an attempted but failed one, then
            // "not run". For readiness, the first matching combination wins: a source ready for
            // query and MWL but not retrieve shows only "Query ready".
            return JoinDisplayParts(
                " | ",
                IsVerified( source ) ? "C-ECHO verified" : HasVerificationAttempt( source ) ? "C-ECHO failed" : "C-ECHO not run",
                readiness.QueryReady && readiness.RetrieveReady && readiness.WorklistReady
                    ? "Query/Retrieve/MWL ready"
                    : readiness.QueryReady && readiness.RetrieveReady
                        ? "Query/Retrieve ready"
                        : readiness.QueryReady
                            ? "Query ready"
                            : readiness.RetrieveReady
                                ? "Retrieve ready"
                                : readiness.WorklistReady
                                    ? "MWL-ready"
                                    : "Not remote-ready" );
        }

        private static string BuildMwlDetail( LocalDicomModalityWorklistSyncState state )
        {
            if ( state == null )
            {
                return "No MWL sync state has been recorded.";
            }

            // The source description comes first, then the last result, which falls back to
            // "unknown". A failure part is added only when failure detail exists.
            string sourcePrefix = DescribeSourceDetail( state.SourceDetail );
            return JoinDisplayParts( " | ",
                sourcePrefix,
                $"Last result {Normalize( state.LastResultStatus ) ?? "unknown"}",
                string.IsNullOrWhiteSpace( state.LastFailureDetail ) ? null : $"Failure {state.LastFailureDetail}" );
        }

        private static string BuildAutomationDetail( IReadOnlyList<DicomAutomationRule> rules )
        {
            rules ??= Array.Empty<DicomAutomationRule>();
            // Managed source-policy rules are counted separately from operator rules, and the
            // enabled count covers only operator rules. For example, three operator rules with two
            // enabled plus one managed rule give "2 enabled of 3 operator rule(s); 1 source policy
            // rule(s)". The trailing "." appears only when there are no policy rules.
            int sourcePolicyRuleCount = rules.Count( rule => rule != null && IsManagedRemoteRetrieveAcceptAutomationRule( rule ) );
            int operatorRuleCount = rules.Count( rule => rule != null && !IsManagedRemoteRetrieveAcceptAutomationRule( rule ) );
            int enabled = rules.Count( rule => rule?.IsEnabled == true && !IsManagedRemoteRetrieveAcceptAutomationRule( rule ) );
            return rules.Count == 0
                ? "No automation rules are configured."
                : $"{enabled} enabled of {operatorRuleCount} operator rule(s){( sourcePolicyRuleCount > 0 ? $"; {sourcePolicyRuleCount} source policy rule(s)" : "." )}";
        }

        private static StatusEvaluation EvaluateLatestRuleRun( IReadOnlyList<DicomAutomationRule> rules )
        {
            // Only the most recently run rule decides the status. When no rule has run, the status
            // is Idle with "No run".
            DicomAutomationRule latest = FindLatestRunRule( rules );
            return latest != null
                ? EvaluateRuleRun( latest )
                : new StatusEvaluation { Kind = StatusKind.Idle, Label = "No run" };
        }

        /// <summary>
        /// Endpoints are rolled up worst first: any Err means Failed, otherwise any Warn means
        /// review, otherwise any Ok means Ready. Null and disabled endpoints evaluate as Idle, so a
        /// list in which every endpoint is disabled ends at Pending, "Needs validation", not "Not
        /// configured".
        /// </summary>
        private static StatusEvaluation EvaluateDicomWebEndpoints( IReadOnlyList<DicomWebEndpoint> endpoints )
        {
            endpoints ??= Array.Empty<DicomWebEndpoint>();
            if ( endpoints.Count == 0 )
            {
                return new StatusEvaluation { Kind = StatusKind.Idle, Label = "Not configured" };
            }

            if ( endpoints.Any( endpoint => EvaluateDicomWebEndpoint( endpoint ).Kind == StatusKind.Err ) )
            {
                return new StatusEvaluation { Kind = StatusKind.Err, Label = "Failed" };
            }

            if ( endpoints.Any( endpoint => EvaluateDicomWebEndpoint( endpoint ).Kind == StatusKind.Warn ) )
            {
                return new StatusEvaluation { Kind = StatusKind.Warn, Label = "Needs review" };
            }

            if ( endpoints.Any( endpoint => EvaluateDicomWebEndpoint( endpoint ).Kind == StatusKind.Ok ) )
            {
                return new StatusEvaluation { Kind = StatusKind.Ok, Label = "Ready" };
            }

            return new StatusEvaluation { Kind = StatusKind.Pending, Label = "Needs validation" };
        }

        private static StatusEvaluation EvaluateDicomWebEndpoint( DicomWebEndpoint endpoint )
        {
            if ( endpoint == null )
            {
                return new StatusEvaluation { Kind = StatusKind.Idle, Label = "Not configured" };
            }

            if ( !endpoint.IsEnabled )
            {
                return new StatusEvaluation { Kind = StatusKind.Idle, Label = "Disabled" };
            }

            // Auth is checked before the validation status, so an endpoint with an auth mode shows
            // "Auth pending" even after a recorded failure or success.
            string authMode = Normalize( endpoint.AuthMode ) ?? "none";
            if ( !string.Equals( authMode, "none", StringComparison.OrdinalIgnoreCase ) )
            {
                return new StatusEvaluation { Kind = StatusKind.Warn, Label = "Auth pending" };
            }

            string lastStatus = Normalize( endpoint.LastValidationStatus ) ?? string.Empty;
            // Failure words are tested before success words, so a status such as "completed with
            // error" rates Failed.
            if ( ContainsAny( lastStatus, "failed", "failure", "error", "rejected" ) )
            {
                return new StatusEvaluation { Kind = StatusKind.Err, Label = "Failed" };
            }

            if ( ContainsAny( lastStatus, "success", "succeeded", "completed" ) )
            {
                return new StatusEvaluation { Kind = StatusKind.Ok, Label = "Validated" };
            }

            bool queryReady = IsDicomWebEndpointReady( endpoint, "qido-rs" );
            bool retrieveReady = IsDicomWebEndpointReady( endpoint, "wado-rs" );
            // Validation is requested only once the endpoint resolves for QIDO-RS or WADO-RS. An
            // endpoint that resolves for neither needs setup first.
            if ( !queryReady && !retrieveReady )
            {
                return new StatusEvaluation { Kind = StatusKind.Warn, Label = "Needs setup" };
            }

            return new StatusEvaluation { Kind = StatusKind.Pending, Label = "Needs validation" };
        }

        private static bool IsDicomWebEndpointReady( DicomWebEndpoint endpoint, string serviceKind )
        {
            // Readiness means ConfigService resolves the endpoint id as enabled for this service
            // kind. The resolved outputs are discarded.
            return endpoint != null &&
                ConfigService.TryResolveEnabledDicomWebEndpoint( endpoint.EndpointId, serviceKind, out _, out _ );
        }

        /// <summary>
        /// Only rules with LastRunAt text are considered, newest first. OrderByDescending is
        /// stable, so among rules with equal timestamps the earliest in the list is chosen. A null
        /// or empty list yields null.
        /// </summary>
        private static DicomAutomationRule FindLatestRunRule( IEnumerable<DicomAutomationRule> rules )
            => ( rules ?? Enumerable.Empty<DicomAutomationRule>() )
                .Where( rule => rule != null && !string.IsNullOrWhiteSpace( rule.LastRunAt ) )
                .OrderByDescending( rule => ParseTimestampOrMin( rule.LastRunAt ) )
                .FirstOrDefault();
    }
}
