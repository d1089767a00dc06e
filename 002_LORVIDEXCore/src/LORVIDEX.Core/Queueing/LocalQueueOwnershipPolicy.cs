/*
 * Decides whether a locally queued item, stamped when queued with a tenant id and a location id,
 * is processed under the current account or quarantined. Evaluate runs its checks in a fixed
 * order: frozen tenant, then frozen location, then whether the current scope is complete, then
 * tenant equality. The first check that fails picks the reason string. The decision also carries
 * presence flags that the telemetry builders later report as yes or no.
 */
using System;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Immutable result of Evaluate; only the policy can construct it, because the constructor is
    /// internal.
    /// </summary>
    public sealed class LocalQueueOwnershipDecision
    {
        internal LocalQueueOwnershipDecision(
            LocalQueueOwnershipAction action,
            string reason,
            bool frozenTenantPresent,
            bool frozenLocationPresent)
        {
            Action = action;
            Reason = reason;
            FrozenTenantPresent = frozenTenantPresent;
            FrozenLocationPresent = frozenLocationPresent;
        }

        public LocalQueueOwnershipAction Action { get; private set; }
        public string Reason { get; private set; }
        public bool FrozenTenantPresent { get; private set; }
        public bool FrozenLocationPresent { get; private set; }
        /// <summary>
        /// Every decision Evaluate builds is either Process or Quarantine, so this is false exactly
        /// when the item is quarantined.
        /// </summary>
        public bool ShouldProcess
        {
            get { return Action == LocalQueueOwnershipAction.Process; }
        }
    }

    public static class LocalQueueOwnershipPolicy
    {
        public const string ProcessReason = "current-tenant";
        public const string LegacyTenantMissingReason = "legacy-tenant-missing";
        public const string LegacyLocationMissingReason = "legacy-location-missing";
        public const string TenantMismatchReason = "tenant-mismatch";
        public const string CurrentScopeUnavailableReason = "current-scope-unavailable";

        public static LocalQueueOwnershipDecision Evaluate(
            bool hasActiveAccount,
            int currentTenantId,
            Guid currentLocationId,
            int frozenTenantId,
            Guid frozenLocationId)
        {
            // Zero and negative ids both count as absent; for example, frozenTenantId 0 gives
            // legacy-tenant-missing even when a location was frozen.
            bool tenantPresent = frozenTenantId > 0;
            bool locationPresent = frozenLocationId != Guid.Empty;

            // Evaluate both presence bits before reporting either, so the reported
            // reason always agrees with the frozen flags captured here.
            if (!tenantPresent)
                return Quarantine(LegacyTenantMissingReason, false, locationPresent);
            // The tenant is known to be present here, so its flag is passed as true.
            if (!locationPresent)
                return Quarantine(LegacyLocationMissingReason, true, false);

            // Both frozen fields exist, but there is no complete current account
            // to compare against.
            if (!hasActiveAccount || currentTenantId <= 0
                || currentLocationId == Guid.Empty)
            {
                return Quarantine(
                    CurrentScopeUnavailableReason, true, true);
            }

            // Only the tenant ids are compared; the current location just has to be non-empty. For
            // example, frozen tenant 7 and current tenant 7 give Process even when the location
            // GUIDs differ.
            if (frozenTenantId != currentTenantId)
                return Quarantine(TenantMismatchReason, true, true);

            return new LocalQueueOwnershipDecision(
                LocalQueueOwnershipAction.Process,
                ProcessReason,
                true,
                true);
        }

        /// <summary>
        /// Builds every non-Process decision, so the four quarantine paths differ only in reason
        /// and flags.
        /// </summary>
        private static LocalQueueOwnershipDecision Quarantine(
            string reason,
            bool frozenTenantPresent,
            bool frozenLocationPresent)
        {
            return new LocalQueueOwnershipDecision(
                LocalQueueOwnershipAction.Quarantine,
                reason,
                frozenTenantPresent,
                frozenLocationPresent);
        }
    }
}
