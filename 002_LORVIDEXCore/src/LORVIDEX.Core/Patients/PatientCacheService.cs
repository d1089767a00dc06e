namespace LORVIDEX.Core.Patients
{
    /// <summary>
    /// How many milliseconds the auto-save create gate waited and whether the gate was hit.
    /// </summary>
    public sealed class AutoSaveCreateGateMetrics
    {
        public long GateWaitMs { get; internal set; }

        public bool GateHit { get; internal set; }
    }
}
