/*
 * Declares the parser contract over Newtonsoft JSON: InterpretBody takes the raw body string, and
 * the rest read JSON values already parsed. Its methods fall into generic tree walks, record
 * lookups keyed by field, form, subject or trans id, schedule, study and site extraction, and
 * repository-document filtering followed by a name match.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORVIDEX.Core.Edc;

namespace LORVIDEX.Core.TrialKit
{
    /// <summary>
    /// The response-reading half of the vendor gateway. Nothing here is policy - these
    /// are the readings of what the vendor says; where a saved field lives and how the
    /// schedule is shaped are decisions of the caller.
    /// </summary>
    public interface ITrialKitResponseParser
    {
        TrialKitResponseEnvelope InterpretBody(string body);

        IEnumerable<JObject> FlattenObjects(JToken token);

        IEnumerable<JObject> EnumerateObjects(JToken token);

        string FindFirstStringValue(JToken token, string propertyName);

        int FirstArrayCount(JToken token);

        List<TrialKitPayloadLeaf> CollectPayloadLeaves(JToken token);

        /// <summary>
        /// The scrub transform comes from the caller rather than being fixed in the parser.
        /// </summary>
        string DescribeToken(JToken token, Func<string, string> scrub);

        JObject FindSubjectRecord(JToken subjects, string emrId);

        List<TrialKitSiteRecord> TryExtractSiteRecords(JToken payload);

        string TryExtractVisitDateFieldId(JToken record);

        string TryExtractFieldObjectName(JToken record, string fieldId);

        string TryExtractFormName(JToken record);

        string TryExtractFieldLabel(JToken record, string fieldId);

        string GetRecordIntervalId(JToken record);

        string FindSavedFieldValue(JToken record, string fieldId);

        List<TrialKitSavedFieldEntry> GetSavedFieldEntries(JToken record);

        string GetFormStatusOrUnknown(JToken saved);

        string TryExtractCreatedRecordId(JToken created);

        string NewestTransId(JToken records, string formId);

        /// <summary>
        /// Results are long-to-string pairs in a list, so order is kept and keys may repeat.
        /// </summary>
        List<KeyValuePair<long, string>> CollectRecordStubsForForm(JToken records, string formId);

        List<TrialKitScheduledForm> ExtractScheduledForms(JToken schedule);

        string GetDefaultStudyId(JToken defaults);

        List<TrialKitStudyEntry> GetStudyEntries(JToken studies);

        /// <summary>
        /// The IReadOnlyList&lt;JObject&gt; it returns is the type FindNewestRepositoryNameMatch
        /// takes, so the two calls chain.
        /// </summary>
        IReadOnlyList<JObject> FilterRepositoryDocs(JToken repository, string formId, string fieldId, string transId);

        JObject FindNewestRepositoryNameMatch(IReadOnlyList<JObject> repositoryDocs, string presentedName);

        /// <summary>
        /// This and DocPropertyMatches both address a document property through a nameFragment
        /// argument.
        /// </summary>
        string GetDocPropertyValue(JObject doc, string nameFragment);

        bool DocPropertyMatches(JObject doc, string nameFragment, string wanted);
    }
}
