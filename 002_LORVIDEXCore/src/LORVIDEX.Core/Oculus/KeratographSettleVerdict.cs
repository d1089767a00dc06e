namespace LORVIDEX.Core.Oculus
{
    /// <summary>What one sighting of an exam's files says about shipping it yet.</summary>
    public enum KeratographSettleVerdict
    {
        /// <summary>Not trusted yet: wait for another look.</summary>
        Wait,
        /// <summary>Copy it.</summary>
        Ready,
        /// <summary>A working file the device started and never finished: a permanent, sayable park, not an endless wait.</summary>
        GaveUp
    }
}
