/*
 * Keeps a saved list of devices that asked this app for storage confirmations and were refused,
 * and turns it into rows the configuration screen can show with one-click actions. The list is
 * stored as JSON through ConfigService and is loaded fresh for every operation; each
 * load-change-save happens under Gate, so there is no cached copy to go stale. RecordRefusal adds
 * to the list and raises Changed, and PendingRows checks each waiting request against the
 * registered Remote SCU sources. AllowAsync and UseNewAddressAsync echo the device outside the
 * lock, then re-read the registration and classify it again, saving only if the classification has
 * not changed. Only after a successful save do they clear the request.
 */
using LORVIDEX.Core.Dicom;
using LORVIDEX.Core.Identity;
using AlbeRo.Entities;
using AlbeRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal static class DicomStorageConfirmationRequests
    {
        /// <summary>
        /// Serializes every load-change-save of the request list within this process, so two
        /// callers cannot overwrite each other's edits. Echoes run outside it, because a lock
        /// cannot be held across an await.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>
        /// Raised with a null sender, only from RecordRefusal, after the refusal has been saved.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>
        /// Records one refused confirmation request. The notice and the telemetry are sent only
        /// when the list's Record reports a new or changed entry that Find can read back. Changed
        /// is raised whenever the save completes. Any exception goes to support diagnostics, so the
        /// caller never sees it.
        /// </summary>
        public static void RecordRefusal(string aeTitle, string remoteHost, string callbackResolutionDetail)
        {
            try
            {
                // Disabled and offline destinations are permanent states, not requests:
                // ringing the tower and prompting Allow for them could only ever refuse.
                if (string.Equals(callbackResolutionDetail, "destination-disabled", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(callbackResolutionDetail, "destination-offline", StringComparison.OrdinalIgnoreCase))
                    return;

                // Declared outside the lock because both values are still needed after Gate is
                // released.
                bool recorded;
                StorageConfirmationRequest request;
                lock (Gate)
                {
                    var book = Load();
                    // Record's result decides whether the operator is alerted. Find then reads
                    // back the merged entry, so the telemetry and the message carry its
                    // accumulated Count and last detail.
                    recorded = book.Record(aeTitle, remoteHost, callbackResolutionDetail, DateTimeOffset.UtcNow);
                    request = book.Find(aeTitle, remoteHost);
                    Save(book);
                }

                // Raised after the lock is released, so handlers run without Gate held and can
                // call back into PendingRows.
                RaiseChanged();
                if (!recorded || request == null)
                    return;

                App.LogTelemetry("DicomStorageConfirmationRequested", null, new Dictionary<string, string>
                {
                    ["requestorAe"] = request.AeTitle ?? "(none)",
                    ["remoteHost"] = request.Host ?? "(none)",
                    ["detail"] = request.LastDetail ?? "(none)",
                    ["count"] = request.Count.ToString()
                });
                // Ring once and say what to do.
                App.PostLiveTower(
                    false,
                    $"{request.AeTitle} at {request.Host ?? "an unknown address"} wants storage confirmations: Config > DICOM > Allow",
                    true,
                    false);
            }
            catch (Exception ex)
            {
                // Logged without awaiting, so a failed record never blocks or fails the refusal
                // path that called it.
                App.AppendSupportDiagnosticAsync("DicomStorageConfirmation", $"stage=record-failed ae={aeTitle ?? "(none)"}", ex);
            }
        }

        /// <summary>Requests this device knows about, each classified against the current
        /// Remote SCU list: requests whose source already answers confirmations drop off silently,
        /// the others stay visible with the exact next step.</summary>
        public static IReadOnlyList<StorageConfirmationRow> PendingRows()
        {
            // The whole body is guarded, and on any failure an empty list is returned.
            try
            {
                var rows = new List<StorageConfirmationRow>();
                // The registered sources are read before Gate is taken. A null result becomes an
                // empty array, so every request then counts as unregistered.
                var sources = ConfigService.GetRegisteredDicomRemoteApplicationEntities() ?? Array.Empty<DicomRemoteApplicationEntity>();
                lock (Gate)
                {
                    var book = Load();
                    var changed = false;
                    // Only requests the list treats as pending at this moment are classified.
                    var requests = book.Pending(DateTimeOffset.UtcNow);
                    foreach (var request in requests)
                    {
                        // Matched by AE title only; the address is compared separately below.
                        var existing = sources.FirstOrDefault(entity => AeTitle.Equals(entity?.AETitle, request.AeTitle));
                        // A request is cleared only when both hold: the source answers
                        // confirmations, and it is registered at the same host. A matching name at
                        // another host stays visible as RegisteredElsewhere.
                        if (AnswersConfirmations(existing) &&
                            StorageConfirmationRequestBook.SameHost(existing.Host, request.Host))
                        {
                            // The source at this address already answers: drop the ask silently.
                            changed |= book.Remove(request.AeTitle, request.Host);
                            continue;
                        }
                        // The full pending list is passed so Classify can count how many addresses
                        // the same AE title asked from.
                        rows.Add(Classify(request, existing, requests));
                    }

                    if (changed)
                        Save(book);
                }

                return rows;
            }
            catch (Exception)
            {
                // Defensive: called from XAML binding and navigation paths that must never throw.
                return Array.Empty<StorageConfirmationRow>();
            }
        }

        /// <summary>
        /// Passes a one-day span to the list's Dismiss and saves only when Dismiss reports a
        /// change. The telemetry is logged either way, including when nothing was dismissed.
        /// </summary>
        public static void Dismiss(string aeTitle, string host)
        {
            try
            {
                lock (Gate)
                {
                    var book = Load();
                    if (book.Dismiss(aeTitle, host, DateTimeOffset.UtcNow, TimeSpan.FromDays(1)))
                        Save(book);
                }

                App.LogTelemetry("DicomStorageConfirmationDismissed", null, new Dictionary<string, string>
                {
                    ["requestorAe"] = aeTitle ?? "(none)",
                    ["remoteHost"] = host ?? "(none)"
                });
            }
            catch (Exception ex)
            {
                App.AppendSupportDiagnosticAsync("DicomStorageConfirmation", $"stage=dismiss-failed ae={aeTitle ?? "(none)"}", ex);
            }
        }

        /// <summary>Allow, from the shortcut only: verify the device at the address its
        /// request came from, then either register it as a new source with Commitment Callback
        /// on (nothing registered under that name yet) or add the callback answer to the source
        /// this same name already has. Nothing registered is changed before the echo, and a
        /// source changed in Remote SCU while the echo travels is left alone.</summary>
        public static async Task<StorageConfirmationAllowResult> AllowAsync(string aeTitle, string host)
        {
            // The request and the pending list are captured under the lock. The lock is released
            // before any await.
            StorageConfirmationRequest request;
            IReadOnlyList<StorageConfirmationRequest> pending;
            lock (Gate)
            {
                var book = Load();
                request = book.Find(aeTitle, host);
                pending = book.Pending(DateTimeOffset.UtcNow);
            }

            if (request == null)
                return new StorageConfirmationAllowResult
                {
                    Message = "That request is no longer waiting. If the device still asks, it shows up here again."
                };

            // A request with no usable recorded host cannot be echoed or registered, so it ends
            // here with manual instructions.
            var normalizedHost = StorageConfirmationRequestBook.NormalizeHost(request.Host);
            if (normalizedHost == null)
                return new StorageConfirmationAllowResult
                {
                    Message = "No address was recorded for " + request.AeTitle + ". Add it by hand in Remote SCU (New source, tick Commitment Callback)."
                };

            var existingForClassify = ConfigService.GetRegisteredDicomRemoteApplicationEntity(request.AeTitle);
            // The first classification. Its Kind is kept as the reference that the re-check after
            // the echo must match.
            var row = Classify(request, existingForClassify, pending);
            if (!row.CanAllow)
                return new StorageConfirmationAllowResult { Message = DescribeNoChange(row) };

            // Nothing registered: build a new confirmation source and try the candidate ports.
            // Already registered: probe a copy of the existing source on its own port only.
            var source = row.Kind == StorageConfirmationRowKind.NotRegistered
                ? ConnectionDashboardService.BuildDeviceConfirmationSource(request.AeTitle, normalizedHost, StorageConfirmationRequestBook.CandidatePorts(0)[0])
                : CopyForProbe(ConfigService.GetRegisteredDicomRemoteApplicationEntity(request.AeTitle));

            // Only a new source tries several ports. An existing source keeps the operator's own
            // port, so only that port is echoed.
            var ports = row.Kind == StorageConfirmationRowKind.NotRegistered
                ? StorageConfirmationRequestBook.CandidatePorts(0)
                : (new[] { source.Port });
            // firstEcho keeps the first attempt's response, so a result can still be recorded when
            // no port answers.
            RemoteDicomVerificationResponse firstEcho = null;
            RemoteDicomVerificationResponse successfulEcho = null;
            // Defaults to the first candidate, so a new source that never answers is saved on that
            // port.
            var answeredPort = ports[0];
            foreach (var port in ports)
            {
                // The same probe object is reused for each port. The loop stops at the first port
                // whose echo succeeds. Example: with candidates A and B where only B answers,
                // answeredPort becomes B and firstEcho holds A's failed response.
                source.Port = port;
                var echo = await EchoAsync(source, request.AeTitle, normalizedHost);
                firstEcho ??= echo;
                if (echo?.VerificationSucceeded == true)
                {
                    successfulEcho = echo;
                    answeredPort = port;
                    break;
                }
            }

            // Re-read: whatever happened during the echo, saving must not overwrite a change the
            // operator (or another shortcut) made in Remote SCU while it traveled.
            var current = ConfigService.GetRegisteredDicomRemoteApplicationEntity(request.AeTitle);
            // Reloaded straight from JSON (as Load does), so requests dismissed or cleared during
            // the echo are seen. Only the Kind is compared; if it moved, nothing is written.
            lock (Gate)
            {
                var stillWaiting = StorageConfirmationRequestBook.FromJson(ConfigService.LoadStorageConfirmationRequestsJson())
                    .Pending(DateTimeOffset.UtcNow);
                var recheck = Classify(request, current, stillWaiting);
                if (recheck.Kind != row.Kind)
                {
                    return new StorageConfirmationAllowResult
                    {
                        Message = request.AeTitle + " changed in Remote SCU while this ran, so nothing was saved. " + DescribeNoChange(recheck)
                    };
                }
            }

            // The source may already answer by now: then only the request is cleared.
            if (row.Kind == StorageConfirmationRowKind.AddCallback && AnswersConfirmations(current))
            {
                lock (Gate)
                {
                    var book2 = StorageConfirmationRequestBook.FromJson(ConfigService.LoadStorageConfirmationRequestsJson());
                    book2.Remove(request.AeTitle, normalizedHost);
                    Save(book2);
                }

                return new StorageConfirmationAllowResult
                {
                    Message = request.AeTitle + " at " + normalizedHost + " already gets storage confirmations as registered in Remote SCU. Nothing was changed."
                };
            }

            // A new source gets the port that answered, or the first candidate if none answered,
            // plus a local-retained durability policy.
            if (row.Kind == StorageConfirmationRowKind.NotRegistered)
            {
                source.Port = answeredPort;
                source.StorageCommitmentDurabilityPolicy = "local-retained";
            }
            else
            {
                // Adding an answer to the existing source: the operator's own port and settings
                // stay — only the callback answer and the observation note change.
                source = current;
                // AddToken adds each service only if it is missing, so running this twice does not
                // duplicate entries.
                source.AllowedServices = AddToken(source.AllowedServices, "verification");
                source.AllowedServices = AddToken(source.AllowedServices, "storage-commitment-callback");
            }

            // Records the successful echo if there was one, otherwise the first attempt. The first
            // attempt is null when every echo threw.
            ConfigPage.ApplyVerificationObservation(source, successfulEcho ?? firstEcho);
            // The second argument is the registered title the upsert replaces, or null when a new
            // source is being created.
            ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(source, current?.AETitle);

            // The request is cleared only after the registration has been written, so a failed
            // upsert leaves it pending.
            lock (Gate)
            {
                var book2 = StorageConfirmationRequestBook.FromJson(ConfigService.LoadStorageConfirmationRequestsJson());
                book2.Remove(request.AeTitle, normalizedHost);
                Save(book2);
            }

            // Distinguishes "saved and reachable" from "saved but no port answered". Both outcomes
            // save.
            var answered = successfulEcho != null;
            App.LogTelemetry("DicomStorageConfirmationAllowed", null, new Dictionary<string, string>
            {
                ["requestorAe"] = request.AeTitle,
                ["remoteHost"] = normalizedHost,
                ["port"] = source.Port.ToString(),
                ["portAnswered"] = answered ? "true" : "false",
                ["kind"] = row.Kind == StorageConfirmationRowKind.NotRegistered ? "new-source" : "added-callback",
                ["refusals"] = request.Count.ToString()
            });

            string message;
            // Three outcomes: a callback added to an existing source, a new source that answered,
            // and a new source saved without an answer.
            if (row.Kind == StorageConfirmationRowKind.AddCallback)
            {
                message = $"Added storage confirmations to the existing {request.AeTitle} source at {normalizedHost} (port {source.Port}" +
                          (answered ? " answered an echo" : ", which did not answer an echo") +
                          "). Its address, port and other services were not changed; its last-check note was updated.";
            }
            else if (answered)
            {
                message = $"Allowed {request.AeTitle} at {normalizedHost}, port {source.Port} answered. It is under Remote SCU as a scanner with Commitment Callback on; its next confirmation request gets an answer (on a Zenlelio HFA3, a failed list can be retried with Reset, never Delete). Its patient search can now also find this office's charts.";
            }
            else
            {
                message = $"Saved {request.AeTitle} at {normalizedHost}, port {source.Port}, but no port answered an echo (tried {string.Join(", ", ports)}). Check the device's own DICOM port, then use Verify Remote AE in Remote SCU. Its patient search can now also find this office's charts.";
            }

            return new StorageConfirmationAllowResult { Saved = true, Message = message };
        }

        /// <summary>The same AE title has visited from another address: verify the new address
        /// and move the source to it. The saved name, port and other settings are never
        /// overwritten — the Host changes (and Commitment Callback is turned on if it was off),
        /// and only after the device answers an echo there. A source that was changed in Remote
        /// SCU while the echo traveled is left alone.</summary>
        public static async Task<StorageConfirmationAllowResult> UseNewAddressAsync(string aeTitle, string host)
        {
            // Same snapshot-then-release pattern as AllowAsync.
            StorageConfirmationRequest request;
            IReadOnlyList<StorageConfirmationRequest> pending;
            lock (Gate)
            {
                var book = Load();
                request = book.Find(aeTitle, host);
                pending = book.Pending(DateTimeOffset.UtcNow);
            }

            if (request == null)
                return new StorageConfirmationAllowResult
                {
                    Message = "That request is no longer waiting. If the device still asks, it shows up here again."
                };

            var normalizedHost = StorageConfirmationRequestBook.NormalizeHost(request.Host);
            var existing = ConfigService.GetRegisteredDicomRemoteApplicationEntity(request.AeTitle);
            var row = Classify(request, existing, pending);
            // Stops unless the row allows moving and a source is registered. If a plain Allow
            // would fit, the message points there instead.
            if (!row.CanUseNewAddress || existing == null)
                return new StorageConfirmationAllowResult
                {
                    Message = row.CanAllow
                        ? request.AeTitle + " is not registered at another address; use Allow instead."
                        : DescribeNoChange(row)
                };

            // oldHost is remembered so a host changed by someone else during the echo can be
            // detected below.
            var oldHost = existing.Host;
            // A probe copy pointed at the new host. The registered source is not modified by the
            // echo.
            var source = DicomDeviceAddressFollower.CopyForProbe(existing);
            source.Host = normalizedHost;

            var echo = await DicomDeviceAddressFollower.EchoAsync(source, "DicomStorageConfirmation.use-new-address");
            // A null or failed echo leaves the source untouched; moving needs a confirmed answer
            // at the new address.
            if (echo?.VerificationSucceeded != true)
                return new StorageConfirmationAllowResult
                {
                    Message = $"{request.AeTitle} at {normalizedHost} did not answer an echo on port {source.Port}, so its source was left at {oldHost ?? "its old address"}. Check that the device is on and its DICOM port is {source.Port}, then try again, or change the address in Remote SCU."
                };

            // Re-read: a source changed in Remote SCU while the echo traveled is left alone.
            var current = ConfigService.GetRegisteredDicomRemoteApplicationEntity(request.AeTitle);
            IReadOnlyList<StorageConfirmationRequest> stillWaiting;
            lock (Gate)
            {
                stillWaiting = Load().Pending(DateTimeOffset.UtcNow);
            }

            // Aborts if any of three things happened: the Kind changed, the source was removed, or
            // its host no longer equals oldHost (compared case-insensitively, with null read as
            // empty).
            var recheck = Classify(request, current, stillWaiting);
            if (recheck.Kind != row.Kind || current == null ||
                !string.Equals(current.Host ?? string.Empty, oldHost ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                return new StorageConfirmationAllowResult
                {
                    Message = request.AeTitle + " changed in Remote SCU while this ran, so nothing was saved. " + Describe(recheck, "just now")
                };

            // Read before the commit. The callback services are added only when the source did not
            // already answer.
            var hadCallback = AnswersConfirmations(current);

            // The move and its edits go through the address follower, which receives oldHost and
            // the callback that edits the candidate. A false result means nothing was saved.
            var moved = await DicomDeviceAddressFollower.CommitNewAddressAsync(
                request.AeTitle, oldHost, normalizedHost, "person",
                candidate =>
                {
                    if (!hadCallback)
                    {
                        candidate.AllowedServices = AddToken(candidate.AllowedServices, "verification");
                        candidate.AllowedServices = AddToken(candidate.AllowedServices, "storage-commitment-callback");
                    }
                    ConfigPage.ApplyVerificationObservation(candidate, echo);
                });
            if (!moved)
                return new StorageConfirmationAllowResult
                {
                    Message = request.AeTitle + " changed in Remote SCU while this ran, so nothing was saved."
                };

            // The request is cleared only after the move succeeded.
            lock (Gate)
            {
                var book2 = StorageConfirmationRequestBook.FromJson(ConfigService.LoadStorageConfirmationRequestsJson());
                book2.Remove(request.AeTitle, normalizedHost);
                Save(book2);
            }

            return new StorageConfirmationAllowResult
            {
                Saved = true,
                Message = $"Moved {request.AeTitle} from {oldHost ?? "its old address"} to {normalizedHost} (port {source.Port} answered an echo){(hadCallback ? string.Empty : " and turned Commitment Callback on")}. Its port, name and other settings were not changed; its next confirmation request gets an answer at the new address."
            };
        }

        private static bool AnswersConfirmations(DicomRemoteApplicationEntity entity) =>
            ConfigService.AnswersStorageCommitmentCallback(entity);

        /// <summary>
        /// Builds one summary line plus a per-kind note. Example: Count 1 gives "asked 1 time",
        /// Count 3 gives "asked 3 times".
        /// </summary>
        public static string Describe(StorageConfirmationRow row, string lastSeenText)
        {
            var request = row.Request;
            var summary = $"{request.AeTitle} at {request.Host ?? "an unknown address"} asked {request.Count} {(request.Count == 1 ? "time" : "times")}, last {lastSeenText}.";
            switch (row.Kind)
            {
                case StorageConfirmationRowKind.NotRegistered:
                    return summary + " Not registered yet.";
                case StorageConfirmationRowKind.AddCallback:
                    return summary + " Registered without storage confirmations; Allow adds them.";
                default:
                    return summary + " " + DescribeNoChange(row);
            }
        }

        /// <summary>
        /// Explains why one click changes nothing. NotRegistered and AddCallback fall to the
        /// default and get an empty string.
        /// </summary>
        private static string DescribeNoChange(StorageConfirmationRow row)
        {
            var name = row.Request?.AeTitle ?? "This device";
            switch (row.Kind)
            {
                case StorageConfirmationRowKind.RegisteredElsewhere:
                    return $"A source named {name} is registered at {row.RegisteredHost ?? "another address"}, not at this address. If the device moved, Use the new address checks it with an echo and moves the source here with Commitment Callback on; if it is another device, give it its own AE title instead.";
                case StorageConfirmationRowKind.TurnedOff:
                    return $"{name} is registered but turned off or marked offline in Remote SCU, so one click changes nothing. Turn it on there if its confirmations should be answered.";
                case StorageConfirmationRowKind.SeveralAddresses:
                    return $"{name} asked from more than one address ({row.AllHosts ?? "several addresses"}), so one click changes nothing. Find out which one is the real device and add it in Remote SCU (tick Commitment Callback); give any other device its own AE title.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Decides the action for one request. Checks run in a fixed order: several addresses
        /// (unregistered only), then not registered, then turned off or offline, then registered at
        /// another host, and finally AddCallback.
        /// </summary>
        private static StorageConfirmationRow Classify(StorageConfirmationRequest request, DicomRemoteApplicationEntity existing, IReadOnlyList<StorageConfirmationRequest> pending)
        {
            // Collects the distinct normalized hosts from which the same trimmed AE title asked,
            // ignoring case; a missing host counts as "an unknown address". Example: an
            // unregistered title that asked from host A and host B gives two hosts, so the kind is
            // SeveralAddresses with AllHosts "host A, host B".
            var hosts = (pending ?? Array.Empty<StorageConfirmationRequest>())
                .Where(entry => string.Equals((entry?.AeTitle ?? string.Empty).Trim(), (request?.AeTitle ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(entry => StorageConfirmationRequestBook.NormalizeHost(entry.Host) ?? "an unknown address")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            StorageConfirmationRowKind kind;
            // The several-addresses check applies only to unregistered titles. A registered title
            // is judged by its own host below.
            if (existing == null && hosts.Count > 1)
                kind = StorageConfirmationRowKind.SeveralAddresses;
            else if (existing == null)
                kind = StorageConfirmationRowKind.NotRegistered;
            else if (!existing.IsEnabled || existing.IsMarkedOffline)
                kind = StorageConfirmationRowKind.TurnedOff;
            else if (!StorageConfirmationRequestBook.SameHost(existing.Host, request?.Host))
                kind = StorageConfirmationRowKind.RegisteredElsewhere;
            else
                kind = StorageConfirmationRowKind.AddCallback;

            // RegisteredHost is the saved host even when it matches. AllHosts is filled only when
            // more than one host was seen.
            return new StorageConfirmationRow
            {
                Request = request,
                Kind = kind,
                RegisteredHost = existing?.Host,
                AllHosts = hosts.Count > 1 ? string.Join(", ", hosts) : null
            };
        }

        /// <summary>
        /// Wraps VerifyAsync so any exception becomes a logged null, which the callers treat as
        /// "did not answer".
        /// </summary>
        private static async Task<RemoteDicomVerificationResponse> EchoAsync(DicomRemoteApplicationEntity source, string aeTitle, string host)
        {
            // An echo must never take the app down or leave an Allow click with nothing
            // happening on the screen: log the failure and report "did not answer" instead.
            try
            {
                return await RemoteDicomQueryRetrieveService.Instance.VerifyAsync(new RemoteDicomVerificationCriteria
                {
                    AuditSource = "DicomStorageConfirmation.allow",
                    Source = source
                });
            }
            catch (Exception ex)
            {
                App.AppendSupportDiagnosticAsync("DicomStorageConfirmation", $"stage=allow-echo-failed ae={aeTitle} host={host} port={source?.Port}", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies only the fields the echo needs. Services and policies are left out, and that copy
        /// is never what gets saved.
        /// </summary>
        private static DicomRemoteApplicationEntity CopyForProbe(DicomRemoteApplicationEntity existing) => new()
        {
            FriendlyName = existing.FriendlyName,
            AETitle = existing.AETitle,
            Host = existing.Host,
            Port = existing.Port,
            IsEnabled = existing.IsEnabled,
            UseTls = existing.UseTls
        };

        /// <summary>
        /// Returns a new list with blank entries dropped and the token appended only if no trimmed
        /// entry already equals it, ignoring case. Example: [" verification", ""] plus
        /// "verification" gives [" verification"]; null gives a list holding just the token.
        /// </summary>
        private static List<string> AddToken(List<string> tokens, string token)
        {
            var result = (tokens ?? new List<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            if (!result.Any(t => string.Equals(t.Trim(), token, StringComparison.OrdinalIgnoreCase)))
                result.Add(token);
            return result;
        }

        /// <summary>
        /// Changed is raised with a null sender. An exception from any handler is swallowed, so a
        /// failing observer cannot undo or fail the refusal that was already saved.
        /// </summary>
        private static void RaiseChanged()
        {
            try
            {
                Changed?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception)
            {
                // An observer's failure is ignored.
            }
        }

        /// <summary>
        /// Loads a fresh copy of the list from configuration on every call. Callers that change it
        /// must hold Gate and pair it with Save.
        /// </summary>
        private static StorageConfirmationRequestBook Load() =>
            StorageConfirmationRequestBook.FromJson(ConfigService.LoadStorageConfirmationRequestsJson());

        private static void Save(StorageConfirmationRequestBook book) =>
            ConfigService.SaveStorageConfirmationRequestsJson(book.ToJson());
    }
}
