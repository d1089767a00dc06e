using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// A Heidelberg OCT series: its B-scans, a localizer and other images, so the series is the
    /// displayable unit.
    /// </summary>
    public sealed class HeyexSeries
    {
        public HeyexSeries(HeyexPatient patient, HeyexSeriesMeta meta)
        {
            if (meta == null) throw new ArgumentNullException("meta");
            Patient = patient;
            Meta = meta;
            Bscans = new List<HeyexBscan>().AsReadOnly();
            OtherImages = new List<HeyexImage>().AsReadOnly();
        }

        public HeyexPatient Patient { get; private set; }
        public HeyexSeriesMeta Meta { get; private set; }

        /// <summary>The series' B-scans.</summary>
        public IReadOnlyList<HeyexBscan> Bscans { get; set; }

        /// <summary>The localizer image.</summary>
        public HeyexImage Localizer { get; set; }

        /// <summary>Other images that are not the main localizer.</summary>
        public IReadOnlyList<HeyexImage> OtherImages { get; set; }

        /// <summary>File name of the SDB supplying the volume's images, or null when there is none.</summary>
        public string SdbFileName { get; set; }

        public int Pid { get { return Meta.Pid; } }
        public int Eid { get { return Meta.Eid; } }
        public int Sid { get { return Meta.Sid; } }

        public string Eye { get { return Meta.Eye; } }
        public DateTime? ExamUtc { get { return Meta.ExamUtc; } }
        public string DeviceName { get { return Meta.DeviceName; } }
        public IReadOnlyList<HeyexLayerRow> Layers { get { return Meta.Layers; } }

        public bool HasSdb { get { return SdbFileName != null; } }

        /// <summary>True when there are B-scans and every one has a <see cref="HeyexImageKind.UFloat16"/> image.</summary>
        public bool HasCompleteVolume
        {
            get
            {
                if (Bscans.Count == 0) return false;
                foreach (HeyexBscan b in Bscans)
                    if (b.Image == null || b.Image.Kind != HeyexImageKind.UFloat16) return false;
                return true;
            }
        }

        public override string ToString()
        {
            return (Meta == null ? null : Meta.ToString()) + (Localizer != null ? " + localizer" : "") + (HasCompleteVolume ? " + volume" : "");
        }
    }
}
