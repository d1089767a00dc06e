/*
 * Reads a Jet "hr.mdb" database file into patient, exam and series rows, plus tables of
 * series-type and device-type names. It also holds helpers for file names, type codes and
 * local-to-UTC conversion. Parse(byte[]) reads only RowTables through JetMdbReader and passes the
 * snapshot to Parse(JetMdbSnapshot). That method maps cells into row objects, tolerating missing
 * or odd values, and then calls the constructor. The constructor copies the rows into read-only
 * lists and indexes patients by PID and exams by EID. It computes the OCT series count and the
 * newest series date once, so an instance does not change after it is built.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using LORVIDEX.Core.OptosLocal;

namespace LORVIDEX.Core.Heidelberg
{
    public sealed class HeyexDatabase
    {
        public const string DatabaseFolderName = "data";
        public const string DatabaseFileName = "hr.mdb";
        public const string LockFileName = "hr.ldb";
        public const string PatientsFolderName = "patients";

        /// <summary>
        /// Only these tables are read from the file. Parse(JetMdbSnapshot) requires the first three
        /// and treats HRSeriesTypes and HRDeviceTypes as optional.
        /// </summary>
        public static readonly string[] RowTables =
        {
            "HRPatient", "HRExamination", "HRSerie", "HRSeriesTypes", "HRDeviceTypes",
        };

        /// <summary>
        /// Built once in the constructor. If two rows share a PID, the later row wins the lookup,
        /// while both stay in Patients.
        /// </summary>
        private readonly Dictionary<int, HeyexDbPatient> mPatientsByPid;
        private readonly Dictionary<int, HeyexDbExam> mExamsByEid;

        public HeyexDatabase(
            string jetVersionLabel,
            IEnumerable<HeyexDbPatient> patients,
            IEnumerable<HeyexDbExam> exams,
            IEnumerable<HeyexDbSeries> series,
            IDictionary<int, string> seriesTypeNames,
            IDictionary<int, string> deviceTypeNames)
        {
            // Null arguments become empty values, so none of the public properties is ever null.
            JetVersionLabel = jetVersionLabel ?? string.Empty;
            // The inputs are copied into new lists, so each argument is enumerated once. Later
            // changes to a caller's collection do not show through the read-only lists.
            var patientList = new List<HeyexDbPatient>(patients ?? Array.Empty<HeyexDbPatient>());
            var examList = new List<HeyexDbExam>(exams ?? Array.Empty<HeyexDbExam>());
            var seriesList = new List<HeyexDbSeries>(series ?? Array.Empty<HeyexDbSeries>());
            Patients = new ReadOnlyCollection<HeyexDbPatient>(patientList);
            Exams = new ReadOnlyCollection<HeyexDbExam>(examList);
            Series = new ReadOnlyCollection<HeyexDbSeries>(seriesList);
            // Unlike the row lists, the name dictionaries are wrapped rather than copied, so they
            // reflect later changes to the dictionaries passed in.
            SeriesTypeNames = new ReadOnlyDictionary<int, string>(seriesTypeNames ?? new Dictionary<int, string>());
            DeviceTypeNames = new ReadOnlyDictionary<int, string>(deviceTypeNames ?? new Dictionary<int, string>());

            mPatientsByPid = new Dictionary<int, HeyexDbPatient>(patientList.Count);
            foreach (HeyexDbPatient patient in patientList)
            {
                mPatientsByPid[patient.Pid] = patient;
            }

            mExamsByEid = new Dictionary<int, HeyexDbExam>(examList.Count);
            foreach (HeyexDbExam exam in examList)
            {
                mExamsByEid[exam.Eid] = exam;
            }

            // One pass over the series computes both summary values. Rows without a date are
            // ignored for NewestSerDateLocal, which stays null when no row has a date.
            int octSeriesCount = 0;
            DateTime? newest = null;
            foreach (HeyexDbSeries row in seriesList)
            {
                if (row.IsOct)
                {
                    octSeriesCount++;
                }
                if (row.SerDateLocal.HasValue)
                {
                    if (!newest.HasValue || row.SerDateLocal.Value > newest.Value)
                    {
                        newest = row.SerDateLocal;
                    }
                }
            }
            OctSeriesCount = octSeriesCount;
            NewestSerDateLocal = newest;
        }

        public string JetVersionLabel { get; }
        public IReadOnlyList<HeyexDbPatient> Patients { get; }
        public IReadOnlyList<HeyexDbExam> Exams { get; }
        public IReadOnlyList<HeyexDbSeries> Series { get; }
        public IReadOnlyDictionary<int, string> SeriesTypeNames { get; }
        public IReadOnlyDictionary<int, string> DeviceTypeNames { get; }
        public int OctSeriesCount { get; }
        public DateTime? NewestSerDateLocal { get; }

        /// <summary>
        /// Lookups use the indexes built in the constructor. An unknown id returns false and leaves
        /// the out value at its default.
        /// </summary>
        public bool TryGetPatient(int pid, out HeyexDbPatient patient)
        {
            return mPatientsByPid.TryGetValue(pid, out patient);
        }

        public bool TryGetExam(int eid, out HeyexDbExam exam)
        {
            return mExamsByEid.TryGetValue(eid, out exam);
        }

        /// <summary>
        /// Reads only the RowTables tables from the raw bytes, then maps the snapshot. Null bytes
        /// throw ArgumentNullException.
        /// </summary>
        public static HeyexDatabase Parse(byte[] mdbBytes)
        {
            if (mdbBytes == null)
            {
                throw new ArgumentNullException("mdbBytes");
            }
            return Parse(JetMdbReader.Read(mdbBytes, RowTables));
        }

        /// <summary>
        /// HRPatient, HRExamination and HRSerie must exist; otherwise a HeyexFormatException
        /// listing the tables found is thrown. The two name tables are optional and leave empty
        /// dictionaries when absent. A row is skipped if its key column (PID, EID or SID) is
        /// missing or not an integer. Other unreadable numbers become 0 and unreadable text becomes
        /// empty.
        /// </summary>
        public static HeyexDatabase Parse(JetMdbSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException("snapshot");
            }
            JetTableData patientTable;
            JetTableData examTable;
            JetTableData serieTable;
            if (!snapshot.TryGetTable("HRPatient", out patientTable)
                || !snapshot.TryGetTable("HRExamination", out examTable)
                || !snapshot.TryGetTable("HRSerie", out serieTable))
            {
                throw new HeyexFormatException(
                    "Not a HEYEX database: HRPatient / HRExamination / HRSerie tables are missing (tables: " + string.Join(", ", snapshot.TableNames) + ").");
            }

            // The name tables are read first so that series rows can take their type name. A
            // duplicate ID keeps the name from the last row.
            Dictionary<int, string> seriesTypeNames = new Dictionary<int, string>();
            JetTableData seriesTypeTable;
            if (snapshot.TryGetTable("HRSeriesTypes", out seriesTypeTable))
            {
                foreach (IReadOnlyDictionary<string, object> row in seriesTypeTable.Rows)
                {
                    int id;
                    if (TryInt(row, "ID", out id))
                    {
                        seriesTypeNames[id] = Text(row, "SeriesTypeLongName");
                    }
                }
            }

            Dictionary<int, string> deviceTypeNames = new Dictionary<int, string>();
            JetTableData deviceTypeTable;
            if (snapshot.TryGetTable("HRDeviceTypes", out deviceTypeTable))
            {
                foreach (IReadOnlyDictionary<string, object> row in deviceTypeTable.Rows)
                {
                    int id;
                    if (TryInt(row, "ID", out id))
                    {
                        deviceTypeNames[id] = Text(row, "DevTypeLongName");
                    }
                }
            }

            // A patient row without a readable PID is dropped. Its other fields fall back to empty
            // text or null dates.
            List<HeyexDbPatient> patients = new List<HeyexDbPatient>(patientTable.Rows.Count);
            foreach (IReadOnlyDictionary<string, object> row in patientTable.Rows)
            {
                int pid;
                if (!TryInt(row, "PID", out pid))
                {
                    continue;
                }
                HeyexDbPatient patient = new HeyexDbPatient();
                patient.Pid = pid;
                patient.Surname = Text(row, "LastName");
                patient.GivenName = Text(row, "FirstName");
                patient.BirthDate = Date(row, "BirthDate");
                patient.Sex = Text(row, "Sex");
                patient.PatientId = Text(row, "PatID");
                patients.Add(patient);
            }

            List<HeyexDbExam> exams = new List<HeyexDbExam>(examTable.Rows.Count);
            // Local EID index that lets each series row pick up its exam's patient and device
            // type. With duplicate EIDs, the later exam wins.
            Dictionary<int, HeyexDbExam> examsByEid = new Dictionary<int, HeyexDbExam>(examTable.Rows.Count);
            foreach (IReadOnlyDictionary<string, object> row in examTable.Rows)
            {
                int eid;
                if (!TryInt(row, "EID", out eid))
                {
                    continue;
                }
                int pid;
                // The TryInt result is ignored here: a missing or unreadable PatientID or
                // DeviceType leaves 0, and the exam is still kept.
                TryInt(row, "PatientID", out pid);
                int deviceTypeId;
                TryInt(row, "DeviceType", out deviceTypeId);
                HeyexDbExam exam = new HeyexDbExam();
                exam.Eid = eid;
                exam.Pid = pid;
                exam.LocalDate = Date(row, "Date");
                exam.DeviceTypeId = deviceTypeId;
                exams.Add(exam);
                examsByEid[eid] = exam;
            }

            List<HeyexDbSeries> series = new List<HeyexDbSeries>(serieTable.Rows.Count);
            foreach (IReadOnlyDictionary<string, object> row in serieTable.Rows)
            {
                int sid;
                if (!TryInt(row, "SID", out sid))
                {
                    continue;
                }
                int eid;
                TryInt(row, "ExaminationID", out eid);
                int typeId;
                TryInt(row, "Type", out typeId);
                int imgCount;
                TryInt(row, "ImgCount", out imgCount);
                int examType1;
                TryInt(row, "ExamType1", out examType1);
                int examType2;
                TryInt(row, "ExamType2", out examType2);

                // Series link to exams only through ExaminationID. With no matching exam, Pid
                // becomes -1 and DeviceTypeId becomes 0, so an orphan series shows a negative Pid.
                HeyexDbExam exam;
                bool hasExam = examsByEid.TryGetValue(eid, out exam);

                string typeName;
                // An unknown type id leaves typeName null, which is stored as an empty string.
                seriesTypeNames.TryGetValue(typeId, out typeName);

                HeyexDbSeries row2 = new HeyexDbSeries();
                row2.Sid = sid;
                row2.Eid = eid;
                row2.Pid = hasExam ? exam.Pid : -1;
                row2.TypeId = typeId;
                row2.TypeName = typeName ?? string.Empty;
                row2.ExamType1 = examType1;
                row2.ExamType2 = examType2;
                row2.ImgCount = imgCount;
                row2.SerDateLocal = Date(row, "SerDate");
                // Position is reduced to "R", "L" or null by Laterality.
                row2.Eye = Laterality(Text(row, "Position"));
                row2.DeviceTypeId = hasExam ? exam.DeviceTypeId : 0;
                series.Add(row2);
            }

            return new HeyexDatabase(
                snapshot.JetVersionLabel, patients, exams, series, seriesTypeNames, deviceTypeNames);
        }

        /// <summary>
        /// Splits the code into hundreds (device) and the last two digits (scan pattern). Only
        /// devices 7, 8 and 9 with patterns 1, 2, 3, 4 or 7 count. For example, 803 gives device 8
        /// and pattern 3, so true; 805 gives pattern 5, so false; 1003 gives device 10, so false.
        /// </summary>
        public static bool IsOctType(int typeId)
        {
            int device = typeId / 100;
            if (device != 7 && device != 8 && device != 9)
            {
                return false;
            }
            int scanPattern = typeId % 100;
            if (scanPattern >= 50)
            {
                return false;
            }
            return scanPattern == 1 || scanPattern == 2 || scanPattern == 3 || scanPattern == 4 || scanPattern == 7;
        }

        /// <summary>
        /// A plain inclusive range test. Every code from 751 to 760 has a scan pattern of 51 or
        /// more, so IsOctType returns false for all of them.
        /// </summary>
        public static bool IsOctaType(int typeId)
        {
            return typeId >= 751 && typeId <= 760;
        }

        /// <summary>
        /// Non-OCT codes give 0, and pattern 1 always gives a single scan. Other codes give half
        /// the image count, but at least 1. For example, 702 with 98 images gives 49, and 702 with
        /// 1 image gives Math.Max(1, 0) = 1.
        /// </summary>
        public static int EstimateBscans(int typeId, int imgCount)
        {
            if (!IsOctType(typeId))
            {
                return 0;
            }
            if (typeId % 100 == 1)
            {
                return 1;
            }
            return Math.Max(1, imgCount / 2);
        }

        /// <summary>
        /// "D8" pads with zeros to eight digits: pid 42 gives "00000042.pat". Larger ids simply
        /// produce more digits. The two methods below format the same way.
        /// </summary>
        public static string FolderNameFor(int pid)
        {
            return pid.ToString("D8", CultureInfo.InvariantCulture) + ".pat";
        }

        public static string SdbFileNameFor(int sid)
        {
            return sid.ToString("D8", CultureInfo.InvariantCulture) + ".sdb";
        }

        public static string EdbFileNameFor(int eid)
        {
            return eid.ToString("D8", CultureInfo.InvariantCulture) + ".edb";
        }

        /// <summary>
        /// A null date returns null before the zone is checked, so a null date with a null zone
        /// does not throw. The value is relabelled Unspecified so that it is read as a time in the
        /// given zone.
        /// </summary>
        public static DateTime? LocalToUtc(DateTime? local, TimeZoneInfo zone)
        {
            if (!local.HasValue)
            {
                return null;
            }
            if (zone == null)
            {
                throw new ArgumentNullException("zone");
            }
            DateTime value = DateTime.SpecifyKind(local.Value, DateTimeKind.Unspecified);
            // A time skipped by a forward clock change is moved one hour later before conversion.
            if (zone.IsInvalidTime(value))
            {
                value = value.AddHours(1.0);
            }
            // An ambiguous time from a backward clock change is resolved with the zone's base
            // (standard) offset. With a base offset of +01:00, an ambiguous 02:30 gives 01:30 UTC.
            if (zone.IsAmbiguousTime(value))
            {
                return DateTime.SpecifyKind(value - zone.BaseUtcOffset, DateTimeKind.Utc);
            }
            return TimeZoneInfo.ConvertTimeToUtc(value, zone);
        }

        /// <summary>
        /// Handles int, short, byte, and long and double when they fall within int range. bool
        /// gives 1 or 0, and strings are trimmed and parsed with the invariant culture. Doubles are
        /// truncated toward zero, so 3.9 gives 3 and -3.9 gives -3, and NaN is rejected. Every
        /// failure returns false with value 0, which callers that ignore the result rely on.
        /// </summary>
        private static bool TryInt(IReadOnlyDictionary<string, object> row, string column, out int value)
        {
            value = 0;
            object raw;
            if (!row.TryGetValue(column, out raw) || raw == null)
            {
                return false;
            }
            if (raw is int)
            {
                value = (int)raw;
                return true;
            }
            if (raw is short)
            {
                value = (short)raw;
                return true;
            }
            if (raw is byte)
            {
                value = (byte)raw;
                return true;
            }
            if (raw is long)
            {
                long longValue = (long)raw;
                if (longValue < int.MinValue || longValue > int.MaxValue)
                {
                    return false;
                }
                value = (int)longValue;
                return true;
            }
            if (raw is double)
            {
                double doubleValue = (double)raw;
                if (double.IsNaN(doubleValue) || doubleValue < int.MinValue || doubleValue > int.MaxValue)
                {
                    return false;
                }
                value = (int)doubleValue;
                return true;
            }
            if (raw is bool)
            {
                value = (bool)raw ? 1 : 0;
                return true;
            }
            string text = raw as string;
            return text != null
                && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Missing or null cells give an empty string, never null. Non-string values use
        /// ToString(), which formats with the current culture, and the result is trimmed.
        /// </summary>
        private static string Text(IReadOnlyDictionary<string, object> row, string column)
        {
            object raw;
            if (!row.TryGetValue(column, out raw) || raw == null)
            {
                return string.Empty;
            }
            string text = raw as string;
            if (text != null)
            {
                return text.Trim();
            }
            return raw.ToString().Trim();
        }

        /// <summary>
        /// Only DateTime cells count. Years before 1900 are treated as no date. The Kind is set to
        /// Unspecified so that the value carries no zone and LocalToUtc can convert it.
        /// </summary>
        private static DateTime? Date(IReadOnlyDictionary<string, object> row, string column)
        {
            object raw;
            if (!row.TryGetValue(column, out raw) || raw == null)
            {
                return null;
            }
            if (raw is DateTime)
            {
                DateTime value = (DateTime)raw;
                return value.Year >= 1900 ? DateTime.SpecifyKind(value, DateTimeKind.Unspecified) : null;
            }
            return null;
        }

        /// <summary>
        /// Ignores case and surrounding spaces: " od " gives "R" and "os" gives "L". Anything else,
        /// including empty or null, gives null.
        /// </summary>
        private static string Laterality(string position)
        {
            switch ((position ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "R":
                case "OD":
                    return "R";
                case "L":
                case "OS":
                    return "L";
                default:
                    return null;
            }
        }
    }
}
