/*
 * Abstracts the clock: current UTC time, plus converting UTC values to local.
 */
using System;

namespace LORVIDEX.Core.Zenlelio
{
    public interface ICirrusClock
    {
        DateTime UtcNow { get; }
        DateTime ToLocal(DateTime utc);
    }
}
