/*
 * Fills DICOM patient, study, series, equipment, contributing-equipment and timing attributes on a
 * dataset, using the Lo, Sh, Da and Dt formatters from TopconDicomCommon. Every write goes through
 * AddOrUpdate, so calling a method again replaces the earlier values. Exam times come in as UTC.
 * ToClinicTime moves them into the clinic zone from the options, or the machine's local zone when
 * none is set. OffsetTag gives the matching ±HHMM offset, and AddContentTiming takes both results.
 */
using System;
using System.Globalization;
using FellowOakDicom;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Heidelberg
{
	internal static class HeyexDicomCommon
	{
		public static void AddPatient(DicomDataset ds, HeyexPatient patient)
		{
			// A null patient gives empty name parts, so the Person Name value becomes just "^".
			string surname = ((patient == null) ? string.Empty : Clean(patient.Surname));
			string givenName = ((patient == null) ? string.Empty : Clean(patient.GivenName));
			// The ^ joins the family and given components, which is why Clean removes ^ from each
			// part first.
			ds.AddOrUpdate(DicomTag.PatientName, new string[1] { surname + "^" + givenName });
			// The attribute is kept but left empty when there is no patient ID.
			ds.AddOrUpdate(DicomTag.PatientID, new string[1] { (patient != null && patient.HasPatientId) ? TopconDicomCommon.Lo(patient.PatientId) : string.Empty });
			ds.AddOrUpdate(DicomTag.PatientBirthDate, new string[1] { (patient != null && patient.BirthDate.HasValue) ? TopconDicomCommon.Da(patient.BirthDate.Value) : string.Empty });
			ds.AddOrUpdate(DicomTag.PatientSex, new string[1] { (patient != null) ? (patient.DicomSex ?? string.Empty) : string.Empty });
		}

		public static void AddStudy(DicomDataset ds, HeyexStudyContext ctx, HeyexSeries series, DateTime? exam)
		{
			ds.AddOrUpdate(DicomTag.StudyInstanceUID, new string[1] { ctx.StudyInstanceUid });
			ds.AddOrUpdate(DicomTag.StudyDate, new string[1] { exam.HasValue ? TopconDicomCommon.Da(exam.Value) : string.Empty });
			ds.AddOrUpdate(DicomTag.StudyTime, new string[1] { exam.HasValue ? Tm(exam.Value) : string.Empty });
			ds.AddOrUpdate(DicomTag.ReferringPhysicianName, new string[1] { string.Empty });
			// A negative Eid counts as no study ID; for example, Eid 42 is written as "42" through
			// Sh.
			ds.AddOrUpdate(DicomTag.StudyID, new string[1] { (series.Eid >= 0) ? TopconDicomCommon.Sh(series.Eid.ToString(CultureInfo.InvariantCulture)) : string.Empty });
			ds.AddOrUpdate(DicomTag.AccessionNumber, new string[1] { string.Empty });
			ds.AddOrUpdate(DicomTag.StudyDescription, new string[1] { "Spectralis OCT" });
		}

		public static void AddSeries(DicomDataset ds, HeyexStudyContext ctx, string modality, int seriesNumber, string laterality, string description, DateTime? exam)
		{
			ds.AddOrUpdate(DicomTag.SeriesInstanceUID, new string[1] { ctx.SeriesInstanceUid });
			ds.AddOrUpdate(DicomTag.SeriesNumber, new string[1] { seriesNumber.ToString(CultureInfo.InvariantCulture) });
			ds.AddOrUpdate(DicomTag.Modality, new string[1] { modality });
			// Laterality is left out entirely when null, unlike the other attributes here, which
			// are written empty.
			if (laterality != null)
			{
				ds.AddOrUpdate(DicomTag.Laterality, new string[1] { laterality });
			}
			ds.AddOrUpdate(DicomTag.SeriesDescription, new string[1] { TopconDicomCommon.Lo(description) });
			// Without an exam time, series date and time are left out rather than written empty.
			if (exam.HasValue)
			{
				ds.AddOrUpdate(DicomTag.SeriesDate, new string[1] { TopconDicomCommon.Da(exam.Value) });
				ds.AddOrUpdate(DicomTag.SeriesTime, new string[1] { Tm(exam.Value) });
			}
		}

		public static void AddEquipment(DicomDataset ds, HeyexSeries series, HeyexExportOptions options)
		{
			ds.AddOrUpdate(DicomTag.Manufacturer, new string[1] { "Heidelberg Engineering" });
			// A blank or whitespace device name falls back to the fixed model name.
			string modelName = (string.IsNullOrWhiteSpace(series.DeviceName) ? "Spectralis OCT" : series.DeviceName);
			ds.AddOrUpdate(DicomTag.ManufacturerModelName, new string[1] { TopconDicomCommon.Lo(modelName) });
			ds.AddOrUpdate(DicomTag.DeviceSerialNumber, new string[1] { string.Empty });
			ds.AddOrUpdate(DicomTag.SoftwareVersions, new string[1] { TopconDicomCommon.Lo(options.SoftwareVersion) });
			if (!string.IsNullOrWhiteSpace(options.StationName))
			{
				ds.AddOrUpdate(DicomTag.StationName, new string[1] { TopconDicomCommon.Sh(options.StationName) });
			}
		}

		public static void AddProcessingEquipment(DicomDataset ds, string description)
		{
			DicomDataset equipment = new DicomDataset();
			// The purpose code marks this item as processing equipment, as opposed to the
			// acquiring device.
			TopconDicomCommon.AddCode(equipment, DicomTag.PurposeOfReferenceCodeSequence, "109102", "DCM", "Processing Equipment");
			equipment.AddOrUpdate(DicomTag.Manufacturer, new string[1] { "Contoso Health" });
			equipment.AddOrUpdate(DicomTag.ManufacturerModelName, new string[1] { "DradeZa" });
			equipment.AddOrUpdate(DicomTag.ContributionDescription, new string[1] { description ?? string.Empty });
			// An existing sequence gets the item appended, so repeated calls add entries instead
			// of replacing earlier ones.
			if (ds.TryGetSequence(DicomTag.ContributingEquipmentSequence, out var sequence))
			{
				sequence.Items.Add(equipment);
			}
			else
			{
				ds.AddOrUpdate(new DicomSequence(DicomTag.ContributingEquipmentSequence, new DicomDataset[1] { equipment }));
			}
		}

		public static DateTime? ToClinicTime(DateTime? utc, HeyexExportOptions options)
		{
			if (!utc.HasValue)
			{
				return null;
			}
			// SpecifyKind reads the stored ticks as UTC without shifting them; ConvertTimeFromUtc
			// would throw for a Local-kind value.
			return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc), ClinicZone(options));
		}

		public static string OffsetTag(DateTime? utc, HeyexExportOptions options)
		{
			// Without an exam time, the current instant is used, so the offset follows today's
			// daylight-saving state.
			DateTime at = (utc.HasValue ? DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc) : DateTime.UtcNow);
			TimeSpan utcOffset = ClinicZone(options).GetUtcOffset(at);
			TimeSpan absoluteOffset = utcOffset.Duration();
			// Duration drops the sign, which is added back in front; an offset of -05:30 gives
			// "-0530", and +01:00 gives "+0100".
			return ((utcOffset < TimeSpan.Zero) ? "-" : "+") + absoluteOffset.Hours.ToString("00", CultureInfo.InvariantCulture) + absoluteOffset.Minutes.ToString("00", CultureInfo.InvariantCulture);
		}

		private static TimeZoneInfo ClinicZone(HeyexExportOptions options)
		{
			if (options == null || options.ClinicTimeZone == null)
			{
				// No options, or no zone set in them, means the machine's local zone is used.
				return TimeZoneInfo.Local;
			}
			return options.ClinicTimeZone;
		}

		public static void AddContentTiming(DicomDataset ds, DateTime? examClinic, string offsetTag)
		{
			// The offset is written even when there is no exam time.
			ds.AddOrUpdate(DicomTag.TimezoneOffsetFromUTC, new string[1] { offsetTag });
			if (examClinic.HasValue)
			{
				ds.AddOrUpdate(DicomTag.ContentDate, new string[1] { TopconDicomCommon.Da(examClinic.Value) });
				ds.AddOrUpdate(DicomTag.ContentTime, new string[1] { Tm(examClinic.Value) });
				// AcquisitionDateTime is only set in this branch; the else branch leaves any
				// earlier value alone.
				ds.AddOrUpdate(DicomTag.AcquisitionDateTime, new string[1] { TopconDicomCommon.Dt(examClinic.Value) });
			}
			else
			{
				ds.AddOrUpdate(DicomTag.ContentDate, new string[1] { string.Empty });
				ds.AddOrUpdate(DicomTag.ContentTime, new string[1] { string.Empty });
			}
		}

		public static string Tm(DateTime d)
		{
			// The fraction is cut to six digits, not rounded: 14:05:09.1234567 becomes
			// "140509.123456".
			return d.ToString("HHmmss.ffffff", CultureInfo.InvariantCulture);
		}

		private static string Clean(string part)
		{
			// Backslash is the DICOM value separator; " Smith^Jr\" becomes "Smith Jr".
			return (part ?? string.Empty).Replace('^', ' ').Replace('\\', ' ').Trim();
		}
	}
}
