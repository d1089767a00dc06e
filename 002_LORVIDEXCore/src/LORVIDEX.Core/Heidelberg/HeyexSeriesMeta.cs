/*
 * Holds the metadata of one series: its ids, eye, exam time and time source, device, per-B-scan
 * metadata, localizer and layer rows. The constructor starts with empty lists and ids of -1 until
 * they are set. IsOct and FirstBscan depend only on whether any B-scan metadata exists, and
 * LayerIds is derived from the layer rows each time it is read.
 */
using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>The metadata of one series; ids are -1 until set.</summary>
    public sealed class HeyexSeriesMeta
    {
        public HeyexSeriesMeta()
        {
            Bscans = new List<HeyexBscanMeta>();
            Layers = new List<HeyexLayerRow>();
            Pid = -1;
            Eid = -1;
            Sid = -1;
        }

        public int Pid { get; set; }
        public int Eid { get; set; }
        public int Sid { get; set; }

        public string Eye { get; set; }
        public DateTime? ExamUtc { get; set; }
        public HeyexExamTimeSource ExamTimeSource { get; set; }
        public string DeviceName { get; set; }

        public List<HeyexBscanMeta> Bscans { get; set; }
        public HeyexLocalizerMeta Localizer { get; set; }
        public List<HeyexLayerRow> Layers { get; set; }
        public bool LayerRowsPresent { get; set; }

        public bool IsOct { get { return Bscans != null && Bscans.Count > 0; } }

        public HeyexBscanMeta FirstBscan
        {
            get
            {
                // Guarding with IsOct makes this null for a series with no B-scans instead of
                // throwing on index 0.
                if (!IsOct) return null;
                return Bscans[0];
            }
        }

        /// <summary>The distinct layer ids, ascending.</summary>
        public IReadOnlyList<int> LayerIds
        {
            get
            {
                // A SortedSet drops duplicate ids and keeps them ascending, so rows with ids 3, 1,
                // 3 yield [1, 3]; a new list is built on every read.
                var ids = new SortedSet<int>();
                foreach (HeyexLayerRow row in Layers)
                    ids.Add(row.LayerId);
                return new List<int>(ids);
            }
        }

        public override string ToString()
        {
            // Missing eye and time print "?" and "no time", and ids still at -1 print as -1.
            return "series " + Sid.ToString() + " (exam " + Eid.ToString() + ", patient " + Pid.ToString() + ") eye " +
                (Eye ?? "?") + " " + (ExamUtc.HasValue ? ExamUtc.Value.ToString("u") : "no time") + " " +
                Bscans.Count.ToString() + " B-scans, " + Layers.Count.ToString() + " layer rows";
        }
    }
}
