/*
 * Turns raw queue events into display entries. Build drops null events, sorts the rest by time and
 * then by original position, and routes each event to one kind of group. Commitment events are
 * grouped by transaction uid, verify events by a run from one source, receive and repository
 * events by SOP instance uid, and all other events by identical summary and detail text. Each
 * group remembers where its first event fell. A second pass emits one QueueEntry per group in that
 * order through ImageEntry, ConfirmationEntry, CheckEntry or PlainEntry. Those builders read facts
 * from the detail text as name=value tokens through Token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Connections
{
    public sealed class QueueEvent
    {
        /// <summary>
        /// Used to order events in Build and copied to the resulting entry's time.
        /// </summary>
        public long WhenUtcTicks;

        public bool Failed;

        public bool Warning;

        /// <summary>
        /// Compared trimmed and case-insensitively through Is, for example against "Receive",
        /// "Repository", "MWL" or "Listener".
        /// </summary>
        public string Category = "";

        public string TimeText = "";

        public string Peer = "";

        public string Summary = "";

        /// <summary>
        /// Holds the name=value tokens, such as stage, outcome and sopInstanceUid, that drive all
        /// grouping and wording.
        /// </summary>
        public string Detail = "";

        public string Patient = "";

        public string State = "";

        /// <summary>
        /// JoinRaw and PlainEntry prefer this over Detail when it is not empty.
        /// </summary>
        public string Raw = "";
    }

    public static class QueueEventWords
    {
        public const string KindArrived = "arrived";

        public const string KindSent = "sent";

        public const string KindConfirm = "confirm";

        /// <summary>
        /// Used for connection checks and for background plain entries; non-background plain
        /// entries take the caller's mainKind.
        /// </summary>
        public const string KindOther = "other";

        public static List<QueueEntry> Build(IList<QueueEvent> events, string mainKind)
        {
            var entries = new List<QueueEntry>();
            var sorted = new List<QueueEvent>();
            // A null event list is treated as empty, and null events inside it are skipped.
            foreach (var source in events ?? new QueueEvent[0])
            {
                if (source != null)
                    sorted.Add(source);
            }
            // The original index breaks ties between equal timestamps. List.Sort is not stable, so
            // without the index, events with the same tick could reorder between calls.
            var indexed = new List<KeyValuePair<int, QueueEvent>>();
            for (var i = 0; i < sorted.Count; i++)
                indexed.Add(new KeyValuePair<int, QueueEvent>(i, sorted[i]));
            indexed.Sort(delegate(KeyValuePair<int, QueueEvent> a, KeyValuePair<int, QueueEvent> b)
            {
                var byTime = a.Value.WhenUtcTicks.CompareTo(b.Value.WhenUtcTicks);
                if (byTime == 0)
                    return a.Key.CompareTo(b.Key);
                return byTime;
            });
            var imageGroups = new Dictionary<string, List<QueueEvent>>(StringComparer.Ordinal);
            var confirmGroups = new Dictionary<string, List<QueueEvent>>(StringComparer.Ordinal);
            var checkGroups = new List<List<QueueEvent>>();
            // Keyed case-insensitively by source AE title (or peer) plus resolved source. An entry
            // here means a check run from that source that has not yet completed or failed.
            var openChecks = new Dictionary<string, List<QueueEvent>>(StringComparer.OrdinalIgnoreCase);
            // Each item is either a group key string (tagged "key") or a check list itself (tagged
            // "check"). Check runs are added per run, so two runs from one source become two
            // entries.
            var outputOrder = new List<KeyValuePair<string, object>>();
            var plainGroups = new Dictionary<string, List<QueueEvent>>(StringComparer.Ordinal);
            foreach (var pair in indexed)
            {
                var e = pair.Value;
                var stage = Token(e.Detail, "stage") ?? string.Empty;
                var resourceId = Token(e.Detail, "sopInstanceUid") ?? Token(e.Detail, "preflightSopInstanceUid");
                var commitId = Token(e.Detail, "transactionUid");
                // Commitment events in a startup stage, or those without a transactionUid, skip
                // this branch and end up in plain grouping.
                if (!stage.StartsWith("startup-", StringComparison.OrdinalIgnoreCase)
                    && Is(e.Category, "Storage Commitment") && !string.IsNullOrEmpty(commitId))
                {
                    Add(confirmGroups, outputOrder, "confirm:" + commitId, e);
                    continue;
                }
                if (Is(e.Category, "Remote SCU") && stage.StartsWith("verify", StringComparison.OrdinalIgnoreCase))
                {
                    var checkKey = (Token(e.Detail, "sourceAeTitle") ?? e.Peer ?? string.Empty)
                        + "|" + (Token(e.Detail, "resolvedSource") ?? string.Empty);
                    List<QueueEvent> check;
                    // A verify-start always opens a new run, even if an earlier run from the same
                    // source never finished. Other verify stages join the open run, or start one
                    // if none is open.
                    if (string.Equals(stage, "verify-start", StringComparison.OrdinalIgnoreCase)
                        || !openChecks.TryGetValue(checkKey, out check))
                    {
                        check = new List<QueueEvent>();
                        checkGroups.Add(check);
                        openChecks[checkKey] = check;
                        outputOrder.Add(new KeyValuePair<string, object>("check", check));
                    }
                    check.Add(e);
                    // After a completing or failing stage, the next verify event from this source
                    // starts a new run.
                    if (string.Equals(stage, "verify-complete", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(stage, "verify-failed", StringComparison.OrdinalIgnoreCase))
                        openChecks.Remove(checkKey);
                    continue;
                }
                // Receive and repository events without any SOP instance uid fall through to plain
                // grouping.
                if ((Is(e.Category, "Receive") || Is(e.Category, "Repository"))
                    && !string.IsNullOrEmpty(resourceId))
                {
                    Add(imageGroups, outputOrder, "image:" + resourceId, e);
                    continue;
                }
                // Only events with exactly the same summary and detail share a plain group. The
                // group's size becomes the "N times" count.
                var identity = (e.Summary ?? string.Empty) + "\n" + (e.Detail ?? string.Empty);
                Add(plainGroups, outputOrder, "plain:" + identity, e);
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var output in outputOrder)
            {
                if (output.Value is List<QueueEvent>)
                {
                    // Check runs are built directly from the stored list, with no dictionary
                    // lookup.
                    entries.Add(CheckEntry((List<QueueEvent>)output.Value));
                    continue;
                }
                var key = (string)output.Value;
                if (!seen.Add(key))
                    continue;
                // The key prefix tells which dictionary holds the group's events.
                if (key.StartsWith("image:", StringComparison.Ordinal))
                    entries.Add(ImageEntry(imageGroups[key]));
                else if (key.StartsWith("confirm:", StringComparison.Ordinal))
                    entries.Add(ConfirmationEntry(confirmGroups[key]));
                else
                    entries.Add(PlainEntry(plainGroups[key], mainKind));
            }
            return entries;
        }

        /// <summary>
        /// Creates the group and records its key in the output order only for the first event, so
        /// the group appears at its first event's position in time order.
        /// </summary>
        private static void Add(Dictionary<string, List<QueueEvent>> groups, List<KeyValuePair<string, object>> order,
            string key, QueueEvent e)
        {
            List<QueueEvent> group;
            if (!groups.TryGetValue(key, out group))
            {
                group = new List<QueueEvent>();
                groups[key] = group;
                order.Add(new KeyValuePair<string, object>("key", key));
            }
            group.Add(e);
        }

        /// <summary>
        /// Combines all events for one image. Device, study uid and patient come from the first
        /// event that has them, and the outcome flags are OR'd across all events. Failure outranks
        /// quarantine, then retained, then duplicate, then accepted, then "Receiving". Example: a
        /// c-store-accepted event followed by outcome registration-failed gives "Not saved" with
        /// State "Failed".
        /// </summary>
        private static QueueEntry ImageEntry(List<QueueEvent> lines)
        {
            var last = lines[lines.Count - 1];
            var modality = string.Empty;
            var accession = string.Empty;
            var patient = string.Empty;
            var accepted = false;
            var failed = false;
            var quarantined = false;
            var duplicate = false;
            var retained = false;
            foreach (var e in lines)
            {
                var stage = Token(e.Detail, "stage") ?? string.Empty;
                var outcome = Token(e.Detail, "outcome") ?? string.Empty;
                modality = First(modality, Token(e.Detail, "requestorAe"), e.Peer);
                accession = First(accession, Token(e.Detail, "studyInstanceUid"));
                patient = First(patient, e.Patient);
                accepted |= Same(stage, "c-store-accepted");
                // Any stage that starts with "c-store-promotion-" counts as a failure, whatever
                // its suffix.
                failed |= e.Failed || Same(stage, "c-store-queue-trigger-failed")
                    || Same(stage, "working-folder-trigger-failed") || Same(stage, "c-store-processing-failure")
                    || Same(stage, "c-store-resource-limitation")
                    || stage.StartsWith("c-store-promotion-", StringComparison.OrdinalIgnoreCase)
                    || Same(outcome, "registration-failed")
                    || Same(outcome, "c-store-processing-failure")
                    || Same(outcome, "c-store-resource-limitation");
                // Besides the outcome token, the literal phrase "Quarantined conflicting" anywhere
                // in the detail also marks quarantine.
                quarantined |= Same(outcome, "retained-conflict-quarantined")
                    || (e.Detail ?? string.Empty).IndexOf("Quarantined conflicting", StringComparison.OrdinalIgnoreCase) >= 0;
                duplicate |= Same(outcome, "retained-duplicate-skipped");
                retained |= Same(stage, "c-store-non-renderable-retained")
                    || Same(stage, "c-store-companion-retained")
                    || Same(outcome, "retained-non-renderable-skipped-import")
                    || Same(outcome, "retained-companion-skipped-import");
            }
            string text;
            var state = string.Empty;
            var look = false;
            if (failed)
            {
                text = "Not saved";
                state = "Failed";
                look = true;
            }
            else if (quarantined)
            {
                text = "Kept aside: same ID, different content";
                state = "Kept aside";
                look = true;
            }
            else if (retained)
                text = "Kept, not viewable";
            else if (duplicate && !accepted)
                text = "Already here";
            else if (accepted)
                text = "Received";
            else
                text = "Receiving";
            // "DICOM" is used when no requestor AE or peer was found.
            var peer = string.IsNullOrEmpty(modality) ? "DICOM" : modality;
            return new QueueEntry
            {
                Kind = KindArrived,
                Who = peer,
                What = text,
                Extra = string.Empty,
                Beside = patient,
                Device = peer,
                FoldKey = "image|" + peer + "|" + (string.IsNullOrEmpty(accession)
                    ? (Token(last.Detail, "sopInstanceUid") ?? string.Empty)
                    : accession),
                WhenUtcTicks = last.WhenUtcTicks,
                State = state,
                Look = look,
                ChildWho = last.TimeText ?? string.Empty,
                ChildWhat = text,
                Weight = 1,
                Raw = JoinRaw(lines)
            };
        }

        /// <summary>
        /// Combines one storage-commitment transaction. The counts start at -1 for "not reported",
        /// and each later parsable token overwrites them. The wording follows the highest-ranked
        /// stage seen. Example: the stages journaled, event-report-attempt and event-report-retry
        /// leave retry as latest, giving "Confirmation not delivered" with "will try again" and
        /// State "Waiting".
        /// </summary>
        private static QueueEntry ConfirmationEntry(List<QueueEvent> lines)
        {
            var last = lines[lines.Count - 1];
            var modality = string.Empty;
            var requested = -1;
            var confirmed = -1;
            var refused = -1;
            var latestStage = string.Empty;
            var latestDetail = string.Empty;
            var failed = false;
            foreach (var e in lines)
            {
                var stage = Token(e.Detail, "stage") ?? string.Empty;
                modality = First(modality, Token(e.Detail, "requestorAe"), e.Peer);
                requested = Number(e.Detail, "requestedCount", requested);
                confirmed = Number(e.Detail, "successCount", confirmed);
                refused = Number(e.Detail, "failureCount", refused);
                // Uses >= so that a later event of equal rank replaces the stored stage and
                // detail. Among the failure stages, which all rank 6, the most recent one wins.
                if (Rank(stage) >= Rank(latestStage))
                {
                    latestStage = stage;
                    latestDetail = e.Detail ?? string.Empty;
                }
                // This is checked only after the other stage cases, so an earlier error shows only
                // if the latest stage matched none of them.
                failed |= Same(stage, "error");
            }
            var count = Images(requested);
            string text;
            var extra = string.Empty;
            var state = string.Empty;
            var look = false;
            if (Same(latestStage, "rejected"))
            {
                text = "Asked to confirm " + count;
                // Only the untrusted-callback-destination failure reads "not allowed yet"; every
                // other rejection reads "refused".
                extra = Same(Token(latestDetail, "failureDetail") ?? string.Empty, "untrusted-callback-destination")
                    ? "not allowed yet" : "refused";
                state = "Refused";
                look = true;
            }
            else if (Same(latestStage, "event-report-succeeded"))
            {
                var partial = refused > 0;
                // A partial result names exact numbers only when both are known. Example:
                // requested 5, success 3, failure 2 gives "Confirmed 3 of 5 images". If requested
                // is unknown, it falls back to the generic count text.
                text = partial && confirmed >= 0 && requested > 0
                    ? "Confirmed " + confirmed.ToString(CultureInfo.InvariantCulture) + " of "
                        + requested.ToString(CultureInfo.InvariantCulture) + " images"
                    : "Confirmed " + count;
                state = partial ? "Partly" : "Sent";
                look = partial;
            }
            else if (Same(latestStage, "event-report-failed") || Same(latestStage, "event-report-error")
                || Same(latestStage, "event-report-dispatch-exception"))
            {
                text = "Confirmation not delivered";
                extra = WhyNotDelivered(latestDetail);
                state = "Failed";
                look = true;
            }
            else if (Same(latestStage, "event-report-pending-durability"))
            {
                text = "Waiting for the images to reach Unified";
                state = "Waiting";
            }
            else if (Same(latestStage, "event-report-retry"))
            {
                text = "Confirmation not delivered";
                extra = "will try again";
                state = "Waiting";
            }
            else if (failed || Same(latestStage, "error"))
            {
                text = "Could not record the request";
                state = "Failed";
                look = true;
            }
            else if (Same(latestStage, "event-report-attempt") || Same(latestStage, "journaled"))
                text = "Sending the confirmation";
            else
                text = "Asked to confirm " + count;
            var peer = string.IsNullOrEmpty(modality) ? "DICOM" : modality;
            return new QueueEntry
            {
                Kind = KindConfirm,
                Who = peer,
                What = text,
                Extra = extra,
                Device = peer,
                FoldKey = "confirm|" + peer + "|" + text + "|" + extra,
                WhenUtcTicks = last.WhenUtcTicks,
                State = state,
                Look = look,
                ChildWho = last.TimeText ?? string.Empty,
                ChildWhat = Images(requested),
                Weight = 1,
                Raw = JoinRaw(lines)
            };
        }

        /// <summary>
        /// Orders stages from request to the final outcome, compared case-insensitively. Success
        /// ranks 7, above the failure stages at 6, so a failure event after a success does not
        /// replace it. Unknown stages rank 1, like "request".
        /// </summary>
        private static int Rank(string stage)
        {
            switch ((stage ?? string.Empty).ToLowerInvariant())
            {
                case "":
                    return 0;
                case "request":
                    return 1;
                case "journaled":
                    return 2;
                case "event-report-attempt":
                    return 3;
                case "event-report-retry":
                    return 4;
                case "event-report-pending-durability":
                    return 5;
                case "event-report-error":
                case "event-report-dispatch-exception":
                case "error":
                case "rejected":
                case "event-report-failed":
                    return 6;
                case "event-report-succeeded":
                    return 7;
                default:
                    return 1;
            }
        }

        private static string WhyNotDelivered(string detail)
        {
            detail = detail ?? string.Empty;
            // Association rejection is checked before response failure; any other detail gives the
            // generic "could not reach the device".
            if (detail.IndexOf("Association rejected", StringComparison.OrdinalIgnoreCase) >= 0
                || detail.IndexOf("association-rejected", StringComparison.OrdinalIgnoreCase) >= 0)
                return "the device refused the connection";
            if (detail.IndexOf("event-report-response-failed", StringComparison.OrdinalIgnoreCase) >= 0)
                return "the device answered with an error";
            return "could not reach the device";
        }

        /// <summary>
        /// Combines one verify run. The outcome is taken from the last verify-complete or
        /// verify-failed detail token; a verify-error only supplies an outcome while none is set. A
        /// finished run whose outcome is empty or not a success reads as failed. For example, a
        /// verify-complete without a detail token gives "Connection check: no answer".
        /// </summary>
        private static QueueEntry CheckEntry(List<QueueEvent> lines)
        {
            var last = lines[lines.Count - 1];
            var sourceName = string.Empty;
            var resolved = string.Empty;
            var outcome = string.Empty;
            var finished = false;
            foreach (var e in lines)
            {
                sourceName = First(sourceName, Token(e.Detail, "sourceAeTitle"), e.Peer);
                resolved = First(resolved, Token(e.Detail, "resolvedSource"));
                var stage = Token(e.Detail, "stage") ?? string.Empty;
                if (Same(stage, "verify-complete") || Same(stage, "verify-failed"))
                {
                    finished = true;
                    outcome = Token(e.Detail, "detail") ?? string.Empty;
                }
                else if (Same(stage, "verify-error") && outcome.Length == 0)
                    outcome = Token(e.Detail, "detail") ?? "error";
            }
            string text;
            var state = string.Empty;
            var look = false;
            // A bare "success" or any outcome that starts with "echo-success" counts as answered.
            if (Same(outcome, "success") || outcome.StartsWith("echo-success", StringComparison.OrdinalIgnoreCase))
                text = "Connection check: answered";
            else if (!finished && outcome.Length == 0)
                text = "Connection check";
            else
            {
                text = Same(outcome, "association-rejected") || Same(outcome, "association-not-accepted")
                    ? "Connection check: refused" : "Connection check: no answer";
                state = "Failed";
                look = true;
            }
            // The text after the last colon of resolvedSource becomes the extra. For example,
            // "host:104" gives "port 104". No colon, a leading colon or a trailing colon gives no
            // extra.
            var colon = resolved.LastIndexOf(':');
            var extra = colon > 0 && colon < resolved.Length - 1 ? "port " + resolved.Substring(colon + 1) : string.Empty;
            var device = string.IsNullOrEmpty(sourceName) ? "DICOM" : sourceName;
            return new QueueEntry
            {
                Kind = KindOther,
                Who = device,
                What = text,
                Extra = extra,
                Device = string.Empty,
                FoldKey = "check|" + device + "|" + text + "|" + extra,
                WhenUtcTicks = last.WhenUtcTicks,
                State = state,
                Look = look,
                ChildWho = last.TimeText ?? string.Empty,
                ChildWhat = text,
                Weight = 1,
                Raw = JoinRaw(lines)
            };
        }

        /// <summary>
        /// Builds an entry from a group of identical events. The latest event by ticks supplies
        /// every field, and a tie keeps the earlier event. Worklist, listener, startup-stage and
        /// repository "confirmed" events count as background. Background entries get KindOther, a
        /// fold key and a State only on error. Other entries take mainKind, a device and the
        /// event's own state.
        /// </summary>
        private static QueueEntry PlainEntry(List<QueueEvent> lines, string mainKind)
        {
            QueueEvent latest = lines[0];
            foreach (var e in lines)
            {
                if (e.WhenUtcTicks > latest.WhenUtcTicks)
                    latest = e;
            }
            var count = lines.Count;
            var detail = latest.Detail ?? string.Empty;
            var stage = Token(detail, "stage") ?? string.Empty;
            var worklist = Is(latest.Category, "MWL");
            var listener = Is(latest.Category, "Listener");
            var startup = stage.StartsWith("startup-", StringComparison.OrdinalIgnoreCase);
            var confirmed = Is(latest.Category, "Repository") && Same(stage, "confirmed");
            var background = worklist || listener || startup || confirmed;
            // A sync-failed stage marks an error even when the event's Failed flag is not set.
            var isError = latest.Failed || Same(stage, "sync-failed");
            var text = Normalize(latest.Summary) ?? "Activity";
            var repeat = count + " times";
            // With 3 events, background entries read "3 times" and other entries read "seen 3
            // times"; a single event gets no extra.
            var extra = count > 1 ? (background ? repeat : "seen " + repeat) : string.Empty;
            // Falls back from peer, to category, to "DICOM".
            var who = Normalize(latest.Peer) ?? Normalize(latest.Category) ?? "DICOM";
            if (worklist)
            {
                who = "Worklist sync";
                // The worklist wording may replace the repeat count with an entry count.
                WorklistWords(detail, ref text, ref extra);
            }
            else if (confirmed)
            {
                who = "Unified";
                text = "Image saved";
            }
            else if (background)
            {
                who = listener ? "Listener" : Normalize(latest.Category) ?? "DICOM";
                text = startup ? "Startup check" : SentenceOnly(text);
            }
            else
                text = WithoutRepeats(SentenceOnly(text), who);
            return new QueueEntry
            {
                Kind = background ? KindOther : mainKind,
                Who = who,
                What = text,
                Extra = extra,
                Beside = Normalize(latest.Patient) ?? string.Empty,
                Device = background ? string.Empty : (Normalize(latest.Peer) ?? string.Empty),
                FoldKey = background ? (latest.Category ?? string.Empty) + "|" + who + "|" + text : string.Empty,
                WhenUtcTicks = latest.WhenUtcTicks,
                State = background ? (isError ? (Normalize(latest.State) ?? "Failed") : string.Empty) : (Normalize(latest.State) ?? string.Empty),
                Look = background ? isError : (latest.Failed || latest.Warning),
                ChildWho = latest.TimeText ?? string.Empty,
                ChildWhat = detail,
                Raw = string.IsNullOrEmpty(latest.Raw) ? detail : latest.Raw
            };
        }

        /// <summary>
        /// Unlike most checks in this class, stage names are compared ordinally and
        /// case-sensitively. An unrecognised stage leaves what and extra unchanged.
        /// </summary>
        public static void WorklistWords(string detail, ref string what, ref string extra)
        {
            var stage = Token(detail, "stage");
            if (string.Equals(stage, "sync-start"))
            {
                what = "Started";
                return;
            }
            if (string.Equals(stage, "sync-succeeded"))
            {
                what = "Finished";
                var kept = Token(detail, "entryCount");
                // If entryCount is missing, the previous extra, such as the repeat count, is kept.
                extra = kept == null ? extra : kept + " entries kept";
                return;
            }
            if (string.Equals(stage, "sync-failed"))
            {
                what = "Failed";
                return;
            }
            if (string.Equals(stage, "entry-dropped-shallow"))
            {
                var reason = Token(detail, "reason");
                // Gives "Entry skipped, no MRN" for reason missing-mrn, "Entry skipped, <reason>"
                // for other reasons, and "Entry skipped" for none.
                what = "Entry skipped"
                    + (string.Equals(reason, "missing-mrn", StringComparison.OrdinalIgnoreCase) ? ", no MRN"
                        : reason == null ? string.Empty : ", " + reason);
            }
        }

        /// <summary>
        /// Keeps only the prose before the first " | " and before the first " name=value" token,
        /// then trims and drops trailing periods. Example: "Sync done. stage=x count=3" becomes
        /// "Sync done".
        /// </summary>
        public static string SentenceOnly(string what)
        {
            what = what ?? string.Empty;
            var cut = what.IndexOf(" | ", StringComparison.Ordinal);
            if (cut > 0)
                what = what.Substring(0, cut);
            var insideWords = Regex.Match(what, @"\s[A-Za-z][A-Za-z0-9]*=\S");
            if (insideWords.Success && insideWords.Index > 0)
                what = what.Substring(0, insideWords.Index);
            return what.Trim().TrimEnd('.').Trim();
        }

        /// <summary>
        /// Removes " (none)" and a trailing " &lt;who&gt;" that repeats the device. Example: with
        /// who "CT1", "Query from CT1" becomes "Query from". An empty result becomes "Activity".
        /// </summary>
        public static string WithoutRepeats(string what, string who)
        {
            what = (what ?? string.Empty).Replace(" (none)", string.Empty).Trim();
            if (!string.IsNullOrEmpty(who) && what.Length > who.Length
                && what.EndsWith(" " + who, StringComparison.OrdinalIgnoreCase))
                what = what.Substring(0, what.Length - who.Length).Trim();
            return what.Length == 0 ? "Activity" : what;
        }

        /// <summary>
        /// Finds the first name= that follows the start of the text, whitespace, '=', ';' or '|',
        /// so "xstage=" never matches "stage". The match is case-sensitive. The value runs to the
        /// next whitespace, ';' or '|', so values cannot contain spaces. Example:
        /// "stage=verify-start;sourceAeTitle=CT1" gives "CT1" for sourceAeTitle. An empty value,
        /// "(none)" or "n/a" returns null.
        /// </summary>
        public static string Token(string detail, string name)
        {
            if (string.IsNullOrEmpty(detail) || string.IsNullOrEmpty(name))
                return null;
            var match = Regex.Match(detail,
                @"(?:^|[\s=;|])" + Regex.Escape(name) + @"=([^\s;|]+)");
            if (!match.Success)
                return null;
            var value = match.Groups[1].Value;
            return value.Length == 0
                || string.Equals(value, "(none)", StringComparison.Ordinal)
                || string.Equals(value, "n/a", StringComparison.Ordinal)
                    ? null : value;
        }

        /// <summary>
        /// Keeps the current value when the token is missing or not an invariant-culture integer.
        /// </summary>
        private static int Number(string detail, string name, int current)
        {
            int parsed;
            var raw = Token(detail, name);
            return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed : current;
        }

        /// <summary>
        /// A count of 1 gives "1 image". Zero and below, including -1 for unknown, give the bare
        /// word "images".
        /// </summary>
        private static string Images(int count)
        {
            if (count == 1)
                return "1 image";
            if (count <= 1)
                return "images";
            return count.ToString(CultureInfo.InvariantCulture) + " images";
        }

        private static bool Is(string category, string name)
        {
            return string.Equals((category ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only a is null-guarded; a null b is compared as-is.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps a non-blank current value, so across a loop the earliest event that supplies a
        /// value wins. Otherwise it returns the first non-blank candidate, trimmed.
        /// </summary>
        private static string First(string current, params string[] candidates)
        {
            if (!string.IsNullOrWhiteSpace(current))
                return current;
            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate.Trim();
            }
            return current ?? string.Empty;
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Uses Raw when present, otherwise Detail, skips blank parts and joins the rest with
        /// newlines.
        /// </summary>
        private static string JoinRaw(List<QueueEvent> lines)
        {
            var pieces = new List<string>();
            foreach (var e in lines)
            {
                var part = string.IsNullOrEmpty(e.Raw) ? e.Detail : e.Raw;
                if (!string.IsNullOrWhiteSpace(part))
                    pieces.Add(part.Trim());
            }
            return string.Join("\n", pieces);
        }
    }
}
