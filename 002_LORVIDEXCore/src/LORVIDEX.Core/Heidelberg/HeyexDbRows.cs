using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>One HRPatient row of the HEYEX database.</summary>
    public sealed class HeyexDbPatient
    {
        public int Pid { get; set; }
        public string Surname { get; set; }
        public string GivenName { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Sex { get; set; }
        public string PatientId { get; set; }
    }

    /// <summary>One HRExamination row of the HEYEX database.</summary>
    public sealed class HeyexDbExam
    {
        public int Eid { get; set; }
        public int Pid { get; set; }
        public DateTime? LocalDate { get; set; }
        public int DeviceTypeId { get; set; }
    }

    /// <summary>One HRSerie row of the HEYEX database, with its exam's patient and device.</summary>
    public sealed class HeyexDbSeries
    {
        public int Sid { get; set; }
        public int Eid { get; set; }

        /// <summary>-1 when the series' exam is not in the database.</summary>
        public int Pid { get; set; }

        public int TypeId { get; set; }
        public string TypeName { get; set; }
        public int ExamType1 { get; set; }
        public int ExamType2 { get; set; }
        public int ImgCount { get; set; }
        public DateTime? SerDateLocal { get; set; }

        /// <summary>"R", "L", or null when the position is unknown.</summary>
        public string Eye { get; set; }

        public int DeviceTypeId { get; set; }

        public bool IsOct
        {
            get { return HeyexDatabase.IsOctType(TypeId); }
        }
    }
}
