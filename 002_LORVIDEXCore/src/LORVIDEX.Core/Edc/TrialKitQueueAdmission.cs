/*
 * Decides whether a new upload intent may be queued for an image. ShouldAdmit returns true for an
 * explicit resend or an empty image id. Otherwise it asks FindBlockingIntent, which returns the
 * first journal intent for the same image and connector kind whose status is in the blocking set.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Edc
{
    /// <summary>
    /// Decides whether a new intent may be written to an EDC outbox. A blocking current
    /// intent for the same image stops the push before any bytes move.
    /// </summary>
    public static class TrialKitQueueAdmission
    {
        public static bool ShouldAdmit(
            IEnumerable<EdcUploadIntent> currentJournal,
            Guid imageId,
            string connectorKind,
            string formKey,
            string fieldKey,
            bool explicitResend)
        {
            // The checks short-circuit in order, so an explicit resend or an empty id never scans
            // the journal.
            return explicitResend
                || imageId == Guid.Empty
                || FindBlockingIntent(currentJournal, imageId, connectorKind, formKey, fieldKey) == null;
        }

        public static EdcUploadIntent FindBlockingIntent(
            IEnumerable<EdcUploadIntent> currentJournal,
            Guid imageId,
            string connectorKind,
            string formKey,
            string fieldKey)
        {
            // A null journal or an empty image id yields no blocker, which means the intent is
            // admitted.
            if (currentJournal == null || imageId == Guid.Empty)
            {
                return null;
            }
            foreach (EdcUploadIntent intent in currentJournal)
            {
                // Null intents and intents with no image id never block.
                if (intent == null || !intent.ImageId.HasValue || intent.ImageId.Value != imageId)
                {
                    continue;
                }
                // The connector kind is compared ignoring case, so "TrialKit" and "trialkit"
                // match.
                if (!string.Equals(intent.ConnectorKind, connectorKind, StringComparison.OrdinalIgnoreCase)
                    || !BlocksAdmission(intent.Status))
                {
                    continue;
                }
                return intent;
            }
            return null;
        }

        /// <summary>
        /// Status names are compared ignoring case. "failed" blocks just like a success state. A
        /// null status, or any status not listed, lets the new intent through.
        /// </summary>
        private static bool BlocksAdmission(string status)
        {
            return string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "uploaded", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "uploaded-unverified", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "verified", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "sent", StringComparison.OrdinalIgnoreCase);
        }
    }
}
