/*
 * Turns Windows crash evidence into ClientDeathRecord values for sessions that ended without a
 * clean shutdown. ParseEvent reads event-log XML and ParseWer reads WER report text. Each keeps
 * only entries that name LORVIDEX.exe or the given package family, and passes copied values
 * through SafeToken, Module or Code so that only strict-format tokens survive.
 * IsNewUnexpectedSession decides from a breadcrumb whether a session needs a record. Create then
 * picks the best matching Windows record inside the session window, and Enrich rebuilds an
 * existing record against fresh records without losing a cause that is already known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Diagnostics
{
    public static class ClientDeathEvidence
    {
        /// <summary>
        /// Returns the value unchanged only if it is 1 to 128 letters, digits, underscores, dots,
        /// braces or hyphens; anything else, including null or empty, gives null, so callers can
        /// treat the result as a presence test.
        /// </summary>
        public static string SafeToken(string value)
        {
            if (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, @"\A[A-Za-z0-9_.{}-]{1,128}\z")) return null;
            return value;
        }
        public static string Module(string value)
        {
            // Slashes and backslashes both act as separators and only the last segment is kept, so
            // C:/x/LORVIDEX.exe and C:\x\LORVIDEX.exe both yield LORVIDEX.exe; null becomes empty
            // and then fails the pattern.
            value = (value ?? "").Replace('/', '\\').Split('\\').Last();
            if (!Regex.IsMatch(value, @"\A[A-Za-z0-9_.-]{1,128}\z")) return null;
            return value;
        }
        /// <summary>
        /// Normalizes to 0x plus eight lowercase hex digits: " ABCD1234 " and "0xabcd1234" both
        /// give 0xabcd1234, while any other length or a non-hex character gives null.
        /// </summary>
        public static string Code(string value)
        {
            value = (value ?? "").Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) value = value.Substring(2);
            if (!Regex.IsMatch(value, @"\A[0-9a-fA-F]{8}\z")) return null;
            return "0x" + value.ToLowerInvariant();
        }
        /// <summary>
        /// Returns null unless the record is one of the three accepted EventID/provider pairs,
        /// concerns LORVIDEX.exe, matches the package family when a package is named, and has a
        /// parsable TimeCreated; malformed XML makes XElement.Parse throw rather than return null.
        /// </summary>
        public static ClientDeathWindowsRecord ParseEvent(string xml, string packageFamily)
        {
            var eventElement = XElement.Parse(xml);
            // Elements are matched by local name, so the event's XML namespace does not have to be
            // known.
            var system = eventElement.Elements().FirstOrDefault(x => x.Name.LocalName == "System");
            if (system == null) return null;
            Func<string, XElement> find = n => system.Elements().FirstOrDefault(x => x.Name.LocalName == n);
            int id;
            if (!int.TryParse(find("EventID")?.Value, out id)) return null;
            var provider = find("Provider")?.Attribute("Name")?.Value;
            if (!((id == 1000 && provider == "Application Error") || (id == 1001 && provider == "Windows Error Reporting") || (id == 1026 && provider == ".NET Runtime"))) return null;
            // Data elements are gathered at any depth in document order, which the positional
            // lookup below relies on.
            var fields = eventElement.Descendants().Where(x => x.Name.LocalName == "Data").ToList();
            Func<string, string> field = op => {
                var named = fields.FirstOrDefault(x => (string)x.Attribute("Name") == op);
                if (named != null) return named.Value;
                // Fields without Name attributes are read by position.
                if (fields.Any(x => x.Attribute("Name") != null)) return null;
                int index = -1;
                // For event 1000 only these four names have positions; any other name, or an index
                // past the end of the list, yields null.
                if (id == 1000) { if (op == "AppName") index = 0; if (op == "ModuleName") index = 3; if (op == "ExceptionCode") index = 6; if (op == "PackageFullName") index = 13; }
                // For event 1001, P1 to P10 map to indexes 5 to 14, so P5 reads fields[9].
                if (id == 1001) { if (op == "Bucket") index = 0; if (op == "EventName") index = 2; int p; if (op.StartsWith("P") && int.TryParse(op.Substring(1), out p) && p >= 1 && p <= 10) index = p + 4; }
                if (index < 0 || index >= fields.Count) return null;
                return fields[index].Value;
            };
            // This also shifts the exception code and module lookups below from P7 and P4 to P8
            // and P5.
            var modern = id == 1001 && string.Equals(field("EventName"), "MoAppCrash", StringComparison.OrdinalIgnoreCase) && MatchesPackage(field("P1"), packageFamily) && string.Equals(field("P2"), "praid:App", StringComparison.OrdinalIgnoreCase);
            var appName = field("AppName") ?? (id == 1001 ? field("P1") : null);
            // For event 1026 the app is identified by an "Application: LORVIDEX.exe" line inside
            // any Data value, at the start of the text or after a line break.
            var dotnetFault = id == 1026 && fields.Any(x => Regex.IsMatch(x.Value, @"(?:^|[\r\n])Application:\s*LORVIDEX\.exe(?:\s|$)", RegexOptions.IgnoreCase));
            // The record is kept if any one of the three identifications holds.
            if (!string.Equals(Module(appName), "LORVIDEX.exe", StringComparison.OrdinalIgnoreCase) && !dotnetFault && !modern) return null;
            var package = field("PackageFullName");
            // A missing package name is accepted, but a present one from another family rejects
            // the record.
            if (!string.IsNullOrWhiteSpace(package) && !MatchesPackage(package, packageFamily)) return null;
            DateTimeOffset utc;
            // A SystemTime without an offset is read as UTC; a missing or unparsable time drops
            // the whole record.
            if (!DateTimeOffset.TryParse((string)find("TimeCreated")?.Attribute("SystemTime"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out utc)) return null;
            var record = new ClientDeathWindowsRecord { Source = provider, EventId = id, Utc = utc };
            record.RecordId = SafeToken(find("EventRecordID")?.Value);
            record.ExceptionCode = Code(field("ExceptionCode") ?? (id == 1001 ? field(modern ? "P8" : "P7") : null));
            record.FaultingModule = Module(field("ModuleName") ?? (id == 1001 ? field(modern ? "P5" : "P4") : null));
            // Bucket is preferred over HashedBucket, which can only be found by name.
            record.BucketId = SafeToken(field("Bucket") ?? field("HashedBucket"));
            return record;
        }
        /// <summary>
        /// Splits the family at its last underscore and requires the full name to start with the
        /// part before it plus "_" and to end with "_" plus the part after it: for family Pkg_abc,
        /// Pkg_1.0_x64__abc matches. A family without an underscore, or one beginning with it,
        /// never matches.
        /// </summary>
        public static bool MatchesPackage(string fullName, string family)
        {
            if (string.IsNullOrWhiteSpace(fullName) || string.IsNullOrWhiteSpace(family)) return false;
            var separator = family.LastIndexOf('_');
            return separator > 0 && fullName.StartsWith(family.Substring(0, separator) + "_", StringComparison.OrdinalIgnoreCase) && fullName.EndsWith("_" + family.Substring(separator + 1), StringComparison.OrdinalIgnoreCase);
        }
        public static ClientDeathWindowsRecord ParseWer(string text, string packageFamily, DateTimeOffset fileUtc, string recordId)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys compare case-insensitively and a repeated key keeps its last value; lines
            // without "=" or starting with it are skipped, and trimming removes any trailing \r.
            foreach (var line in (text ?? "").Split('\n')) { var index = line.IndexOf('='); if (index > 0) fields[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim(); }
            Func<string, string> get = k => fields.TryGetValue(k, out var value) ? value : null;
            // Payload values are found through the key whose matching .Name entry holds the name.
            Func<string, string> reference = name => fields.Where(x => x.Key.EndsWith(".Name", StringComparison.OrdinalIgnoreCase) && string.Equals(x.Value, name, StringComparison.OrdinalIgnoreCase)).Select(x => get(x.Key.Substring(0, x.Key.Length - 5) + ".Value")).FirstOrDefault();
            // The app is accepted if any of AppName, NsAppName or the "Application Name" payload
            // entry resolves to LORVIDEX.exe.
            var app = new[] { get("AppName"), get("NsAppName"), reference("Application Name") };
            if (!app.Any(x => string.Equals(Module(x), "LORVIDEX.exe", StringComparison.OrdinalIgnoreCase))) return null;
            // Unlike ParseEvent, a package match is required here, since MatchesPackage returns
            // false on a blank name.
            if (!MatchesPackage(get("PackageFullName") ?? reference("Package Full Name"), packageFamily)) return null;
            var utc = fileUtc; long ticks;
            // EventTime is read as a Windows file time; if it is missing, unparsable or out of
            // range, the fileUtc passed in is kept.
            if (long.TryParse(get("EventTime"), out ticks)) { try { utc = new DateTimeOffset(DateTime.FromFileTimeUtc(ticks)); } catch (ArgumentOutOfRangeException) { } }
            return new ClientDeathWindowsRecord { Source = "WER ReportArchive", EventId = 0, RecordId = SafeToken(recordId), Utc = utc, ExceptionCode = Code(reference("Exception Code")), FaultingModule = Module(reference("Fault Module Name")), BucketId = SafeToken(get("Response.BucketId") ?? get("Response.LegacyBucketId")) };
        }
        /// <summary>
        /// True only for a breadcrumb with a non-empty GUID session ID that is not Ended, with
        /// start ≤ last update ≤ now, a start later than DateTimeOffset.MinValue, a last update
        /// within the past 7 days, and a session ID not already in prior (null counts as empty).
        /// </summary>
        public static bool IsNewUnexpectedSession(SessionBreadcrumb breadcrumb, DateTimeOffset now, IEnumerable<ClientDeathRecord> prior = null)
        {
            if (breadcrumb == null || !Guid.TryParse(breadcrumb.SessionId, out var session) || session == Guid.Empty) return false;
            if (breadcrumb.Ended || breadcrumb.SessionStartedUtc > breadcrumb.Utc || breadcrumb.Utc > now || breadcrumb.SessionStartedUtc <= DateTimeOffset.MinValue || breadcrumb.Utc < now.AddDays(-7)) return false;
            return !(prior ?? Enumerable.Empty<ClientDeathRecord>()).Any(x => x.SessionId == breadcrumb.SessionId);
        }
        /// <summary>
        /// Example: records at 10:05 without a code and 10:02 with one give cause fields from
        /// 10:02, but BucketId comes from the newest record that has one, which can be a different
        /// record.
        /// </summary>
        public static ClientDeathRecord Create(SessionBreadcrumb breadcrumb, DateTimeOffset detectedUtc, IEnumerable<ClientDeathWindowsRecord> records, bool collectionComplete)
        {
            // Records are kept only if timed from session start to detection inclusive, newest
            // first.
            var ordered = records.Where(x => x.Utc >= breadcrumb.SessionStartedUtc && x.Utc <= detectedUtc).OrderByDescending(x => x.Utc).ToList();
            var selected = ordered.FirstOrDefault(x => x.ExceptionCode != null) ?? ordered.FirstOrDefault();
            // MinutesAlive is clamped at zero and memory outside 0 to 1048575 becomes null; status
            // is found when a record was selected, otherwise it depends on whether collection
            // completed.
            return new ClientDeathRecord { EventId = breadcrumb.SessionId, SessionId = breadcrumb.SessionId, DetectedUtc = detectedUtc, SessionStartedUtc = breadcrumb.SessionStartedUtc, Cause = selected == null ? "unknown" : "windows-failure-record", CauseKnown = selected != null, ExceptionCode = selected?.ExceptionCode, FaultingModule = selected?.FaultingModule, BucketId = ordered.Select(x => x.BucketId).FirstOrDefault(x => !string.IsNullOrEmpty(x)), MinutesAlive = Math.Max(0, (breadcrumb.Utc - breadcrumb.SessionStartedUtc).TotalMinutes), Section = SafeToken(breadcrumb.Section), AppMemoryMB = breadcrumb.AppMemoryMB >= 0 && breadcrumb.AppMemoryMB < 1048576 ? breadcrumb.AppMemoryMB : null, WindowsEvidenceStatus = selected != null ? "found" : collectionComplete ? "none-found" : "collection-incomplete" };
        }
        /// <summary>
        /// A previously known cause is never replaced by an unknown one; when the new cause is
        /// known, a code, module or bucket missing from the new selection is filled from the prior
        /// record.
        /// </summary>
        public static ClientDeathRecord Enrich(ClientDeathRecord prior, IEnumerable<ClientDeathWindowsRecord> records, bool complete)
        {
            // The last breadcrumb time is rebuilt as start plus MinutesAlive, and a null memory
            // value becomes -1 so that Create maps it back to null.
            var current = Create(new SessionBreadcrumb { SessionId = prior.SessionId, SessionStartedUtc = prior.SessionStartedUtc, Utc = prior.SessionStartedUtc.AddMinutes(prior.MinutesAlive), Section = prior.Section, AppMemoryMB = prior.AppMemoryMB ?? -1 }, prior.DetectedUtc, records, complete);
            if (!current.CauseKnown && prior.CauseKnown) return prior;
            if (current.CauseKnown) { current.ExceptionCode = current.ExceptionCode ?? prior.ExceptionCode; current.FaultingModule = current.FaultingModule ?? prior.FaultingModule; current.BucketId = current.BucketId ?? prior.BucketId; }
            return current;
        }
    }
}
