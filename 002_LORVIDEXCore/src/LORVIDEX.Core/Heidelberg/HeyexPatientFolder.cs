using System.Collections.Generic;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// What was read for one patient of a Heidelberg HEYEX 2 database folder: the
    /// patient, its series, warnings and the .pdb/.edb/.sdb files found.
    /// </summary>
    public sealed class HeyexPatientFolder
    {
        internal HeyexPatientFolder()
        {
            Series = new List<HeyexSeries>().AsReadOnly();
            Warnings = new List<string>().AsReadOnly();
            PdbFiles = new List<string>().AsReadOnly();
            EdbFiles = new List<string>().AsReadOnly();
            SdbFiles = new List<string>().AsReadOnly();
        }

        public int Pid { get; internal set; } = -1;

        public HeyexPatient Patient { get; internal set; }

        public IReadOnlyList<HeyexSeries> Series { get; internal set; }

        public IReadOnlyList<string> Warnings { get; internal set; }

        public IReadOnlyList<string> PdbFiles { get; internal set; }

        public IReadOnlyList<string> EdbFiles { get; internal set; }

        public IReadOnlyList<string> SdbFiles { get; internal set; }

        public HeyexSeries FindSeries(int sid)
        {
            foreach (var s in Series)
            {
                if (s.Sid == sid)
                {
                    return s;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// The images of one sdb series: the localizer, the B-scans by slice index and
    /// all other images.
    /// </summary>
    public sealed class HeyexSdbImages
    {
        internal HeyexSdbImages()
        {
            BscansBySlice = new Dictionary<int, HeyexImage>();
            Others = new List<HeyexImage>();
        }

        public HeyexImage Localizer { get; internal set; }

        public Dictionary<int, HeyexImage> BscansBySlice { get; }

        public List<HeyexImage> Others { get; }
    }
}
