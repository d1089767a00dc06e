/*
 * Plain data holders for the outcome of a device-facing share setup run. DeviceSetupTarget is a
 * per-device target with an optional block reason, and DeviceShareLine is a display line tagged
 * with a state. ShareSetupResult gathers machine, account, password, firewall and signing facts,
 * plus a list of per-folder DeviceShareResult entries. No logic runs here beyond one derived flag:
 * callers set the values, and whatever presents them reads them.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Ingest
{
    // Where a device's setup points and, when it cannot run here, why.
    public sealed class DeviceSetupTarget
    {
        public DeviceSetupTarget(string sharePath, string note, string blockedReason)
        {
            SharePath = sharePath;
            Note = note;
            BlockedReason = blockedReason;
        }

        public string SharePath { get; private set; }
        public string Note { get; private set; }
        public string BlockedReason { get; private set; }
    }

    // One line of presented share state.
    public sealed class DeviceShareLine
    {
        public DeviceShareLine(DeviceShareState state, string text)
        {
            State = state;
            Text = text;
        }

        public DeviceShareState State { get; private set; }
        public string Text { get; private set; }
    }

    // The pure model of what the device-facing share setup did. Passive data only.
    public sealed class ShareSetupResult
    {
        public ShareSetupResult()
        {
            // Only DeviceShares is created here; OtherShares, Addresses and IPv4Addresses stay
            // null until a caller assigns them, so readers of those lists must handle null.
            DeviceShares = new List<DeviceShareResult>();
        }

        public DateTimeOffset? GeneratedAt { get; set; }
        public bool DryRun { get; set; }
        public string ComputerName { get; set; }
        public string InboxRoot { get; set; }
        public string RunId { get; set; }
        public string AccountCreatedWith { get; set; }
        public List<string> OtherShares { get; set; }
        public List<string> Addresses { get; set; }
        public List<string> IPv4Addresses { get; set; }
        public string AppPasswordCheck { get; set; }
        public string InboxShareName { get; set; }
        public string InboxShareOutcome { get; set; }
        public string DeviceUser { get; set; }
        public string DeviceAccount { get; set; }
        public bool DeviceUserCreated { get; set; }
        public string PasswordCheck { get; set; }          // works | set-now | ...
        public string HandoverRead { get; set; }
        public string EndToEndTest { get; set; }
        public string ApprovedBy { get; set; }
        public string Firewall { get; set; }
        public bool? SigningRequired { get; set; }
        /// <summary>
        /// The private setter fixes the list instance, so callers add entries to this list rather
        /// than replacing it.
        /// </summary>
        public List<DeviceShareResult> DeviceShares { get; private set; }
        public int Failures { get; set; }

        /// <summary>
        /// Uses an ordinal string match on exactly two values: "works" or "set-now" give true,
        /// while null or any other text, including a different casing, gives false.
        /// </summary>
        public bool PasswordWorks => PasswordCheck == "works" || PasswordCheck == "set-now";
    }

    public sealed class DeviceShareResult
    {
        public string Folder { get; set; }
        public string ShareName { get; set; }
        public string Outcome { get; set; }
        public string Problem { get; set; }
        public string Test { get; set; }
        public bool OpenToEveryone { get; set; }
    }
}
