namespace LORVIDEX.Core.Oculus
{
	using System;
	using System.Linq;

	using LORVIDEX.Core.OptosLocal;

	/// <summary>One exam read from a Keratograph export: the patient, the exam and its map picture.</summary>
	public sealed class KeratographExportPackage
	{
		/// <param name="mapFileName">The map picture's file name.</param>
		internal KeratographExportPackage(
		   string lastName, string firstName, DateTime? birthDate, string examType,
		   DateTime examDate, string eye, string mapFileName, byte[] mapPng, byte[] patientExportXml)
		{
			PatientExportXml = patientExportXml;
			LastName = lastName;
			FirstName = firstName;
			BirthDate = birthDate;
			ExamType = examType;
			ExamDate = examDate;
			Eye = eye;
			MapFileName = mapFileName;
			MapPng = mapPng;
		}

		public string LastName { get; }
		public string FirstName { get; }
		public DateTime? BirthDate { get; }
		public string ExamType { get; }
		public DateTime ExamDate { get; }
		public string Eye { get; }
		public string MapFileName { get; }
		public byte[] MapPng { get; }

		/// <summary>The device's own patient export XML, or null when none was supplied.</summary>
		public byte[] PatientExportXml { get; }

		/// <summary>True when both packages have the same last name, first name and birth date.</summary>
		public bool SamePatientAs(KeratographExportPackage other)
		{
			return other != null
			   && string.Equals(LastName, other.LastName, StringComparison.Ordinal)
			   && string.Equals(FirstName, other.FirstName, StringComparison.Ordinal)
			   && Nullable.Equals(BirthDate, other.BirthDate);
		}
	}

	/// <summary>The outcome of reading an exam export page.</summary>
	public sealed class KeratographExportRead
	{
		public KeratographExportPackage Package { get; }

		/// <summary>Why nothing was read.</summary>
		public string Reason { get; }

		public bool IsRead
		{
			get { return Package != null; }
		}

		internal KeratographExportRead(KeratographExportPackage package, string reason)
		{
			Package = package;
			Reason = reason;
		}
	}

	public sealed class KeratographExportMatch
	{
		public KeratographExportMatchKind Kind { get; }

		public KeratographExam Exam { get; }

		/// <summary>How many database rows agreed.</summary>
		public int Candidates { get; }

		internal KeratographExportMatch(KeratographExportMatchKind kind, KeratographExam exam, int candidates)
		{
			Kind = kind;
			Exam = exam;
			Candidates = candidates;
		}
	}
}
