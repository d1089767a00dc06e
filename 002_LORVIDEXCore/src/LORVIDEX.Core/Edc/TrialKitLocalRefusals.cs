/*
 * Holds fixed kebab-case codes for refusals decided locally. Because they are const, compiled
 * callers embed the strings, so changing a value needs those callers rebuilt.
 */
namespace LORVIDEX.Core.Edc
{
    public static class TrialKitLocalRefusals
    {
        public const string OutOfWindow = "visit-out-of-window";

        public const string WindowOverlap = "visit-window-overlap";

        public const string AllVisitsHaveRecords = "visit-candidates-taken";

        public const string SeveralOpenVisits = "visit-several-open";

        public const string FormNotOffered = "form-not-offered";

        public const string CreationDisabled = "record-creation-disabled";

        public const string CreatedRecordInvisible = "created-record-invisible";
    }
}
