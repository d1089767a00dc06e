using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;

namespace LORVIDEX.Core.EyeSuite.Report
{
	/// <summary>
	/// The operator-entered measurement data the printouts request from the
	/// device database: table tbl_basic_session_info, a serialized
	/// SessionInfo holding the information of each eye.
	/// </summary>
	public sealed class EyeSuiteSessionInfo
	{
		/// <summary>The session information table.</summary>
		public const string SessionInfoTable = "tbl_basic_session_info";
		/// <summary>The examination category of a session.</summary>
		public const int SessionCategory = 1500;
		/// <summary>The examination method of a session.</summary>
		public const int SessionMethod = 3;

		/// <summary>
		/// Copies the visual acuity, IOP and refraction into the exam.
		/// </summary>
		public void ApplyTo(EyeSuitePrintoutExam exam)
		{
			if (exam == null)
			{
				throw new ArgumentNullException(nameof(exam));
			}

			exam.VisualAcuity = VisualAcuity;
			exam.Iop = Iop;
			exam.RefractionSphere = RefractionSphere;
			exam.RefractionCylinder = RefractionCylinder;
			exam.RefractionAxis = RefractionAxis;
		}

		/// <summary>
		/// Decode a serialized SessionInfo and reduce it to the eye
		/// information EyeSuite prints: the left eye's block for eye code 1,
		/// the right eye's otherwise. Null when the data is not a serialized
		/// object.
		/// </summary>
		public static EyeSuiteSessionInfo Decode(byte[] data, int eyeCode)
		{
			if (data == null || data.Length == 0)
			{
				return null;
			}

			JavaObject session;
			try
			{
				session = JavaObjectStream.ReadFirst(data) as JavaObject;
			}
			catch (JavaStreamFormatException)
			{
				return null;
			}

			if (session == null)
			{
				return null;
			}

			// a session without information for the eye yields empty fields.
			object eyeInfo;
			if (!session.TryGetField(
					eyeCode == 1 ? "eyeLeftInfo" : "eyeRightInfo",
					out eyeInfo) || !(eyeInfo is JavaObject eye))
			{
				return new EyeSuiteSessionInfo();
			}

			return new EyeSuiteSessionInfo
			{
				VisualAcuity = Chars(eye, "visus"),
				Iop = Chars(eye, "iop"),
				RefractionSphere = Chars(eye, "refSpherical"),
				RefractionCylinder = Chars(eye, "refCylindrial"),
				RefractionAxis = Chars(eye, "refAxis")
			};
		}

		/// <summary>
		/// The session information of the patient's first session row on the
		/// day of the session date, for the eye.
		/// </summary>
		public static EyeSuiteSessionInfo Read(
			IMySqlQueryExecutor executor,
			uint patientKey,
			DateTime sessionDate,
			int eyeCode,
			CancellationToken cancellationToken)
		{
			if (executor == null)
			{
				throw new ArgumentNullException(nameof(executor));
			}

			string start =
				sessionDate.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			string end = sessionDate.Date.AddDays(1).ToString(
				"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

			const string Query = "SELECT s.data FROM tbl_basic_examination e " +
				"JOIN " + SessionInfoTable + " s ON s.fk_examid = e.pk_examination " +
				"WHERE e.fk_patid = ";

			string query = Query + patientKey.ToString(CultureInfo.InvariantCulture) +
				" AND e.category = " + SessionCategory.ToString(CultureInfo.InvariantCulture) +
				" AND e.method = " + SessionMethod.ToString(CultureInfo.InvariantCulture) +
				" AND e.deleteflag <> '1'" +
				" AND e.timestamp >= '" + start + "' AND e.timestamp < '" + end +
				"' ORDER BY e.timestamp, e.pk_examination, s.pk_session_info LIMIT 1";

			MySqlResultSet rows = executor.Query(query, cancellationToken);
			if (rows.Rows.Count == 0)
			{
				return null;
			}

			return Decode(rows.Rows[0].GetBytes(0), eyeCode);
		}

		private static string Chars(JavaObject o, string name)
		{
			object value;
			if (!o.TryGetField(name, out value) || value == null)
			{
				return string.Empty;
			}

			JavaArray array = value as JavaArray;
			char[] chars = array == null ? null : array.ToCharArray();
			return chars != null ? new string(chars) : string.Empty;
		}

		/// <summary>
		/// The operator-entered acuity, empty until one is set.
		/// </summary>
		public string VisualAcuity { get; private set; } = string.Empty;

		/// <summary>
		/// The IOP text, empty until set.
		/// </summary>
		public string Iop { get; private set; } = string.Empty;

		/// <summary>Refraction sphere (sph).</summary>
		public string RefractionSphere { get; private set; } = string.Empty;

		/// <summary>Refraction cylinder (cyl).</summary>
		public string RefractionCylinder { get; private set; } = string.Empty;

		/// <summary>Refraction axis (axis).</summary>
		public string RefractionAxis { get; private set; } = string.Empty;
	}
}
