/*
 * Declares a contract to record tagged metric values, read them back per hour, and observe them
 * live.
 */
using System;
using System.Collections.Generic;
using AlbeRo.Models;

namespace AlbeRo.Services
{
    public interface ITelemetryService
    {
        void Record(string metric, double value, IDictionary<string, string> tags = null);

        /// <summary>
        /// The hours window defaults to 24 when callers omit it.
        /// </summary>
        IList<double> GetHourlyBuckets(string metric, IDictionary<string, string> tagFilter, int hours = 24);

        IObservable<MetricSample> Stream(string metric);
    }
}
