using System;
using System.Security.Cryptography;

namespace LORVIDEX.Core.Hosting
{
    /// <summary>
    /// Decision for one update-feed poll: download <see cref="TargetVersion"/>, or take no
    /// action, with a one-token reason.
    /// </summary>
    public sealed class AgentUpdatePlan
    {
        public AgentUpdatePlan(AgentUpdateAction action, Version targetVersion, string reason)
        {
            Action = action;
            TargetVersion = targetVersion;
            Reason = reason;
        }

        public AgentUpdateAction Action { get; }
        public Version TargetVersion { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// Pure decision logic of the agent self-update: should the agent download the manifest's package?
    /// The manifest version, the presence of a package URL, and the digest shape are checked before
    /// any download, so a malformed manifest is skipped with a single reason.
    /// </summary>
    public static class AgentUpdatePlanner
    {
        public static AgentUpdatePlan Plan(Version currentVersion, string manifestVersion, string zipUrl, string sha256)
        {
            if (currentVersion == null)
            {
                return new AgentUpdatePlan(AgentUpdateAction.None, null, "no-current-version");
            }
            if (string.IsNullOrWhiteSpace(manifestVersion) ||
                !Version.TryParse(manifestVersion.Trim(), out var target))
            {
                return new AgentUpdatePlan(AgentUpdateAction.None, null, "manifest-version-invalid");
            }
            if (string.IsNullOrWhiteSpace(zipUrl))
            {
                return new AgentUpdatePlan(AgentUpdateAction.None, target, "manifest-zipurl-missing");
            }
            if (!IsValidSha256Hex(sha256))
            {
                return new AgentUpdatePlan(AgentUpdateAction.None, target, "manifest-sha256-invalid");
            }
            return target <= currentVersion
                ? new AgentUpdatePlan(AgentUpdateAction.None, target, "up-to-date")
                : new AgentUpdatePlan(AgentUpdateAction.Download, target, "update-available");
        }

        /// <summary>True when <paramref name="value"/>, trimmed, is 64 hex digits (either case).</summary>
        public static bool IsValidSha256Hex(string value)
        {
            if (value == null)
            {
                return false;
            }
            var trimmed = value.Trim();
            if (trimmed.Length != 64)
            {
                return false;
            }
            foreach (var c in trimmed)
            {
                var hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive comparison of the payload's SHA256 against the expected hex digest.
        /// False for a null payload or a malformed expected digest.
        /// </summary>
        public static bool VerifySha256(byte[] payload, string expectedSha256Hex)
        {
            if (payload == null || !IsValidSha256Hex(expectedSha256Hex))
            {
                return false;
            }
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(payload);
                var actual = new char[hash.Length * 2];
                for (var i = 0; i < hash.Length; i++)
                {
                    actual[i * 2] = "0123456789abcdef"[hash[i] >> 4];
                    actual[i * 2 + 1] = "0123456789abcdef"[hash[i] & 0xF];
                }
                return string.Equals(new string(actual), expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
