namespace AlbeRo.Models
{
    /// <summary>
    /// The state word of a status row or badge. Idle is the default: nothing running, nothing to report.
    /// Err and Error, Warn and Review read the same to the user; the names follow their callers.
    /// </summary>
    public enum StatusKind
    {
        Idle,
        Ok,
        Info,
        Neutral,
        Pending,
        Running,
        Review,
        Warn,
        Err,
        Error,
        Unknown
    }
}
