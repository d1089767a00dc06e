/*
 * Reads the installer's JSON result into an immutable summary. TryParse checks the Tool marker,
 * then gathers failed, warning and skipped steps along with timing, version and flag fields; it
 * returns null on anything it cannot use. DetailProperties turns the collected step problems into
 * telemetry key/value pairs, with a cap per step and a cap overall. Newer picks the later of two
 * parsed summaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Setup
{
    /// <summary>
    /// Immutable, path-neutral projection of the installer's structured result.
    /// The product parses installer-owned data once, then the telemetry and UI
    /// layers consume an explicit fact instead of interpreting raw JSON again.
    /// </summary>
    public sealed class InstallerResultSummary
    {
        /// <summary>
        /// Property-bag prefix for installer per-step diagnostic detail, e.g.
        /// "installerDetail.&lt;step name&gt;" = "warning: ...".
        /// </summary>
        public const string DetailPropertyPrefix = "installerDetail.";

        /// <summary>Per-step cap.</summary>
        public const int MaxDetailChars = 8000;

        /// <summary>Whole-map cap across all detail properties.</summary>
        public const int MaxTotalDetailChars = 32000;

        /// <summary>
        /// Appended to any value shortened by Cut. It is 28 characters long, and that length is
        /// taken out of the allowance before the value is truncated.
        /// </summary>
        public const string CutMarker = " [cut: telemetry size limit]";

        public DateTimeOffset? StartedAtUtc { get; private set; }

        public DateTimeOffset? FinishedAtUtc { get; private set; }

        public int? DurationSeconds { get; private set; }

        public string AppPackageVersion { get; private set; }

        public string ShareAnswer { get; private set; }

        public bool DryRun { get; private set; }

        public IReadOnlyList<string> WarningSteps { get; private set; }

        public IReadOnlyList<string> FailedSteps { get; private set; }

        public IReadOnlyList<InstallerStepProblem> Problems { get; private set; }

        /// <summary>
        /// Flattens every warning/failed/skipped step's diagnostic detail into
        /// telemetry properties: one key per step, capped per step and in total.
        /// </summary>
        public IDictionary<string, string> DetailProperties()
        {
            // Keys are kept in first-seen order so the total budget is used up in step order.
            // Dictionary enumeration order would not guarantee that.
            List<string> orderedKeys = new List<string>();
            Dictionary<string, string> combined = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (InstallerStepProblem problem in Problems ?? new List<InstallerStepProblem>())
            {
                string key = DetailPropertyPrefix + problem.Name;
                string line = problem.Status + ": " + (problem.Detail ?? string.Empty);
                string existing;
                // Steps that share a name are joined into one property, separated by " | ".
                if (combined.TryGetValue(key, out existing))
                    combined[key] = existing + " | " + line; // rare: duplicate step name
                else
                {
                    combined[key] = line;
                    orderedKeys.Add(key);
                }
            }

            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            int remainingBudget = MaxTotalDetailChars;
            foreach (string key in orderedKeys)
            {
                // Each value gets the smaller of the per-step cap and whatever remains of the
                // total. Example: a 10000-character detail becomes 7972 characters plus the
                // marker, which leaves 24000 for later steps.
                string value = Cut(combined[key], Math.Min(MaxDetailChars, remainingBudget));
                result[key] = value;
                // Math.Max keeps the budget at zero or above. Once it is spent, later values go
                // through Cut with a limit of 0.
                remainingBudget = Math.Max(0, remainingBudget - value.Length);
            }
            return result;
        }

        /// <summary>
        /// Chooses the newer of two result snapshots. StartedAtUtc is the run
        /// identity; GeneratedAt is the fallback only when a summary lacks a
        /// start time.
        /// </summary>
        public static InstallerResultSummary Newer(
            InstallerResultSummary first,
            InstallerResultSummary second)
        {
            if (first == null)
            {
                return second;
            }
            if (second == null)
            {
                return first;
            }

            // A summary with no start time is identified by its finish (GeneratedAt) time instead.
            DateTimeOffset? firstIdentity = first.StartedAtUtc ?? first.FinishedAtUtc;
            DateTimeOffset? secondIdentity = second.StartedAtUtc ?? second.FinishedAtUtc;
            // A summary with no time at all loses to one that has a time. If neither has one,
            // first is returned.
            if (!secondIdentity.HasValue)
            {
                return first;
            }
            if (!firstIdentity.HasValue)
            {
                return second;
            }

            // When the times are equal, first is kept.
            return secondIdentity.Value.CompareTo(firstIdentity.Value) > 0 ? second : first;
        }

        private static string Cut(string value, int max)
        {
            // Values no longer than the marker are returned whole, even when they exceed max. This
            // means a spent budget can still let short values through.
            if (value.Length <= max || value.Length <= CutMarker.Length)
            {
                return value;
            }
            // When max leaves no room for any text before the marker, only the trimmed marker is
            // returned.
            if (max <= CutMarker.Length)
            {
                return CutMarker.Trim();
            }
            int take = max - CutMarker.Length;
            // Moves the cut back one character so it does not split a UTF-16 surrogate pair.
            if (char.IsHighSurrogate(value[take - 1]))
            {
                take--;
            }
            return value.Substring(0, take) + CutMarker;
        }

        /// <summary>
        /// Returns null for blank input, for JSON that is not an object, for a Tool other than the
        /// expected installer name, and for any exception thrown while parsing.
        /// </summary>
        public static InstallerResultSummary TryParse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                JObject root;
                using (JsonTextReader jsonReader = new JsonTextReader(new StringReader(
                    json.TrimStart('\uFEFF'))))
                {
                    // Keeps timestamps as plain strings, so ReadTime parses them with its own
                    // culture and local-time rules.
                    jsonReader.DateParseHandling = DateParseHandling.None;
                    root = JToken.ReadFrom(jsonReader) as JObject;
                }
                if (root == null
                    || !string.Equals(
                        Text(root["Tool"]),
                        "Install-DradeZaField",
                        StringComparison.Ordinal))
                {
                    return null;
                }

                List<string> warnings = new List<string>();
                List<string> failed = new List<string>();
                List<InstallerStepProblem> problems = new List<InstallerStepProblem>();
                JArray steps = root["Steps"] as JArray;
                if (steps != null)
                {
                    foreach (JObject step in steps.OfType<JObject>())
                    {
                        string name = Text(step["Name"]);
                        string status = Text(step["Status"]);
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            // Steps without a name are left out of every list.
                            continue;
                        }
                        if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
                        {
                            failed.Add(name);
                        }
                        else if (string.Equals(status, "warning", StringComparison.OrdinalIgnoreCase))
                        {
                            warnings.Add(name);
                        }
                        else if (!string.Equals(status, "skipped", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // status cannot be null here because it matched one of the three values.
                        // It is lowercased so telemetry lines are consistent.
                        problems.Add(new InstallerStepProblem(name, status.ToLowerInvariant(), Text(step["Detail"]) ?? string.Empty));
                    }
                }

                // The registered version is preferred, and the package version is used only when
                // the registered one is blank.
                string registeredVersion = Artifact(root, "RegisteredAppVersion");
                string packageVersion = Artifact(root, "AppPackageVersion");
                int duration = 0;
                JToken durationToken = root["DurationSeconds"];
                // A float token is turned into text with a decimal point, for example "12.5",
                // which fails the integer parse. Such a value gives a null duration.
                bool hasDuration = durationToken != null
                    && (durationToken.Type == JTokenType.Integer
                        || durationToken.Type == JTokenType.Float
                        || durationToken.Type == JTokenType.String)
                    && int.TryParse(
                        Convert.ToString(((JValue)durationToken).Value, CultureInfo.InvariantCulture),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out duration);
                if (!hasDuration)
                {
                    duration = 0;
                }
                // DryRun is true only for a JSON boolean true. A string such as "true" leaves it
                // false.
                JToken dryRunToken = root["DryRun"];

                return new InstallerResultSummary
                {
                    StartedAtUtc = ReadTime(root["StartedAt"]),
                    FinishedAtUtc = ReadTime(root["GeneratedAt"]),
                    DurationSeconds = hasDuration ? duration : null,
                    AppPackageVersion = !string.IsNullOrWhiteSpace(registeredVersion)
                        ? registeredVersion
                        : string.IsNullOrWhiteSpace(packageVersion) ? null : packageVersion,
                    ShareAnswer = Text(root["InboxShareAnswer"]),
                    DryRun = dryRunToken != null
                        && dryRunToken.Type == JTokenType.Boolean
                        && (bool)dryRunToken,
                    WarningSteps = warnings,
                    FailedSteps = failed,
                    Problems = problems
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the Value of the first artifact whose Name matches exactly, or null when there
        /// is no Artifacts array or no match.
        /// </summary>
        private static string Artifact(JObject root, string name)
        {
            JArray artifacts = root["Artifacts"] as JArray;
            if (artifacts == null)
            {
                return null;
            }
            JObject artifact = artifacts.OfType<JObject>()
                .FirstOrDefault(item => string.Equals(Text(item["Name"]), name, StringComparison.Ordinal));
            return artifact == null ? null : Text(artifact["Value"]);
        }

        /// <summary>
        /// Objects and arrays yield null. Scalar values are rendered as invariant-culture text.
        /// </summary>
        private static string Text(JToken token)
        {
            return token == null
                || token.Type == JTokenType.Null
                || !(token is JValue)
                ? null
                : Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Times without an offset are taken as local time and then converted to UTC. Blank or
        /// unparsable text gives null.
        /// </summary>
        private static DateTimeOffset? ReadTime(JToken token)
        {
            string raw = Text(token);
            if (!string.IsNullOrWhiteSpace(raw)
                && DateTimeOffset.TryParse(
                    raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal,
                    out DateTimeOffset parsed))
            {
                return parsed.ToUniversalTime();
            }
            return null;
        }
    }

    /// <summary>
    /// One failed, warning or skipped installer step, with its lowercased status and its detail
    /// text (empty when the step had none).
    /// </summary>
    public sealed class InstallerStepProblem
    {
        public InstallerStepProblem(string name, string status, string detail)
        {
            Name = name;
            Status = status;
            Detail = detail;
        }

        public string Name { get; }
        public string Status { get; }
        public string Detail { get; }
    }
}
