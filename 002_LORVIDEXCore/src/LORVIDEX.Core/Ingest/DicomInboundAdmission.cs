using System;

namespace LORVIDEX.Core.Ingest
{
    // Pure policy for inbound DICOM admission. Callers feed their observed facts into
    // this type and own how the result is reported.
    public static class DicomInboundAdmission
    {
        public const int DefaultMaxPendingReceives = 4;

        // A pending receive is accepted association work that has not yet decoded and
        // committed its object.
        public static bool ShouldRejectForCongestion(bool limitIncomingTraffic,
            bool proposesStorage, long pendingReceives,
            int maxPendingReceives = DefaultMaxPendingReceives)
        {
            if (!limitIncomingTraffic || !proposesStorage) return false;
            return pendingReceives >= Math.Max(1, maxPendingReceives);
        }

        public static string DescribeCongestion(long pendingReceives,
            int maxPendingReceives = DefaultMaxPendingReceives)
        {
            return "limit-incoming-traffic-enabled-and-receiver-saturated pending=" +
                pendingReceives + " max=" + Math.Max(1, maxPendingReceives);
        }
    }
}
