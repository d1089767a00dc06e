namespace LORVIDEX.Core.Oculus
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;

	using LORVIDEX.Core.OptosLocal;

	/// <summary>Reads the index the Oculus Keratograph keeps of the exams on it, from a copy of its patient database.</summary>
	public static class KeratographDatabase
	{
		/// <summary>The Keratograph's patient table.</summary>
		public const string PatientTable = "tblPatient";

		/// <summary>One row per exam on the device.</summary>
		public const string ExamTable = "tblExamination";

		/// <summary>How an exam with no eye recorded is filed.</summary>
		public const string EyeNotSetFiledAs = "OU";

		public const string EyeNotSetWords = "eye not set in the Keratograph, filed as OU";

		/// <summary>The tables every exam read of this format has.</summary>
		public static readonly IReadOnlyList<string> RequiredTables = new[] { PatientTable, ExamTable };

		/// <summary>Read a snapshot of the device's database.</summary>
		public static IReadOnlyList<KeratographExam> ReadExams(JetMdbSnapshot snapshot)
		{
			return ReadExams(snapshot, out _);
		}

		/// <summary>As above, with the count of exam rows the reader had to pass over.</summary>
		public static IReadOnlyList<KeratographExam> ReadExams(JetMdbSnapshot snapshot, out int skippedRows)
		{
			if (snapshot == null)
				throw new ArgumentNullException(nameof(snapshot));
			if (!snapshot.TryGetTable(PatientTable, out var patients) || !snapshot.TryGetTable(ExamTable, out var exams))
				throw new KeratographFormatException(
					"The database has no " + PatientTable + " and " + ExamTable + " tables, so it is not the Oculus patient database.");
			return ReadExams(
				patients.ColumnNames, patients.Rows, exams.ColumnNames, exams.Rows, out skippedRows);
		}

		/// <summary>
		///   Pure, so the rules below test without a snapshot. An exam row without an ExamID or an exam date is
		///   skipped; the patient is looked up by the exam's InternalID.
		/// </summary>
		public static IReadOnlyList<KeratographExam> ReadExams(
		   IEnumerable<string> patientColumns, IEnumerable<IReadOnlyDictionary<string, object>> patientRows,
		   IEnumerable<string> examColumns, IEnumerable<IReadOnlyDictionary<string, object>> examRows, out int skippedRows)
		{
			Require(PatientTable, patientColumns, PatientColumns);
			Require(ExamTable, examColumns, ExamColumns);
			var byInternalId = new Dictionary<int, IReadOnlyDictionary<string, object>>();
			foreach (var patient in patientRows ?? Enumerable.Empty<IReadOnlyDictionary<string, object>>())
			{
				var id = Int(patient, "InternalID");
				if (id != null && !byInternalId.ContainsKey(id.Value))
					byInternalId.Add(id.Value, patient);
			}
			var patientsPerExternalId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (var patient in byInternalId.Values)
			{
				var external = Text(patient, "ExternalID");
				if (external != null)
				{
					patientsPerExternalId.TryGetValue(external, out var count);
					patientsPerExternalId[external] = count + 1;
				}
			}
			skippedRows = 0;
			var result = new List<KeratographExam>();
			foreach (var row in examRows ?? Enumerable.Empty<IReadOnlyDictionary<string, object>>())
			{
				var examId = Int(row, "ExamID");
				var examDate = Date(row, "DateOfExam");
				if (examId == null || examDate == null)
				{
					skippedRows++;
					continue;
				}
				var internalId = Int(row, "InternalID") ?? 0;
				var found = byInternalId.TryGetValue(internalId, out var patient);
				var external2 = found ? Text(patient, "ExternalID") : null;
				patientsPerExternalId.TryGetValue(external2 ?? "", out var count2);
				result.Add(new KeratographExam
				{
					ExamId = examId.Value,
					PatientInternalId = internalId,
					PatientFound = found,
					LastName = found ? Text(patient, "LastName") : null,
					FirstName = found ? Text(patient, "FirstName") : null,
					DateOfBirth = found ? Date(patient, "DateOfBirth") : null,
					Sex = found ? Int(patient, "Sex") : null,
					ExternalId = external2,
					ExternalIdShared = external2 != null && count2 > 1,
					ExamDate = examDate.Value,
					EyeCode = Int(row, "Eye"),
					DeviceNumber = Int(row, "DeviceNumber"),
					ExamType = Text(row, "ExamTyp"),
					BitmapFile = Text(row, "BitmapFile"),
					ExamIndex = Int(row, "ExamIndex"),
				});
			}
			return result;
		}

		static readonly string[] PatientColumns = { "InternalID", "LastName", "FirstName", "DateOfBirth" };
		static readonly string[] ExamColumns = { "InternalID", "ExamID", "Eye", "DeviceNumber", "DateOfExam", "BitmapFile" };

		static void Require(string table, IEnumerable<string> columnNames, IEnumerable<string> required)
		{
			var present = new HashSet<string>(columnNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			foreach (var column in required)
				if (!present.Contains(column))
					throw new KeratographFormatException("The " + table + " table has no " + column + " column.");
		}

		static object Raw(IReadOnlyDictionary<string, object> row, string column)
		{
			return row != null && row.TryGetValue(column, out var value) && value != null && !(value is DBNull)
			   ? value
			   : null;
		}

		/// <summary>Null for a missing or a blank value, so an absent last name and an empty one are the same fact.</summary>
		static string Text(IReadOnlyDictionary<string, object> row, string column)
		{
			var value = Raw(row, column);
			if (value == null)
				return null;
			var text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
			return text.Length == 0 ? null : text;
		}

		static int? Int(IReadOnlyDictionary<string, object> row, string column)
		{
			var value = Raw(row, column);
			if (value == null)
				return null;
			try
			{
				return Convert.ToInt32(value, CultureInfo.InvariantCulture);
			}
			catch (FormatException) { }
			catch (InvalidCastException) { }
			catch (OverflowException) { }
			return null;
		}

		/// <summary>Rounded to the second, so the same exam read twice has equal dates.</summary>
		static DateTime? Date(IReadOnlyDictionary<string, object> row, string column)
		{
			return Raw(row, column) is DateTime value ? RoundToSecond(value) : null;
		}

		public static DateTime RoundToSecond(DateTime value)
		{
			return new DateTime(((value.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond) * TimeSpan.TicksPerSecond, value.Kind);
		}

		/// <summary>The eye is written as 1 for OS, 2 for OD. Anything else is no eye.</summary>
		public static string EyeOf(int? code)
		{
			switch (code)
			{
				case 1: return "OS";
				case 2: return "OD";
				default: return null;
			}
		}
	}

	public sealed class KeratographFormatException : Exception
	{
		public KeratographFormatException(string message) : base(message) { }
	}
}
