using System;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>Client-side policy for unsaved upload insert/patch recovery (network-agnostic).</summary>
    public static class UnsavedInsertRecoveryPolicy
    {
        public const int MaxReinsertAttemptsPerItem = 1;

        public const string RetryPathSave = "save";
        public const string RetryPathReinsert = "reinsert";

        /// <summary>
        /// Server reported the study already exists — treat insert as adoption, not a hard loss.
        /// </summary>
        public static bool IsDuplicateInsertFailure(int httpStatusCode, string responseBody)
        {
            if (httpStatusCode == 409) return true;
            if (string.IsNullOrWhiteSpace(responseBody)) return false;
            return ContainsOrdinalIgnoreCase(responseBody, "duplicate key")
                || ContainsOrdinalIgnoreCase(responseBody, "already exists");
        }

        /// <summary>
        /// PATCH failed because the cloud record is missing — optional one-shot re-insert (save only).
        /// Capped so deleted-study / config-mismatch patch loops cannot retry unboundedly.
        /// </summary>
        public static bool ShouldReinsertAfterSaveFailure(
            int httpStatusCode,
            string serverReason,
            int reinsertAttemptsSoFar)
        {
            if (reinsertAttemptsSoFar >= MaxReinsertAttemptsPerItem) return false;

            if (httpStatusCode == 404) return true;
            return !string.IsNullOrWhiteSpace(serverReason)
                && ContainsOrdinalIgnoreCase(serverReason, "not found");
        }

        private static bool ContainsOrdinalIgnoreCase(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
