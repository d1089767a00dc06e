using System;

namespace LORVIDEX.Core.Queueing
{
    public sealed class LocalQueueCountSnapshot
    {
        public static readonly LocalQueueCountSnapshot Unavailable =
            new LocalQueueCountSnapshot();

        private LocalQueueCountSnapshot()
        {
        }

        public LocalQueueCountSnapshot(
            int tenantId,
            Guid locationId,
            DateTime localDate,
            int unsavedCount,
            int capturedTodayCount,
            int quarantinedCount,
            int unreadableCount,
            int legacyUnstampedCount,
            int parkedAlreadyInCloudCount)
        {
            TenantId = tenantId;
            LocationId = locationId;
            LocalDate = localDate.Date;
            UnsavedCount = unsavedCount;
            CapturedTodayCount = capturedTodayCount;
            QuarantinedCount = quarantinedCount;
            UnreadableCount = unreadableCount;
            LegacyUnstampedCount = legacyUnstampedCount;
            ParkedAlreadyInCloudCount = parkedAlreadyInCloudCount;
            IsAvailable = tenantId > 0 && locationId != Guid.Empty;
        }

        public bool IsAvailable { get; }
        public int TenantId { get; }
        public Guid LocationId { get; }
        public DateTime LocalDate { get; }
        public int UnsavedCount { get; }
        public int CapturedTodayCount { get; }
        public int QuarantinedCount { get; }
        public int UnreadableCount { get; }
        public int LegacyUnstampedCount { get; }
        public int ParkedAlreadyInCloudCount { get; }

        // Having a self-consistent snapshot is necessary but not sufficient. It may
        // have been computed for another tenant, location, or local date. Only a
        // snapshot that matches the current authenticated scope may be displayed as
        // a real queue count rather than replaced by the explicit unavailable state.
        public LocalQueueCountSnapshot ForCurrentScope(
            bool authenticated,
            int tenantId,
            Guid locationId,
            DateTime localDate)
        {
            return IsAvailable
                && authenticated
                && TenantId == tenantId
                && LocationId == locationId
                && LocalDate == localDate.Date
                    ? this
                    : Unavailable;
        }
    }
}
