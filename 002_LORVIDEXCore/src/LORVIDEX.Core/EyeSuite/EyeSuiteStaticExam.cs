/*
 * Decodes a static-perimetry exam from its serialized Java ExamData binary into a flat, read-only
 * result. Decode checks the size, reads the first stream object under fixed node and depth limits,
 * checks its class, then reads the header, course, eye, program and result sub-objects through the
 * EyeSuiteFields readers before building the stages and test locations. TryDecodeDetailed wraps
 * Decode and maps each expected exception to an EyeSuiteDecodeFailure kind, and TryDecode reduces
 * that failure to its reason text. Every property has a private setter and is filled only during
 * Decode, so a returned exam does not change afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite
{
    public sealed class EyeSuiteStaticExam
    {
        public const string ExamDataClassName = "com.hs.eyesuite.ext.extperimetryviewer.peristatic.data.exam.ExamData";
        public const int RightEyeCode = 0;
        public const int LeftEyeCode = 1;
        public const int MaxExamBinaryBytes = 1048576;
        public const int MaxTestLocations = 256;
        public const int MaxStages = 64;
        public const int MaxPatientReactions = 256;
        /// <summary>
        /// Exam dates in milliseconds outside this inclusive range are rejected by LocalDate before
        /// any conversion is attempted.
        /// </summary>
        private const long MinEpochMillis = -62135510400000L;
        private const long MaxEpochMillis = 253402214399999L;

        /// <summary>
        /// A new limits object is built for each decode, so no JavaStreamLimits instance is shared
        /// between calls.
        /// </summary>
        private static JavaStreamLimits ExamStreamLimits()
        {
            return new JavaStreamLimits
            {
                MaxDepth = 32,
                NodesPerInputByte = 4,
                BaseNodes = 4096,
                MaxNodes = 262144L
            };
        }

        private EyeSuiteStaticExam()
        {
        }

        public int DeviceId { get; private set; }

        public int ExamStatus { get; private set; }

        public int HeaderDeviceId { get; private set; }

        public int ExaminationCategory { get; private set; }

        public string Manufacturer { get; private set; }

        public string ExaminationModuleVersion { get; private set; }

        public IReadOnlyDictionary<string, string> DeviceInformation { get; private set; }

        public int CoursePhases { get; private set; }

        public int PrintoutAuto { get; private set; }

        public int PrintoutDefault { get; private set; }

        public int EyeCode { get; private set; }

        public string Eye
        {
            // Maps eye code 0 to "OD" and 1 to "OS". Any other code gives null rather than an
            // error.
            get
            {
                if (EyeCode == RightEyeCode)
                    return "OD";
                if (EyeCode == LeftEyeCode)
                    return "OS";
                return null;
            }
        }

        public int ExpandedPupil { get; private set; }

        public string PupilSize { get; private set; }

        public string IntraocularPressure { get; private set; }

        public string RefractionSphere { get; private set; }

        public string RefractionCylinder { get; private set; }

        public string RefractionAxis { get; private set; }

        public string VisualAcuity { get; private set; }

        public string ProgramAbbreviation { get; private set; }

        public int ProgramNumber { get; private set; }

        public int Strategy { get; private set; }

        public int CtProgramNumber { get; private set; }

        public int DataVersion { get; private set; }

        public int BackgroundColor { get; private set; }

        public int BackgroundIntensity { get; private set; }

        public int FixationColor { get; private set; }

        public int FixationFigure { get; private set; }

        public int FixationIntensity { get; private set; }

        public int MethodColor { get; private set; }

        public int MethodStimulus { get; private set; }

        public int PercentCatchTrial { get; private set; }

        public bool StartValuePreviousExam { get; private set; }

        public int StimulusColor { get; private set; }

        public int StimulusDurationMs { get; private set; }

        public int StimulusMaxIntensityAsb { get; private set; }

        public int StimulusSize { get; private set; }

        public int VideoIntensity { get; private set; }

        /// <summary>
        /// The raw date value as read from the stream. ExamDate is the same instant as a calendar
        /// date in the time zone passed to Decode.
        /// </summary>
        public long ExamDateMillis { get; private set; }

        public DateTime ExamDate { get; private set; }

        public TimeSpan? ExamTimeOfDay { get; private set; }

        public DateTime? ExamDateTime
        {
            // Null whenever the time of day was missing or out of range, even though ExamDate is
            // always set.
            get
            {
                if (!ExamTimeOfDay.HasValue)
                    return null;
                return ExamDate + ExamTimeOfDay.Value;
            }
        }

        public TimeSpan? ElapsedTime { get; private set; }

        public int ExpectedFovealThreshold { get; private set; }

        public int FixationControl { get; private set; }

        public int Lln { get; private set; }

        public int NegativeCatchTrialAnswers { get; private set; }

        public int NegativeCatchTrials { get; private set; }

        public int PositiveCatchTrialAnswers { get; private set; }

        public int PositiveCatchTrials { get; private set; }

        public int RepeatsAnsweredTooEarly { get; private set; }

        public int RepeatsFixationLost { get; private set; }

        public int RepeatsLidClosed { get; private set; }

        public int Repetitions { get; private set; }

        public int StageCount { get; private set; }

        public int StimulusCount { get; private set; }

        public int TestLocationCount { get; private set; }

        public int Pca { get; private set; }

        public int Pct { get; private set; }

        public IReadOnlyList<short> Reserve { get; private set; }

        public IReadOnlyDictionary<string, object> BlindSpotFields { get; private set; }

        public IReadOnlyList<EyeSuiteStage> Stages { get; private set; }

        public IReadOnlyList<EyeSuiteTestLocation> TestLocations { get; private set; }

        /// <summary>
        /// Returns only the failure's reason text, which is null on success. Use TryDecodeDetailed
        /// when the kind or IsTransient matters.
        /// </summary>
        public static bool TryDecode(byte[] exambin, TimeZoneInfo examTimeZone, out EyeSuiteStaticExam exam, out string reason)
        {
            EyeSuiteDecodeFailure failure;
            bool decoded = TryDecodeDetailed(exambin, examTimeZone, out exam, out failure);
            reason = failure == null ? null : failure.Reason;
            return decoded;
        }

        /// <summary>
        /// A null time zone throws at once instead of being reported as a failure. A null or empty
        /// binary fails as Format before any parsing starts.
        /// </summary>
        public static bool TryDecodeDetailed(byte[] exambin, TimeZoneInfo examTimeZone, out EyeSuiteStaticExam exam, out EyeSuiteDecodeFailure failure)
        {
            if (examTimeZone == null)
                throw new ArgumentNullException("examTimeZone");
            exam = null;
            failure = null;
            if (exambin == null || exambin.Length == 0)
            {
                failure = new EyeSuiteDecodeFailure(EyeSuiteDecodeFailureKind.Format, "The exam has no data (empty exambin).");
                return false;
            }
            try
            {
                exam = Decode(exambin, examTimeZone);
                return true;
            }
            catch (JavaStreamFormatException ex)
            {
                // Stream failures are classed in order: resource exhaustion first, then any
                // failure with a nonzero Limit, then plain Format. Exceptions of other types, such
                // as ArgumentNullException, are not caught and reach the caller.
                EyeSuiteDecodeFailureKind kind = ex.IsResourceExhaustion
                    ? EyeSuiteDecodeFailureKind.ResourceExhausted
                    : ex.Limit != 0 ? EyeSuiteDecodeFailureKind.Limits : EyeSuiteDecodeFailureKind.Format;
                failure = new EyeSuiteDecodeFailure(kind, "The exambin is not a readable Java stream: " + ex.Message);
            }
            catch (EyeSuiteFormatException ex)
            {
                failure = new EyeSuiteDecodeFailure(ex.Kind, ex.Message);
            }
            catch (OutOfMemoryException)
            {
                failure = new EyeSuiteDecodeFailure(EyeSuiteDecodeFailureKind.ResourceExhausted, "This PC ran out of memory decoding the exambin; try again later.");
            }
            // Makes sure exam is null whenever the method returns false.
            exam = null;
            return false;
        }

        public static EyeSuiteStaticExam Decode(byte[] exambin, TimeZoneInfo examTimeZone)
        {
            if (exambin == null)
                throw new ArgumentNullException("exambin");
            if (examTimeZone == null)
                throw new ArgumentNullException("examTimeZone");

            // Oversized input is refused before the stream reader runs, with the TooLarge kind, so
            // no parsing work is spent on it.
            if (exambin.Length > MaxExamBinaryBytes)
            {
                throw new EyeSuiteFormatException("The exambin is "
                    + exambin.Length.ToString(CultureInfo.InvariantCulture)
                    + " bytes; EyeSuite exams are a few KB, so anything over "
                    + MaxExamBinaryBytes.ToString(CultureInfo.InvariantCulture)
                    + " bytes is refused.", EyeSuiteDecodeFailureKind.TooLarge);
            }

            // Only the first object in the stream is read. A first item that is not a JavaObject,
            // or whose class name differs by ordinal comparison, is rejected as Format.
            JavaObject root = JavaObjectStream.ReadFirst(exambin, ExamStreamLimits()) as JavaObject;
            if (root == null || !string.Equals(root.ClassName, ExamDataClassName, StringComparison.Ordinal))
            {
                throw new EyeSuiteFormatException("The exambin is not an EyeSuite ExamData object (found "
                    + (root == null ? "no object" : root.ClassName) + ").");
            }

            // The header and course are optional, and when absent their properties keep default
            // values. The eye, program and result objects are required.
            JavaObject header = EyeSuiteFields.OptionalObject(root, "sHeader");
            JavaObject course = EyeSuiteFields.OptionalObject(root, "sCourse");
            JavaObject eye = EyeSuiteFields.RequiredObject(root, "sEye");
            JavaObject program = EyeSuiteFields.RequiredObject(root, "sProg");
            JavaObject result = EyeSuiteFields.RequiredObject(root, "sRes");

            // DeviceInformation starts as an empty dictionary, so it is never null, even when
            // there is no header.
            EyeSuiteStaticExam exam = new EyeSuiteStaticExam
            {
                DeviceId = EyeSuiteFields.Int(root, "deviceId"),
                ExamStatus = EyeSuiteFields.Int(root, "examStatus"),
                DeviceInformation = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal))
            };

            if (header != null)
            {
                exam.HeaderDeviceId = EyeSuiteFields.Int(header, "deviceID");
                exam.ExaminationCategory = EyeSuiteFields.Int(header, "examinationCategory");
                exam.Manufacturer = EyeSuiteFields.OptionalString(header, "manifacturer");
                exam.ExaminationModuleVersion = EyeSuiteFields.OptionalString(header, "versionExaminationModul");
                exam.DeviceInformation = EyeSuiteFields.MapText(EyeSuiteFields.OptionalObject(header, "mapDeviceInformations"));
            }
            if (course != null)
            {
                exam.CoursePhases = EyeSuiteFields.Int(course, "coursePhases");
                exam.PrintoutAuto = EyeSuiteFields.Int(course, "printoutAuto");
                exam.PrintoutDefault = EyeSuiteFields.Int(course, "printoutDefault");
            }

            exam.EyeCode = EyeSuiteFields.Int(eye, "Eye");
            exam.ExpandedPupil = EyeSuiteFields.Int(eye, "expandedPupil");
            exam.PupilSize = EyeSuiteFields.CharText(eye, "szPupilSize");
            exam.IntraocularPressure = EyeSuiteFields.CharText(eye, "szIop");
            exam.RefractionSphere = EyeSuiteFields.CharText(eye, "szRefSpherical");
            exam.RefractionCylinder = EyeSuiteFields.CharText(eye, "szRefCylindrial");
            exam.RefractionAxis = EyeSuiteFields.CharText(eye, "szRefAxis");
            exam.VisualAcuity = EyeSuiteFields.CharText(eye, "szVisus");

            exam.ProgramAbbreviation = EyeSuiteFields.CharText(program, "examAbb");
            exam.ProgramNumber = EyeSuiteFields.Int(program, "examProgram");
            exam.Strategy = EyeSuiteFields.Int(program, "examStrategy");
            exam.CtProgramNumber = EyeSuiteFields.Int(program, "ctProgNr");
            exam.DataVersion = EyeSuiteFields.Int(program, "dataVersion");
            exam.BackgroundColor = EyeSuiteFields.Int(program, "bgColor");
            exam.BackgroundIntensity = EyeSuiteFields.Int(program, "bgIntensity");
            exam.FixationColor = EyeSuiteFields.Int(program, "fixColor");
            exam.FixationFigure = EyeSuiteFields.Int(program, "fixFigure");
            exam.FixationIntensity = EyeSuiteFields.Int(program, "fixationIntensity");
            exam.MethodColor = EyeSuiteFields.Int(program, "methodColor");
            exam.MethodStimulus = EyeSuiteFields.Int(program, "methodStimulus");
            exam.PercentCatchTrial = EyeSuiteFields.Int(program, "percentCatchTrial");
            exam.StartValuePreviousExam = EyeSuiteFields.Bool(program, "startValuePreviousExam");
            exam.StimulusColor = EyeSuiteFields.Int(program, "stimColor");
            exam.StimulusDurationMs = EyeSuiteFields.Int(program, "stimDuration");
            exam.StimulusMaxIntensityAsb = EyeSuiteFields.Int(program, "stimMaxIntensity");
            exam.StimulusSize = EyeSuiteFields.Int(program, "stimSize");
            exam.VideoIntensity = EyeSuiteFields.Int(program, "videoIntensity");

            // An exam date is mandatory. A null examDate object and a Date with no 8-byte block
            // both end in this Format error.
            JavaObject examDate = EyeSuiteFields.OptionalObject(result, "examDate");
            long? examDateMillis = examDate != null ? EyeSuiteFields.DateMillis(examDate) : null;
            if (!examDateMillis.HasValue)
                throw new EyeSuiteFormatException("The exam has no exam date (DataExResult.examDate).");
            exam.ExamDateMillis = examDateMillis.Value;
            exam.ExamDate = LocalDate(examDateMillis.Value, examTimeZone);
            // Time of day and elapsed time are optional. They become null when the object or any
            // of its fields is absent or out of range, but a present non-integer field still
            // throws.
            exam.ExamTimeOfDay = TimeOfDay(EyeSuiteFields.OptionalObject(result, "examTime"));
            exam.ElapsedTime = Duration(EyeSuiteFields.OptionalObject(result, "elapsedTime"));

            exam.ExpectedFovealThreshold = EyeSuiteFields.Int(result, "expectedFovealThreshold");
            exam.FixationControl = EyeSuiteFields.Int(result, "fixationControl");
            exam.Lln = EyeSuiteFields.Int(result, "lln");
            exam.NegativeCatchTrialAnswers = EyeSuiteFields.Int(result, "nrNegAnswer");
            exam.NegativeCatchTrials = EyeSuiteFields.Int(result, "nrNegCt");
            exam.PositiveCatchTrialAnswers = EyeSuiteFields.Int(result, "nrPosAnswer");
            exam.PositiveCatchTrials = EyeSuiteFields.Int(result, "nrPosCt");
            exam.RepeatsAnsweredTooEarly = EyeSuiteFields.Int(result, "nrRepAnswerToEarly");
            exam.RepeatsFixationLost = EyeSuiteFields.Int(result, "nrRepFixationLost");
            exam.RepeatsLidClosed = EyeSuiteFields.Int(result, "nrRepLidClosed");
            exam.Repetitions = EyeSuiteFields.Int(result, "nrRepetitions");
            exam.StageCount = EyeSuiteFields.Int(result, "nrStage");
            exam.StimulusCount = EyeSuiteFields.Int(result, "nrStim");
            exam.TestLocationCount = EyeSuiteFields.Int(result, "nrTl");
            exam.Pca = EyeSuiteFields.Int(result, "pca");
            exam.Pct = EyeSuiteFields.Int(result, "pct");
            exam.Reserve = EyeSuiteFields.Shorts(result, "reserve");

            JavaObject blindSpot = EyeSuiteFields.OptionalObject(result, "blindSpot");
            exam.BlindSpotFields = blindSpot == null ? null : EyeSuiteFields.Flatten(blindSpot);

            // Both array sizes are checked against their caps before any element is converted, so
            // oversized exams fail with Limits without per-element work.
            IReadOnlyList<JavaObject> stageObjects = EyeSuiteFields.Objects(result, "sSt");
            if (stageObjects.Count > MaxStages)
            {
                throw new EyeSuiteFormatException("The exam lists " + stageObjects.Count.ToString()
                    + " stages; more than " + MaxStages.ToString() + " is not a real exam.", EyeSuiteDecodeFailureKind.Limits);
            }

            IReadOnlyList<JavaObject> locationObjects = EyeSuiteFields.Objects(result, "sTl");
            if (locationObjects.Count > MaxTestLocations)
            {
                throw new EyeSuiteFormatException("The exam lists " + locationObjects.Count.ToString()
                    + " test locations; more than " + MaxTestLocations.ToString() + " is not a real exam.", EyeSuiteDecodeFailureKind.Limits);
            }
            // The nrTl count must match the actual number of locations exactly. For example, nrTl
            // 59 with 58 entries fails as Format.
            if (locationObjects.Count != exam.TestLocationCount)
            {
                throw new EyeSuiteFormatException("The exam says it has " + exam.TestLocationCount.ToString()
                    + " test locations (nrTl) but holds " + locationObjects.Count.ToString() + ".");
            }

            List<EyeSuiteStage> stages = new List<EyeSuiteStage>(stageObjects.Count);
            foreach (JavaObject stage in stageObjects)
                stages.Add(EyeSuiteStage.From(stage));

            // Rejects the same location object appearing twice in the array, as judged by
            // JavaObject equality in the HashSet, so no location is decoded or counted twice.
            HashSet<JavaObject> seen = new HashSet<JavaObject>();
            List<EyeSuiteTestLocation> locations = new List<EyeSuiteTestLocation>(locationObjects.Count);
            foreach (JavaObject location in locationObjects)
            {
                if (!seen.Add(location))
                    throw new EyeSuiteFormatException("The exam lists the same test location object twice.");
                locations.Add(EyeSuiteTestLocation.From(location));
            }

            exam.Stages = new ReadOnlyCollection<EyeSuiteStage>(stages);
            exam.TestLocations = new ReadOnlyCollection<EyeSuiteTestLocation>(locations);
            return exam;
        }

        /// <summary>
        /// Converts the instant into the given zone and keeps only the calendar date. For example,
        /// 0 ms is 1970-01-01 in UTC but 1969-12-31 in a zone five hours behind UTC.
        /// </summary>
        public static DateTime LocalDate(long epochMillis, TimeZoneInfo zone)
        {
            if (zone == null)
                throw new ArgumentNullException("zone");
            if (epochMillis < MinEpochMillis || epochMillis > MaxEpochMillis)
            {
                throw new EyeSuiteFormatException("The exam date " + epochMillis.ToString(CultureInfo.InvariantCulture)
                    + " ms is outside the calendar.");
            }
            return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(epochMillis), zone).DateTime.Date;
        }

        /// <summary>
        /// Accepts hours 0–23, minutes 0–59 and seconds 0–59. Any value outside those ranges gives
        /// null rather than an error.
        /// </summary>
        private static TimeSpan? TimeOfDay(JavaObject time)
        {
            int hours, minutes, seconds;
            if (!HoursMinutesSeconds(time, out hours, out minutes, out seconds)
                || hours < 0 || hours > 23 || minutes < 0 || minutes > 59 || seconds < 0 || seconds > 59)
                return null;
            return new TimeSpan(hours, minutes, seconds);
        }

        /// <summary>
        /// Unlike TimeOfDay, this allows 24 hours. For example, 24:00:00 becomes a TimeSpan of one
        /// day.
        /// </summary>
        private static TimeSpan? Duration(JavaObject time)
        {
            int hours, minutes, seconds;
            if (!HoursMinutesSeconds(time, out hours, out minutes, out seconds)
                || hours < 0 || hours > 24 || minutes < 0 || minutes > 59 || seconds < 0 || seconds > 59)
                return null;
            return new TimeSpan(0, hours, minutes, seconds);
        }

        /// <summary>
        /// Returns false without throwing when the object is null or lacks any of the three fields,
        /// so a partial time is treated as absent.
        /// </summary>
        private static bool HoursMinutesSeconds(JavaObject time, out int hours, out int minutes, out int seconds)
        {
            hours = minutes = seconds = 0;
            if (time == null || !time.HasField("Hours") || !time.HasField("Min") || !time.HasField("Sec"))
                return false;
            hours = EyeSuiteFields.Int(time, "Hours");
            minutes = EyeSuiteFields.Int(time, "Min");
            seconds = EyeSuiteFields.Int(time, "Sec");
            return true;
        }
    }
}
