using System;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Immutable ownership values assigned to an item when it first enters a
    /// user-scoped local queue. The item itself does not retain a reference to
    /// the mutable active user/session; only these copied values are queue data.
    /// </summary>
    public sealed class LocalQueueOwnershipStamp
    {
        private LocalQueueOwnershipStamp(int tenantId, Guid locationId)
        {
            TenantId = tenantId;
            LocationId = locationId;
        }

        public int TenantId { get; private set; }
        public Guid LocationId { get; private set; }

        /// <summary>
        /// Creates a stamp only when ownership is actually known. A missing,
        /// zero, or empty identity is never converted into an empty "legacy"
        /// stamp; the method returns false and leaves the stamp null.
        /// </summary>
        public static bool TryCreateForNewItem(
            bool hasActiveAccount,
            int currentTenantId,
            Guid currentLocationId,
            out LocalQueueOwnershipStamp stamp)
        {
            stamp = null;
            if (!hasActiveAccount || currentTenantId <= 0
                || currentLocationId == Guid.Empty)
            {
                return false;
            }

            stamp = new LocalQueueOwnershipStamp(currentTenantId, currentLocationId);
            return true;
        }
    }
}
