using System;
using System.Collections.Generic;

namespace AlbeRo.Models
{
    /// <summary>One recorded value of a metric, as ITelemetryService.Record takes it and Stream hands it on.</summary>
    public sealed class MetricSample
    {
        public string Metric { get; set; }
        public double Value { get; set; }
        public IDictionary<string, string> Tags { get; set; }
        public DateTimeOffset RecordedUtc { get; set; }
    }
}
