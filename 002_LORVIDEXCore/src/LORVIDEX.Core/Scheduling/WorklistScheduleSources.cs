/*
 * String tags for where a worklist entry came from; being const, each is compiled into every
 * caller, so changing one needs those callers rebuilt.
 */
namespace LORVIDEX.Core.Scheduling
{
    /// <summary>Where a worklist schedule entry came from.</summary>
    public static class WorklistScheduleSources
    {
        public const string Manual = "manual";
        public const string AutoCreated = "auto-created";
        public const string FhirImport = "fhir-appointment";
        public const string AgentImport = "agent-schedule";
    }
}
