/*
 * Holds the office-wide view: one PcLine per known PC, site checks with a verdict, and this PC's
 * own NodeHealth. Telemetry reads Level, OtherPcsKnown and Pcs from it.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Health
{
    public sealed class PcLine
    {
        public string Name = "";
        /// <summary>
        /// Telemetry treats this PC differently from the others when counting running PCs.
        /// </summary>
        public bool IsThisPc;
        public HealthLevel Level;
        public string StateWord = "";
        public string Detail = "";
        public string AppVersion = "";
    }

    public sealed class SiteHealthView
    {
        public HealthLevel Level;
        public string Verdict = "";
        public List<HealthCheck> Checks = new List<HealthCheck>();
        public List<PcLine> Pcs = new List<PcLine>();

        /// True once this PC has heard about another one.
        public bool OtherPcsKnown;

        public bool OtherPcsPending;

        public NodeHealth ThisPc;

        public HealthCheck Check(string key)
        {
            // Exact ordinal key match. The first match wins, and null is returned when none
            // exists.
            foreach (var c in Checks) if (string.Equals(c.Key, key, StringComparison.Ordinal)) return c;
            return null;
        }
    }
}
