namespace AlbeRo.Classes
{
    /// <summary>How serious a telemetry event is (the order of Application Insights' SeverityLevel).</summary>
    public enum LogSeverityLevel
    {
        Verbose = 0,
        Information = 1,
        Warning = 2,
        Error = 3,
        Critical = 4
    }
}
