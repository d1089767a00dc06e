/*
 * Bit flags for what a connector supports, each member a distinct bit. Combine them with |; for
 * example, RegisterSubject | ReadRecord is 1 + 8 = 9, and None is 0.
 */
namespace LORVIDEX.Core.Edc
{
    using System;

    [Flags]
    public enum EdcCapabilities
    {
        None = 0,


        RegisterSubject = 1 << 0,


        UpsertFormRecord = 1 << 1,


        UploadFileToField = 1 << 2,


        ReadRecord = 1 << 3,

        BulkExport = 1 << 4,

        WebhooksForApiWrites = 1 << 5,

        SubjectLookupByExternalId = 1 << 6
    }
}
