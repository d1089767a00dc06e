using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
  /// <summary>
  /// One row of EyeSuite's image list: a still or a video EyeSuite filed, the exam it belongs to and, once the exam is
  /// read, the patient.
  /// </summary>
  public sealed partial class EyeSuiteImageRecord
  {
    /// <summary>How a row whose eye EyeSuite never set is written.</summary>
    public const string UnknownEyeFiledAs = "OU";

    /// <summary><c>eyesuite.db</c> image row ID.</summary>
    public uint ImageKey { get; internal set; }
    /// <summary>The ID of the exam record the image is filed under (<see cref="ExamFound"/> says whether that exam record was found).</summary>
    public uint ExamKey { get; internal set; }
    public string Device { get; internal set; }
    public string Program { get; internal set; }
    /// <summary>Stamped by the optical device, treated as a local clock.</summary>
    public DateTime? ImageTimestamp { get; internal set; }
    /// <summary>EyeSuite's medium code (1 picture, 2 video).</summary>
    public int MediumCode { get; internal set; }
    public string MainPath { get; internal set; }
    public string SubPath { get; internal set; }
    public string ImageName { get; internal set; }
    public string Extension { get; internal set; }
    /// <summary>Unsigned CRC-32 from the label database as a signed int32. 0 when the database holds none.</summary>
    public int Crc32 { get; internal set; }
    public bool ImageDeleted { get; internal set; }
    /// <summary>The eye code for this image's <see cref="Eye"/>, or -1 when EyeSuite never set one.</summary>
    public int EyeCode { get; internal set; } = -1;
    /// <summary>0 when the image has no capture note.</summary>
    public long NoteLength { get; internal set; }
    public long ThumbnailLength { get; internal set; }
    /// <summary>0 without capture settings.</summary>
    public long SettingLength { get; internal set; }
    /// <summary>0 unless <see cref="IsEdited"/>.</summary>
    public long ManipulationLength { get; internal set; }
    /// <summary>The capture settings' strings, one line each, exactly as EyeSuite set them. Null until the settings have been read, and null when they could not be read (<see cref="SettingProblem"/> says why).</summary>
    public IReadOnlyList<string> SettingLines { get; internal set; }
    /// <summary>Why the capture settings could not be read as text lines; null otherwise.</summary>
    public string SettingProblem { get; internal set; }

    /// <summary>Whether the exam record this image was filed under was found in the label database.</summary>
    public bool ExamFound { get; internal set; }
    public uint PatientKey { get; internal set; }
    /// <summary>EyeSuite's exam category code (1020 is imaging).</summary>
    public int ExamCategory { get; internal set; }
    /// <summary>EyeSuite's exam method code (6 is image).</summary>
    public int ExamMethod { get; internal set; }
    public bool ExamDeleted { get; internal set; }
    /// <summary>When the exam was recorded, EyeSuite's own metadata. Null when EyeSuite did not record a time for it.</summary>
    public DateTime? ExamTimestamp { get; internal set; }

    /// <summary>Whether the patient record this image's exam is for was found in the label database.</summary>
    public bool PatientFound { get; internal set; }
    /// <summary>EyeSuite's patient ID exactly as typed. For an image not yet assigned to a patient this is EyeSuite's undefined-patient ID.</summary>
    public string PatientId { get; internal set; }
    public string LastName { get; internal set; }
    public string FirstName { get; internal set; }
    public DateTime? BirthDate { get; internal set; }
    public bool PatientDeleted { get; internal set; }
    public string PatientUuid { get; internal set; }

    /// <summary>The capture wording for this image's eye; <see cref="EyeSuiteImageEye.Unknown"/> when EyeSuite never set one.</summary>
    public EyeSuiteImageEye Eye
    {
      get { return EyeOf(EyeCode); }
    }

    public EyeSuiteImageMedium Medium
    {
      get { return MediumOf(MediumCode); }
    }

    public bool HasThumbnail
    {
      get { return ThumbnailLength > 0; }
    }

    public bool HasSetting
    {
      get { return SettingLength > 0; }
    }

    /// <summary>True when the image carries a manipulation record.</summary>
    public bool IsEdited
    {
      get { return ManipulationLength > 0; }
    }

    /// <summary>True when the image carries an EyeSuite capture note.</summary>
    public bool HasNote
    {
      get { return NoteLength > 0; }
    }

    /// <summary>True when the label database recorded no real CRC for this image.</summary>
    public bool CrcUnknown
    {
      get { return Crc32 == 0; }
    }

    /// <summary>
    /// When the picture was taken: the device's own capture stamp when it was stamped, otherwise when the exam record
    /// says the visit happened. Null only when neither source has a time.
    /// </summary>
    public DateTime? CaptureTime
    {
      get { return ImageTimestamp ?? ExamTimestamp; }
    }

    /// <summary>Where <see cref="CaptureTime"/> came from.</summary>
    public EyeSuiteImageTimeSource CaptureTimeSource
    {
      get
      {
        if (ImageTimestamp != null) return EyeSuiteImageTimeSource.Image;
        if (ExamTimestamp != null) return EyeSuiteImageTimeSource.Exam;
        return EyeSuiteImageTimeSource.None;
      }
    }

    /// <summary>True when the filing exam record is an imaging exam.</summary>
    public bool ExamIsImaging
    {
      get { return ExamFound && ExamCategory == 1020 && ExamMethod == 6; }
    }

    /// <summary>True when the filing patient record is one EyeSuite has left unfinished.</summary>
    public bool IsUndefinedPatient
    {
      get { return PatientFound && string.Equals((PatientId ?? string.Empty).Trim(), "undefined_patient_96242919f5696a2ad0b0a17953b9e95b", StringComparison.Ordinal); }
    }

    /// <summary>
    /// Why this row is held back, in priority order: an image EyeSuite has marked deleted wins, then a missing exam
    /// record, a deleted exam record, an exam that is not an imaging exam, a missing patient record, an exam still
    /// filed under the unfinished patient, and finally a patient record deleted in EyeSuite.
    /// </summary>
    public EyeSuiteImageRowHold Hold
    {
      get
      {
        if (ImageDeleted) return EyeSuiteImageRowHold.ImageDeleted;
        if (!ExamFound) return EyeSuiteImageRowHold.ExamMissing;
        if (ExamDeleted) return EyeSuiteImageRowHold.ExamDeleted;
        if (!ExamIsImaging) return EyeSuiteImageRowHold.ExamNotImaging;
        if (!PatientFound) return EyeSuiteImageRowHold.PatientMissing;
        if (IsUndefinedPatient) return EyeSuiteImageRowHold.UndefinedPatient;
        return PatientDeleted ? EyeSuiteImageRowHold.PatientDeleted : EyeSuiteImageRowHold.None;
      }
    }

    public bool IsHeld
    {
      get { return Hold != EyeSuiteImageRowHold.None; }
    }

    /// <summary>True when the filing exam record or the filing patient record is missing from the label database.</summary>
    public bool IsOrphan
    {
      get { return !ExamFound || !PatientFound; }
    }

    /// <summary>
    /// The image's sort place: the filing patient's own name block, so the images of one person read together.
    /// Without a patient record or name it is <c>#&lt;PATIENTKEY&gt;</c>, or <c>#e&lt;EXAMKEY&gt;</c> when the filing
    /// exam record is missing as well.
    /// </summary>
    public string OrderKey
    {
      get
      {
        if (!ExamFound) return "#e" + ExamKey.ToString(CultureInfo.InvariantCulture);
        if (!PatientFound || (string.IsNullOrWhiteSpace(LastName) && string.IsNullOrWhiteSpace(FirstName)))
          return "#" + PatientKey.ToString(CultureInfo.InvariantCulture);
        var birth = BirthDate.HasValue ? BirthDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty;
        return (LastName ?? string.Empty).Trim().ToUpperInvariant() + "|" + (FirstName ?? string.Empty).Trim().ToUpperInvariant() + "|" + birth;
      }
    }

    /// <summary>Returns a copy of this record carrying the capture settings' decoded lines (null lines record a problem instead).</summary>
    public EyeSuiteImageRecord WithSettings(IReadOnlyList<string> lines, string problem)
    {
      var copy = (EyeSuiteImageRecord)MemberwiseClone();
      copy.SettingLines = lines == null ? null : new ReadOnlyCollection<string>(new List<string>(lines));
      copy.SettingProblem = problem;
      return copy;
    }

    public static EyeSuiteImageEye EyeOf(int eyeCode)
    {
      if (eyeCode < 0 || eyeCode > 5) return EyeSuiteImageEye.Unknown;
      return (EyeSuiteImageEye)eyeCode;
    }

    public static EyeSuiteImageMedium MediumOf(int mediumCode)
    {
      if (mediumCode == 2) return EyeSuiteImageMedium.Video;
      if (mediumCode == 1) return EyeSuiteImageMedium.Picture;
      return EyeSuiteImageMedium.Unknown;
    }

    /// <summary>The wire word for an eye, or null when it is neither OS nor OD.</summary>
    public static string ChartEyeOf(EyeSuiteImageEye eye)
    {
      if (eye == EyeSuiteImageEye.OS) return "OS";
      if (eye == EyeSuiteImageEye.OD) return "OD";
      return null;
    }

    /// <summary>The wire word a row is written and linked under: its eye, or <see cref="UnknownEyeFiledAs"/> otherwise.</summary>
    public static string FiledEyeOf(EyeSuiteImageEye eye)
    {
      return ChartEyeOf(eye) ?? UnknownEyeFiledAs;
    }

    /// <summary>The same eye phrased for a person reading a note or a finding line, which always gives an answer.</summary>
    public static string EyeTextOf(EyeSuiteImageEye eye)
    {
      var chart = ChartEyeOf(eye);
      if (chart != null) return chart;
      return eye == EyeSuiteImageEye.Both || eye == EyeSuiteImageEye.Binocular ? "OU (both eyes)" : "eye not set in EyeSuite (filed as " + UnknownEyeFiledAs + ")";
    }

    /// <summary>A person-readable reason for <paramref name="hold"/>, or null for <see cref="EyeSuiteImageRowHold.None"/>.</summary>
    public static string HoldText(EyeSuiteImageRowHold hold)
    {
      switch (hold)
      {
        case EyeSuiteImageRowHold.None: return null;
        case EyeSuiteImageRowHold.ImageDeleted: return "The image is deleted in EyeSuite.";
        case EyeSuiteImageRowHold.ExamMissing: return "The image's EyeSuite exam is missing.";
        case EyeSuiteImageRowHold.ExamDeleted: return "The image's EyeSuite exam is deleted.";
        case EyeSuiteImageRowHold.ExamNotImaging: return "The image is filed under an EyeSuite exam that is not an imaging exam.";
        case EyeSuiteImageRowHold.PatientMissing: return "The image's EyeSuite patient record is missing.";
        case EyeSuiteImageRowHold.UndefinedPatient: return "The image is not yet assigned to a patient in EyeSuite.";
        case EyeSuiteImageRowHold.PatientDeleted: return "The image's EyeSuite patient is deleted.";
        default: return "The image is held back.";
      }
    }
  }
}
