/*
 * Abstracts a timer that exposes only its elapsed time as a TimeSpan.
 */
using System;

namespace LORVIDEX.Core.Zenlelio
{
    public interface ICirrusStopwatch
    {
        TimeSpan Elapsed { get; }
    }
}
