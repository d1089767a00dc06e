/*
 * Turns a source filename, with its extension removed, into a string-keyed dictionary of patient
 * and capture fields such as firstname, lastname, emrid, dob, eye, capturedate and device.
 * ParseAsync first tries a PhoenixExportName match, then the inbox's filename template from the
 * device profile, then a PhoenixExportName match again. Only after those does it run a chain of
 * tag checks, where the first tag found in the upper-cased name picks a positional layout. Dates
 * become millisecond strings through IngestDateParsing. The host supplies device-tag matching and
 * logging, and for two tags it also supplies values read from the image. A caller gets back a full
 * dictionary, a partial one, or null, and tag-chain results pass through
 * DeviceInterpretationProfileRules.Apply only when they reach the end of the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Parses a source filename (without extension) into a patient/study metadata dictionary,
    /// optionally enriched with EXIF-derived capture time.
    /// </summary>
    public static class FilenameMetadataParser
    {
        /// <summary>
        /// Reads a Phoenix export name, applies the device profile to it and names the
        /// configured device whose tag the filename carries.
        /// </summary>
        private static bool TryReadPhoenixName(
            string name, DeviceInterpretationProfile profile,
            IFilenameParserHost host,
            out Dictionary<string, string> data)
        {
            // TryParse fills data on success. On failure the method returns false at once, so
            // neither the profile rules nor the tag lookup run, and ParseAsync moves on to its
            // next reader.
            if (!PhoenixExportName.TryParse(name, out data))
                return false;

            // Apply returns the dictionary that is kept from here on, so the profile's rules are
            // already in place before the tag lookup below can overwrite the device fields.
            data = DeviceInterpretationProfileRules.Apply(data, profile);

            // The tag lookup gets the whole name lower-cased. A null match leaves whatever device
            // values the export parsing and the profile produced.
            var deviceMatch = host.TryMatchConfiguredDeviceTag(name.ToLower());
            if (deviceMatch != null)
            {
                // The indexer is used rather than Add, so an existing device or devicetypeid key
                // is replaced instead of raising a duplicate-key exception.
                data["device"] = deviceMatch.DeviceName;
                data["devicetypeid"] = deviceMatch.DeviceTypeId;
            }

            return true;
        }

        /// <summary>
        /// Parses a filename with no device profile.
        /// </summary>
        public static async Task<Dictionary<string, string>> ParseAsync(
            string fileNameWithoutExtension,
            string fileTypeWithDot,
            IFilenameParserHost host)
        {
            // Forwards with a null profile, so every DeviceInterpretationProfileRules call in the
            // other overload receives null as its profile.
            return await ParseAsync(fileNameWithoutExtension, fileTypeWithDot, host, null);
        }

        /// <param name="fileNameWithoutExtension">Source filename with extension removed.</param>
        /// <param name="fileTypeWithDot">e.g. ".jpg" (kept for parser signature parity).</param>
        public static async Task<Dictionary<string, string>> ParseAsync(
            string fileNameWithoutExtension,
            string fileTypeWithDot,
            IFilenameParserHost host,
            DeviceInterpretationProfile profile)
        {
            // Whichever tag branch matches fills this dictionary, and it is the value returned at
            // the end. Add is used throughout, so writing a key twice throws, and the catch at the
            // bottom handles it.
            var extractedData = new Dictionary<string, string>();
            // Only the _-FIREFLY-_ branch writes and reads this. There it holds the time field
            // used when the image gives no date taken.
            var hfaOverrideCheck = string.Empty;

            var sourceImgFileName = fileNameWithoutExtension;
            // Upper-cased once, so the _-OPTOS-_, _-MAESTRO-_ and _-TRITON-_ checks can compare
            // against ".TIF" and ".DCM" whatever the case of the incoming extension.
            var sourceImgFileType = fileTypeWithDot.ToUpper();
            // One-element separator arrays for String.Split(string[], StringSplitOptions). Each
            // splits on its whole string, so underscoreSplitChar splits on the two-character
            // sequence ")(" and not on either bracket alone.
            var underscoreChar = new string[] { "_" };
            var dashChar = new string[] { "-" };
            var upchar = new string[] { "^" };
            var spacechar = new string[] { " " };
            var periodchar = new string[] { "." };
            var underscoreSplitChar = new string[] { ")(" };

            // Phoenix is asked of first, ahead of every template and every
            // fallback below, unless the template reads the eye.
            if (!DeviceInterpretationProfileRules.TemplateReadsEye(profile)
                && TryReadPhoenixName(sourceImgFileName, profile, host, out var phoenixData))
            {
                // A match returns straight away. It was already passed through the profile inside
                // TryReadPhoenixName, so no template or tag parsing runs.
                return phoenixData;
            }

            // If filename template mapping is available for this inbox folder, honor it first.
            if (DeviceInterpretationProfileRules.TryParseFilenameTemplate(sourceImgFileName, profile, out var templateMappingResult))
            {
                // A template that does not read both names gives way to a Phoenix name.
                if (!DeviceInterpretationProfileRules.ReadsBothNames(templateMappingResult)
                    && TryReadPhoenixName(sourceImgFileName, profile, host, out var phoenixTemplateData))
                {
                    // Returning here drops the template result in favour of the export-name
                    // result. A template that reads both names keeps its own result even when the
                    // name would also match PhoenixExportName.
                    return phoenixTemplateData;
                }

                // Keep device classification behavior aligned with prior parser output.
                if (!templateMappingResult.ContainsKey("device"))
                {
                    // The template gave no device, so the configured tags are matched against the
                    // lower-cased name, as in the catch-all tag branch below. A device value the
                    // template did set is never overwritten.
                    var deviceMatch = host.TryMatchConfiguredDeviceTag(sourceImgFileName.ToLower());
                    if (deviceMatch != null)
                    {
                        templateMappingResult["device"] = deviceMatch.DeviceName;
                        templateMappingResult["devicetypeid"] = deviceMatch.DeviceTypeId;
                        // Called only after device and devicetypeid are set, so it sees the
                        // dictionary with the device already filled in.
                        DeviceInterpretationProfileRules.NoteNewlyAbleToCreatePatient(templateMappingResult);
                    }
                }

                // Template results go back as produced, without the final Apply step at the end of
                // the method.
                return templateMappingResult;
            }

            // Phoenix is asked again once no template claimed the name.
            if (TryReadPhoenixName(sourceImgFileName, profile, host, out var phoenixFallbackData))
            {
                // When the first attempt was skipped because the template reads the eye, this is
                // the first try. Otherwise it repeats the earlier call with the same name and
                // profile.
                return phoenixFallbackData;
            }

            // Every tag branch runs inside this try. An out-of-range index, a duplicate key or a
            // failing host call is logged by the catch below, and the method then returns whatever
            // was added before the failure. Branches are tested in order against the upper-cased
            // name, and the first tag found wins, so a name carrying two tags is read by the
            // earlier one. After underscore splitting, each tag sits in a field of its own, such
            // as -HFA3-, so field counts include it.
            try
            {
                // HFA Extracted Files Parse
                if (sourceImgFileName.ToUpper().Contains("_-EXTRACTED-_"))
                {
                    // The layout read here is last, first, DOB, emrid, eye and capture date at
                    // fields 0 to 5. The DOB and capture date are stored as the raw field text,
                    // not converted to milliseconds.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    extractedData.Add("device", "HFA");
                    extractedData.Add("lastname", splitString[0]);
                    extractedData.Add("firstname", splitString[1]);
                    extractedData.Add("emrid", splitString[3]);

                    // The single-letter "R" and "L" tests are case-sensitive, while OD, OS, RIGHT
                    // and LEFT match in any case. Anything unrecognised, an empty field included,
                    // becomes OU.
                    if (splitString[4] == "R" || splitString[4].ToUpper() == "OD" || splitString[4].ToUpper() == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    } else if (splitString[4] == "L" || splitString[4].ToUpper() == "OS" || splitString[4].ToUpper() == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    } else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    extractedData.Add("dob", splitString[2]);
                    if (splitString.Length > 4)
                        extractedData.Add("capturedate", splitString[5]);
                }
                // HFA Parse
                else if (sourceImgFileName.ToUpper().Contains("_-HFA3-_"))
                {
                    // Two layouts are told apart by field count alone. With 7 fields the name
                    // leads: last, first, DOB, eye, emrid. With 8 fields a leading field shifts
                    // each of these along by one. Any other count leaves only the device key.
                    // Example: LAST_FIRST_19800102_OD_12345_-HFA3-_X splits into 7 fields and
                    // gives lastname LAST, a dob from 19800102, eye OD and emrid 12345.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    extractedData.Add("device", "HFA");

                    if (splitString.Length == 7) //3 test data
                    {
                        extractedData.Add("emrid", splitString[4]);
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);

                        var hfaIncomingDate = splitString[2];
                        var convertedDOBValue = 0L;
                        try
                        {
                            // ParseExact with the invariant culture accepts only eight digits in
                            // year-month-day order. Any other text throws, and the whole parse
                            // returns null, so a name under this tag with a bad DOB yields no data
                            // at all.
                            var hfaLoadedDOB = DateTime.ParseExact(hfaIncomingDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(hfaLoadedDOB);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        } catch
                        {
                            // ignore invalid date format
                            return null;
                        }
                        
                        if (splitString[3].ToUpper() == "OD")
                        {
                            extractedData.Add("eye", "OD");
                        }
                        else if (splitString[3].ToUpper() == "OS")
                        {
                            extractedData.Add("eye", "OS");
                        }
                        else
                        {
                            extractedData.Add("eye", "OU");
                        }
                    }
                    else if (splitString.Length == 8)
                    {
                        extractedData.Add("emrid", splitString[5]);
                        extractedData.Add("lastname", splitString[1]);
                        extractedData.Add("firstname", splitString[2]);

                        var hfaIncomingDate = splitString[3];
                        var convertedDOBValue = 0L;
                        try
                        {
                            var hfaLoadedDOB = DateTime.ParseExact(hfaIncomingDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            // This layout converts the DOB through ConvertDateTimeToMillis, while
                            // the 7-field layout uses ConvertDOBToMillis. The two can differ for
                            // the same date.
                            convertedDOBValue = IngestDateParsing.ConvertDateTimeToMillis(hfaLoadedDOB);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                            return null;
                        }

                        if (splitString[4].ToUpper() == "OD")
                        {
                            extractedData.Add("eye", "OD");
                        }
                        else if (splitString[4].ToUpper() == "OS")
                        {
                            extractedData.Add("eye", "OS");
                        }
                        else
                        {
                            extractedData.Add("eye", "OU");
                        }
                    }
                }
                // Matrix Parse
                else if (sourceImgFileName.ToUpper().Contains("_-MATRIX-_"))
                {
                    // The count check below admits 8, 9 or 10 fields. With 8 fields, last, first,
                    // the three DOB parts and the eye sit at fields 0 to 5. With 9 fields, the
                    // names and DOB parts are the same, the emrid is at field 5 and the eye at
                    // field 8. A 10-field name fills neither layout, so matrixDOB stays empty and
                    // the DOB parse below returns null.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    extractedData.Add("device", "MATRIX");

                    var eye = string.Empty;
                    var matrixDOB = string.Empty;

                    // Counts outside 8 to 10 are logged and return a dictionary that holds only
                    // the device, before any name or DOB handling.
                    if (splitString.Length < 8 || splitString.Length > 10)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "Matrix filename not parsed into 8 or 9 fields", "ParseFileName: Matrix file " + sourceImgFileName + fileTypeWithDot + " failed to parse into 8 or 9 fields");
                        return extractedData;
                    }

                    if (splitString.Length > 7 && splitString.Length < 9)
                    {
                        // emrid is added with a null value, so the key is present but empty for
                        // the 8-field layout.
                        extractedData.Add("emrid", null);
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        eye = splitString[5].ToString();
                        // The DOB is stitched from three fields. For example, 1980, 01 and 02 give
                        // 19800102 for the yyyyMMdd parse below.
                        matrixDOB = splitString[2].ToString() + splitString[3].ToString() + splitString[4].ToString();

                    }
                    else if (splitString.Length > 8 && splitString.Length < 10)
                    {
                        extractedData.Add("emrid", splitString[5]);
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        eye = splitString[8].ToString();
                        matrixDOB = splitString[2].ToString() + splitString[3].ToString() + splitString[4].ToString();
                    }
                    else if (splitString.Length > 10 && splitString.Length < 12)
                    {
                        extractedData.Add("emrid", splitString[5]);
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        eye = splitString[8].ToString();
                        matrixDOB = splitString[2].ToString() + splitString[3].ToString() + splitString[4].ToString();
                    }

                    var convertedDOBValue = 0L;
                    try
                    {
                        // A DOB that fails to parse makes the whole result null, even though the
                        // names and emrid were already added.
                        var matrixDOBparsed = DateTime.ParseExact(matrixDOB, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                        convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(matrixDOBparsed);
                        extractedData.Add("dob", convertedDOBValue.ToString());
                    }
                    catch
                    {
                        // ignore invalid date format
                        return null;
                    }

                    // The eye text is upper-cased before comparing, so "od" maps to OD. Only OD
                    // and OS are recognised here, and R, L or any other text becomes OU.
                    if (eye.ToUpper() == "OD")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (eye.ToUpper() == "OS")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }
                }
                //Stratus Parse
                else if (sourceImgFileName.ToUpper().Contains("_-STRATUS-_")) //STRATUS
                {
                    // Fields in these names are separated by "^", not underscores, and exactly 14
                    // parts are required. Fields 0 to 12 are read by position, and field 13 is not
                    // read.
                    var splitString = sourceImgFileName.Split(upchar, StringSplitOptions.None);
                    extractedData.Add("device", "Stratus");

                    if (splitString.Length != 14)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "Stratus filename not parsed into 13 fields", "ParseFileName: Stratus file " + sourceImgFileName + fileTypeWithDot + " failed to parse into 13 fields");
                        return extractedData;
                    }
                    else
                    {
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        extractedData.Add("middlename", splitString[2]);
                        extractedData.Add("prefix", splitString[3]);
                        extractedData.Add("suffix", splitString[4]);
                        extractedData.Add("emrid", splitString[5]);
                        extractedData.Add("sex", splitString[7]);
                        // eye, scantype, pages and analysis are stored as the raw field text, with
                        // no mapping to OD, OS or OU.
                        extractedData.Add("eye", splitString[9]);
                        extractedData.Add("scantype", splitString[10]);
                        extractedData.Add("pages", splitString[11]);
                        extractedData.Add("analysis", splitString[12]);

                        var stratusDOB = splitString[6];
                        var convertedDOBValue = 0L;
                        try
                        {
                            // A DOB or capture time that fails to parse is swallowed, and that key
                            // is simply left out. The HFA3 and Matrix branches return null in the
                            // same situation.
                            var stratusDOBparsed = DateTime.ParseExact(stratusDOB, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(stratusDOBparsed);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                        var stratusCaptureDateTime = splitString[8];
                        var convertedDateTimeValue = 0L;

                        try
                        {
                            // The capture time is fourteen digits. For example, 20240102093015 is
                            // 2 January 2024 at 09:30:15.
                            var stratusDateTimeParsed = DateTime.ParseExact(stratusCaptureDateTime, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDateTimeValue = IngestDateParsing.ConvertDateTimeToMillis(stratusDateTimeParsed);
                            extractedData.Add("capturedate", convertedDateTimeValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }
                    }
                }
                //Cirrus Parse
                else if (sourceImgFileName.ToUpper().Contains("_-CIRRUS-_"))
                {
                    extractedData.Add("device", "Cirrus");
                    // At least 11 underscore fields are required. Fields 0 to 8 are read as last,
                    // first, middle, emrid, DOB, sex, type, capture time and eye, and any further
                    // fields are ignored. A shorter name returns with only the device key.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    if (splitString.Length < 11)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "Cirrus filename not parsed into less than 10 fields", "ParseFileName: Cirrus file " + sourceImgFileName + fileTypeWithDot + " failed to parse into less than 10 fields");
                        return extractedData;
                    }
                    else
                    {
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        extractedData.Add("middlename", splitString[2]);
                        extractedData.Add("emrid", splitString[3]);

                        var cirrusDOB = splitString[4];
                        var convertedDOBValue = 0L;
                        try
                        {
                            var cirrusDOBparsed = DateTime.ParseExact(cirrusDOB, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(cirrusDOBparsed);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                        extractedData.Add("sex", splitString[5]);
                        extractedData.Add("type", splitString[6]);
                        // The eye is stored as the raw field text, with no mapping to OD, OS or
                        // OU.
                        extractedData.Add("eye", splitString[8]);

                        var cirrusCaptureDate = splitString[7];
                        var convertedCaptureDateValue = 0L;
                        try
                        {
                            var cirrusCaptureDateParsed = DateTime.ParseExact(cirrusCaptureDate, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                            convertedCaptureDateValue = IngestDateParsing.ConvertDateTimeToMillis(cirrusCaptureDateParsed);
                            extractedData.Add("capturedate", convertedCaptureDateValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                    }
                }
                //Cirrus Photo Parse
                else if (sourceImgFileName.ToUpper().Contains("_-CIRRUS PHOTO-_"))
                {
                    // At least 9 fields are required. Here the emrid leads, followed by last,
                    // first, DOB, capture date, eye and type at fields 0 to 6. A shorter name
                    // returns an empty dictionary, because the device key is only added after this
                    // check.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    if (splitString.Length < 9)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "Cirrus Photo filename not parsed into less than 10 fields", "ParseFileName: Cirrus photo file " + sourceImgFileName + fileTypeWithDot + " failed to parse into the correct number of fields");
                        return extractedData;
                    }
                    else
                    {
                        extractedData.Add("lastname", splitString[1]);
                        extractedData.Add("firstname", splitString[2]);
                        extractedData.Add("emrid", splitString[0]);

                        var cirrusDOB = splitString[3];
                        var convertedDOBValue = 0L;
                        try
                        {
                            var cirrusDOBparsed = DateTime.ParseExact(cirrusDOB, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(cirrusDOBparsed);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                        extractedData.Add("type", splitString[6]);

                        // The type field picks the device value. A type containing C but not BSCAN
                        // gives the plain photo value, and every other type, B-scan or not, gives
                        // the "- OCT" value. For example, C1 gives the photo value, while BSCAN or
                        // X1 give the OCT value.
                        if (splitString[6].ToUpper().Contains("C") && !splitString[6].ToUpper().Contains("BSCAN"))
                        {
                            extractedData.Add("device", "Cirrus Photo");
                        }
                        else if (splitString[6].ToUpper().Contains("BSCAN"))
                        {
                            extractedData.Add("device", "Cirrus Photo - OCT");
                        }
                        else
                        {
                            extractedData.Add("device", "Cirrus Photo - OCT");
                        }

                        extractedData.Add("eye", splitString[5]);

                        var cirrusCaptureDate = splitString[4];
                        var convertedCaptureDateValue = 0L;
                        try
                        {
                            // The capture here is a date only, so the parsed DateTime sits at
                            // midnight before conversion.
                            var cirrusCaptureDateParsed = DateTime.ParseExact(cirrusCaptureDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedCaptureDateValue = IngestDateParsing.ConvertDateTimeToMillis(cirrusCaptureDateParsed);
                            extractedData.Add("capturedate", convertedCaptureDateValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }
                    }
                }
                //Icam Parse
                else if (sourceImgFileName.ToUpper().Contains("_-ICAM-_"))
                {
                    extractedData.Add("device", "ICAM");
                    // At least 14 fields are required. The emrid leads, the names are at fields 1
                    // to 3, the capture date is at field 7 and the DOB at field 11, both dates in
                    // yyyy-MM-dd form such as 2024-01-02. No eye field is read, so this branch
                    // adds no eye key.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    if (splitString.Length < 14)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "ICAM filename is missing fields", "ParseFileName: ICAM file " + sourceImgFileName + fileTypeWithDot + " failed to parse");
                        return extractedData;
                    }
                    else
                    {
                        var icamCaptureDate = splitString[7];
                        var convertedCaptureDateValue = 0L;
                        try
                        {
                            // The pattern needs the dashes, so 20240102 in this field fails and
                            // capturedate is left out.
                            var icamCaptureDateParsed = DateTime.ParseExact(icamCaptureDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedCaptureDateValue = IngestDateParsing.ConvertDateTimeToMillis(icamCaptureDateParsed);
                            extractedData.Add("capturedate", convertedCaptureDateValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                        extractedData.Add("lastname", splitString[1]);
                        extractedData.Add("firstname", splitString[2]);
                        extractedData.Add("middlename", splitString[3]);
                        extractedData.Add("emrid", splitString[0]);

                        var icamDOB = splitString[11];
                        var convertedDOBValue = 0L;
                        try
                        {
                            var icamDOBparsed = DateTime.ParseExact(icamDOB, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(icamDOBparsed);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }
                    }
                }
                //Huvitz Parse
                else if (sourceImgFileName.ToUpper().Contains("_-HUVITZ-_"))
                {
                    extractedData.Add("device", "Huvitz");

                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    // Uses the same field positions and date formats as the _-CIRRUS-_ branch. The
                    // check needs at least 11 fields, and a shorter name returns with only the
                    // device key.
                    if (splitString.Length < 11)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "huvitz filename not parsed into less than 10 fields", "ParseFileName: huvitz file " + sourceImgFileName + fileTypeWithDot + " failed to parse into less than 10 fields");
                        return extractedData;
                    }
                    else
                    {
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        extractedData.Add("middlename", splitString[2]);
                        extractedData.Add("emrid", splitString[3]);

                        var huvitzDOB = splitString[4];
                        var convertedDOBValue = 0L;
                        try
                        {
                            var huvitzDOBparsed = DateTime.ParseExact(huvitzDOB, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(huvitzDOBparsed);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                        extractedData.Add("sex", splitString[5]);
                        extractedData.Add("type", splitString[6]);
                        extractedData.Add("eye", splitString[8]);

                        var huvitzCaptureDate = splitString[7];
                        var convertedCaptureDateValue = 0L;
                        try
                        {
                            var huvitzCaptureDateParsed = DateTime.ParseExact(huvitzCaptureDate, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                            convertedCaptureDateValue = IngestDateParsing.ConvertDateTimeToMillis(huvitzCaptureDateParsed);
                            extractedData.Add("capturedate", convertedCaptureDateValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                    }
                }
                //IVUE Parse
                else if (sourceImgFileName.ToUpper().Contains("_-IVUE-_"))
                {
                    extractedData.Add("device", "IVUE");
                    // At least 13 fields are required. The front of the layout matches _-ICAM-_
                    // (emrid, then names at fields 1 to 3, capture date at field 7), but the eye
                    // is read from field 6 and the DOB from field 10.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    if (splitString.Length < 13)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "IVUE filename is missing fields", "ParseFileName: IVUE file " + sourceImgFileName + fileTypeWithDot + " failed to parse");
                        return extractedData;
                    }
                    else
                    {
                        var ivueCaptureDate = splitString[7];
                        var convertedCaptureDateValue = 0L;
                        try
                        {
                            var ivueCaptureDateParsed = DateTime.ParseExact(ivueCaptureDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedCaptureDateValue = IngestDateParsing.ConvertDateTimeToMillis(ivueCaptureDateParsed);
                            extractedData.Add("capturedate", convertedCaptureDateValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                        extractedData.Add("lastname", splitString[1]);
                        extractedData.Add("firstname", splitString[2]);
                        extractedData.Add("middlename", splitString[3]);
                        extractedData.Add("emrid", splitString[0]);

                        var ivueDOB = splitString[10];
                        var convertedDOBValue = 0L;
                        try
                        {
                            var ivueDOBparsed = DateTime.ParseExact(ivueDOB, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                            convertedDOBValue = IngestDateParsing.ConvertDOBToMillis(ivueDOBparsed);
                            extractedData.Add("dob", convertedDOBValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }

                        var eye = string.Empty;
                        // The eye is upper-cased first, so R, L, OD, OS, RIGHT and LEFT match in
                        // any case, and anything else becomes OU.
                        eye = splitString[6].ToUpper();

                        if (eye == "R" || eye == "OD" || eye == "RIGHT")
                        {
                            extractedData.Add("eye", "OD");
                        }
                        else if (eye == "L" || eye == "OS" || eye == "LEFT")
                        {
                            extractedData.Add("eye", "OS");
                        }
                        else
                        {
                            extractedData.Add("eye", "OU");
                        }

                    }
                }
                //GALILEI Parse
                else if (sourceImgFileName.ToUpper().Contains("_-GALILEI-_"))
                {
                    extractedData.Add("device", "GALILEI");
                    // Five or more fields are required: last, first, eye, an unread field, then
                    // the emrid at field 4. No dates are read.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    if (splitString.Length < 5)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "Galilei filename is missing fields", "ParseFileName: Galilei file " + sourceImgFileName + fileTypeWithDot + " failed to parse");
                        return extractedData;
                    }
                    else
                    {
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        extractedData.Add("emrid", splitString[4]);

                        var eye = string.Empty;
                        eye = splitString[2].ToUpper();

                        if (eye == "R" || eye == "OD" || eye == "RIGHT")
                        {
                            extractedData.Add("eye", "OD");
                        }
                        else if (eye == "L" || eye == "OS" || eye == "LEFT")
                        {
                            extractedData.Add("eye", "OS");
                        }
                        else
                        {
                            extractedData.Add("eye", "OU");
                        }

                    }
                }
                //WAVESCAN Parse
                else if (sourceImgFileName.ToUpper().Contains("_-WAVESCAN-_"))
                {
                    extractedData.Add("device", "WAVESCAN");
                    // Five or more fields are required: last, first, emrid and eye. Field 4 and
                    // beyond are not read.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    if (splitString.Length < 5)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "Wavescan filename is missing fields", "ParseFileName: Wavescan file " + sourceImgFileName + fileTypeWithDot + " failed to parse");
                        return extractedData;
                    }
                    else
                    {
                        extractedData.Add("lastname", splitString[0]);
                        extractedData.Add("firstname", splitString[1]);
                        var eye = string.Empty;
                        eye = splitString[3].ToUpper();
                        extractedData.Add("emrid", splitString[2]);

                        if (eye == "R" || eye == "OD" || eye == "RIGHT")
                        {
                            extractedData.Add("eye", "OD");
                        }
                        else if (eye == "L" || eye == "OS" || eye == "LEFT")
                        {
                            extractedData.Add("eye", "OS");
                        }
                        else
                        {
                            extractedData.Add("eye", "OU");
                        }
                    }
                }
                else if (sourceImgFileName.ToUpper().Contains("_-OPTOS-_")) {
                    // Only a .TIF extension, in any case, is accepted. Every other file type
                    // returns null, and the log line is written only when the host has debug
                    // logging on.
                    if (sourceImgFileType != ".TIF")
                    {
                        if (host.IsDebugLoggingEnabled)
                        {
                            host.WriteErrorLogAsync("DataExtraction", "Optos file must be TIF", "Optos file must be TIF");
                        }

                        return null;
                    }
                    
                    extractedData.Add("device", "Optos");

                    var firstName = string.Empty;
                    var lastName = string.Empty;
                    var eyeDefinition = string.Empty;
                    var emrId = string.Empty;

                    // The fields in this branch come from the image's title text, not from the
                    // filename. The filename only selects the branch.
                    var imageTitle = await host.TryReadImageTitleAsync();

                    var loadedDataSplitCommand = "Patient Name";
                    // The text before "Patient Name" holds a colon-separated label and the emrid.
                    // Without that marker, the result holds only the device key.
                    var indexOfPatientName = imageTitle.IndexOf(loadedDataSplitCommand);

                    if (indexOfPatientName < 0)
                        return extractedData;

                    // The emrid is the text between the first and second colon, trimmed. For
                    // example, "ID: 12345 " gives 12345. A prefix with no colon throws, and the
                    // catch handles it.
                    emrId = imageTitle.Substring(0, indexOfPatientName).Split(':')[1].Trim();
                    var nameAndMore = imageTitle.Substring(indexOfPatientName);
                    nameAndMore = nameAndMore.Replace("Patient Name: ", string.Empty).Trim();
                    // Only the first line after the label is kept, and the rest of the title is
                    // dropped.
                    var endOfNamePosition = nameAndMore.IndexOf("\r\n");
                    if (endOfNamePosition >= 0)
                        nameAndMore = nameAndMore.Substring(0, endOfNamePosition);

                    var spaceSplit = new string[] { "   " };
                    // Fields on that line are separated by three spaces: the name, the eye text,
                    // then the capture date and time. A line with fewer than three such fields
                    // throws on the index reads below.
                    var namePart = nameAndMore.Split(spaceSplit, StringSplitOptions.None);

                    // The name splits on single spaces with empties removed and is read as first
                    // name, then last name. A one-word name throws on the second index, and the
                    // catch handles it.
                    var testPatName = namePart[0].Split(spacechar, StringSplitOptions.RemoveEmptyEntries);

                    firstName = testPatName[0];
                    lastName = testPatName[1];
                    eyeDefinition = namePart[1];

                    // The capture part is cut at the first backslash, then split on spaces into
                    // date, time and a third token.
                    var captureConcat = namePart[2].Split('\\')[0].Split(' ');
                    var datePart = captureConcat[0];
                    var timePart = captureConcat[1];
                    var tz = captureConcat[2];
                    string captureDateTimeFormatStr;
                    // Only the first two characters of a longer third token are kept, so the
                    // string fits the "tt" designator of the format below. For example, "1/2/2024
                    // 9:30:15 PMx" becomes "1/2/2024 9:30:15 PM", which is 2 January 2024 at
                    // 21:30:15.
                    if (tz.Length > 2)
                    {
                        var actualTimeZone = tz.Substring(0, 2);
                        captureDateTimeFormatStr = datePart + " " + timePart + " " + actualTimeZone;
                    }
                    else
                    {
                        captureDateTimeFormatStr = datePart + " " + timePart + " " + tz;
                    }
                    var convertedDateTimeValue = 0L;

                    try
                    {
                        var captureDateTimeParsed = DateTime.ParseExact(captureDateTimeFormatStr, "M/d/yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
                        convertedDateTimeValue = IngestDateParsing.ConvertDateTimeToMillis(captureDateTimeParsed);
                        extractedData.Add("capturedate", convertedDateTimeValue.ToString());
                    }
                    catch
                    {
                        // ignore invalid date format
                    }

                    // Without both names the result holds only device and, if it parsed,
                    // capturedate.
                    if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(lastName))
                    {
                        return extractedData;
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);

                    // The eye text must equal "Left Eye" or "Right Eye" exactly, case included.
                    // Anything else becomes OU.
                    if (eyeDefinition == "Left Eye")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        if (eyeDefinition == "Right Eye")
                        {
                            extractedData.Add("eye", "OD");
                        }
                        else
                        {
                            extractedData.Add("eye", "OU");
                        }
                    }
                }
                //NW 400/500
                else if (sourceImgFileName.ToUpper().Contains("_-NW400-_"))
                {
                    extractedData.Add("device", "NW400");
                    // Names with fewer than 6 fields return with only the device key. Three shapes
                    // follow: ID-first stubs, 8-field name-first stubs with "First Last" in field
                    // 0, and 9-field names with first and last name in separate fields.
                    var partCount = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (partCount.Length < 6)
                        return extractedData;

                    var nw400Eye = string.Empty;

                    // ID-first stub: emrid_yyyyMMdd_HHmmss_..._eye_... with the eye at the fifth field.
                    var isIdFirstStub = partCount.Length == 8
                        && !partCount[0].Contains(" ")
                        && partCount[1].Length == 8
                        && long.TryParse(partCount[1], out _);
                    // The default eye position for an 8-field ID-first stub. The longer-stub scan
                    // below can move it.
                    var eyeIndex = 4;

                    // Longer ID-first stubs carry the eye further along; it is searched for
                    // from the fourth field on.
                    if (!isIdFirstStub
                        && partCount.Length > 8
                        && !partCount[0].Contains(" ")
                        && partCount[1].Length == 8 && long.TryParse(partCount[1], out _)
                        && partCount[2].Length == 6 && long.TryParse(partCount[2], out _))
                    {
                        // The scan takes the first field that equals an eye word. If none matches,
                        // the stub stays unrecognised, and a 9-field name then meets the date
                        // guard below, which keeps names out.
                        for (var i = 3; i < partCount.Length; i++)
                        {
                            var token = partCount[i].ToUpper();
                            if (token == "R" || token == "L" || token == "OD" || token == "OS" || token == "RIGHT" || token == "LEFT")
                            {
                                eyeIndex = i;
                                isIdFirstStub = true;
                                break;
                            }
                        }
                    }

                    // Example: 12345_20240102_093000_A_OD_B_-NW400-_C splits into 8 fields and
                    // passes the ID-first test. It gives emrid 12345, eye OD and a capture time
                    // from 20240102093000.
                    if (isIdFirstStub)
                    {
                        extractedData.Add("emrid", partCount[0]);
                        nw400Eye = partCount[eyeIndex].ToUpper();

                        var captureDateTime = partCount[1] + partCount[2];
                        try
                        {
                            var convertedDateTimeValue = IngestDateParsing.ParseToMillis(captureDateTime, "yyyyMMddHHmmss");
                            extractedData.Add("capturedate", convertedDateTimeValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }
                    }
                    else if (partCount.Length == 8)
                    {
                        // Name-first stub: "First Last" in the first field.
                        var nameParts = partCount[0].Split(spacechar, StringSplitOptions.None);
                        // A first field that is not exactly two space-separated words returns with
                        // only the device key.
                        if (nameParts.Length != 2)
                            return extractedData;

                        extractedData.Add("firstname", nameParts[0]);
                        extractedData.Add("lastname", nameParts[1]);
                        extractedData.Add("emrid", partCount[2]);
                        // In the name-first layout, field 0 holds "First Last", field 1 is unread,
                        // field 2 is the emrid, field 3 is unread and field 4 is the eye.
                        nw400Eye = partCount[4].ToUpper();
                    }
                    else if (partCount.Length == 9)
                    {
                        // Only read as names when the second field is not a date.
                        if (partCount[1].Length != 8 || !long.TryParse(partCount[1], out _))
                        {
                            extractedData.Add("firstname", partCount[0]);
                            extractedData.Add("lastname", partCount[1]);
                            extractedData.Add("emrid", partCount[3]);
                            nw400Eye = partCount[5].ToUpper();
                        }
                    }

                    // The eye text is empty when no layout filled it, so it becomes OU.
                    if (nw400Eye == "R" || nw400Eye == "OD" || nw400Eye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (nw400Eye == "L" || nw400Eye == "OS" || nw400Eye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    // ID-first stubs carry no DOB; the others get the placeholder DOB.
                    if (!isIdFirstStub)
                    {
                        // This value is written for every name that is not an ID-first stub,
                        // including a 9-field name whose names were skipped by the date guard.
                        extractedData.Add("dob", "-3885360000000");
                    }
                }
                //NW 500
                else if (sourceImgFileName.ToUpper().Contains("_-NW500-_") || sourceImgFileName.ToUpper().Contains("_-NW-500-_") || sourceImgFileName.ToUpper().Contains("_-NW 500-_"))
                {
                    // Three tag spellings are accepted. The parsing below repeats the _-NW400-_
                    // logic, with only the device value changed.
                    extractedData.Add("device", "NW500");
                    var partCount = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (partCount.Length < 6)
                        return extractedData;

                    var nw500Eye = string.Empty;

                    // Same stub shapes as _-NW400-_ above.
                    var isIdFirstStub = partCount.Length == 8
                        && !partCount[0].Contains(" ")
                        && partCount[1].Length == 8
                        && long.TryParse(partCount[1], out _);
                    var eyeIndex = 4;

                    // As in _-NW400-_, longer stubs need an eight-digit date and a six-digit time
                    // in fields 1 and 2 before the eye scan runs.
                    if (!isIdFirstStub
                        && partCount.Length > 8
                        && !partCount[0].Contains(" ")
                        && partCount[1].Length == 8 && long.TryParse(partCount[1], out _)
                        && partCount[2].Length == 6 && long.TryParse(partCount[2], out _))
                    {
                        for (var i = 3; i < partCount.Length; i++)
                        {
                            var token = partCount[i].ToUpper();
                            if (token == "R" || token == "L" || token == "OD" || token == "OS" || token == "RIGHT" || token == "LEFT")
                            {
                                eyeIndex = i;
                                isIdFirstStub = true;
                                break;
                            }
                        }
                    }

                    if (isIdFirstStub)
                    {
                        extractedData.Add("emrid", partCount[0]);
                        nw500Eye = partCount[eyeIndex].ToUpper();

                        // The date and time fields are joined, so 20240102 and 093000 read as 2
                        // January 2024 at 09:30:00.
                        var captureDateTime = partCount[1] + partCount[2];
                        try
                        {
                            var convertedDateTimeValue = IngestDateParsing.ParseToMillis(captureDateTime, "yyyyMMddHHmmss");
                            extractedData.Add("capturedate", convertedDateTimeValue.ToString());
                        }
                        catch
                        {
                            // ignore invalid date format
                        }
                    }
                    else if (partCount.Length == 8)
                    {
                        var nameParts = partCount[0].Split(spacechar, StringSplitOptions.None);
                        if (nameParts.Length != 2)
                            return extractedData;

                        extractedData.Add("firstname", nameParts[0]);
                        extractedData.Add("lastname", nameParts[1]);
                        extractedData.Add("emrid", partCount[2]);
                        nw500Eye = partCount[4].ToUpper();
                    }
                    else if (partCount.Length == 9)
                    {
                        // Same DOB-shape guard as _-NW400-_ above.
                        if (partCount[1].Length != 8 || !long.TryParse(partCount[1], out _))
                        {
                            extractedData.Add("firstname", partCount[0]);
                            extractedData.Add("lastname", partCount[1]);
                            extractedData.Add("emrid", partCount[3]);
                            nw500Eye = partCount[5].ToUpper();
                        }
                    }

                    if (nw500Eye == "R" || nw500Eye == "OD" || nw500Eye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (nw500Eye == "L" || nw500Eye == "OS" || nw500Eye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    if (!isIdFirstStub)
                    {
                        extractedData.Add("dob", "-3885360000000");
                    }
                }
                else if (sourceImgFileName.ToUpper().Contains("_-MAESTRO-_") && sourceImgFileType != ".DCM")
                {
                    // The .DCM test is part of the condition itself, so a DICOM name with this tag
                    // skips the branch and goes on to the remaining tags and the catch-all at the
                    // end. The fields are emrid, first, last, capture date (MMddyyyy), an unread
                    // field, an image count and the eye.
                    extractedData.Add("device", "Maestro");
                    var partCount = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (partCount.Length < 7)
                        return extractedData;

                    //Read From End - Maestro

                    var eye = string.Empty;
                    var mID = partCount[0];
                    var fName = partCount[1];
                    var lName = partCount[2];
                    var capDT = partCount[3];
                    var qtyImg = partCount[5];
                    eye = partCount[6];

                    extractedData.Add("emrid", mID);
                    extractedData.Add("firstname", fName);
                    extractedData.Add("lastname", lName);

                    // The eye text is compared without upper-casing, so only exact upper-case
                    // words match, and "od" gives OU.
                    if (eye == "R" || eye == "OD" || eye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (eye == "L" || eye == "OS" || eye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    var isDateParsed = 0L;
                    try
                    {
                        // For example, 01022024 parses as 2 January 2024. A failure stores
                        // capturedate with a null value instead of leaving the key out.
                        isDateParsed = IngestDateParsing.ParseToMillis(capDT, "MMddyyyy");
                        capDT = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        capDT = null;
                    }

                    extractedData.Add("capturedate", capDT);
                    // Every name in this branch gets the same fixed DOB string as the NW branches.
                    extractedData.Add("dob", "-3885360000000");
                }
                else if (sourceImgFileName.ToUpper().Contains("_-TRITON-_") && sourceImgFileType != ".DCM")
                {
                    // Uses the same layout, eye handling and fixed DOB as _-MAESTRO-_. Only the
                    // capture date order differs: yyyyMMdd here, so 20240102 is 2 January 2024.
                    extractedData.Add("device", "Triton");
                    var partCount = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (partCount.Length < 7)
                        return extractedData;

                    //Read From End - Triton

                    var eye = string.Empty;
                    var mID = partCount[0];
                    var fName = partCount[1];
                    var lName = partCount[2];
                    var capDT = partCount[3];
                    var qtyImg = partCount[5];
                    eye = partCount[6];

                    extractedData.Add("emrid", mID);
                    extractedData.Add("firstname", fName);
                    extractedData.Add("lastname", lName);

                    if (eye == "R" || eye == "OD" || eye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (eye == "L" || eye == "OS" || eye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    var isDateParsed = 0L;
                    try
                    {
                        isDateParsed = IngestDateParsing.ParseToMillis(capDT, "yyyyMMdd");
                        capDT = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        capDT = null;
                    }

                    extractedData.Add("capturedate", capDT);
                    extractedData.Add("dob", "-3885360000000");
                }
                else if (sourceImgFileName.ToUpper().Contains("_-KR1W-_") | sourceImgFileName.ToUpper().Contains("_KR-1W_"))
                {
                    // Both spellings are tested. The single | evaluates both sides and gives the
                    // same result as ||. Field 0 packs the DOB, first name and last name joined by
                    // periods. Field 1 is the capture date and field 4 the eye.
                    extractedData.Add("device", "KR1-w");
                    var partCount = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (partCount.Length < 7)
                        return extractedData;

                    // For example, 1021980.First.Last gives DOB text 1021980, first name First and
                    // last name Last. Fewer than three period-separated parts return with only the
                    // device key.
                    var idMixDOB = partCount[0].Split(periodchar, StringSplitOptions.None);

                    if (idMixDOB.Length < 3)
                        return extractedData;

                    var eye = string.Empty;

                    var mixDOBID = idMixDOB[0];
                    var fName = idMixDOB[1];
                    var lName = idMixDOB[2];
                    var capDT = partCount[1];
                    var qtyImg = partCount[5];
                    // The eye is upper-cased here, so R, L, OD, OS, RIGHT and LEFT match in any
                    // case.
                    eye = partCount[4].ToUpper();

                    extractedData.Add("firstname", fName);
                    extractedData.Add("lastname", lName);

                    if (eye == "R" || eye == "OD" || eye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (eye == "L" || eye == "OS" || eye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    var isDateParsed = 0L;
                    try
                    {
                        isDateParsed = IngestDateParsing.ParseToMillis(capDT, "yyyyMMdd");
                        capDT = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        capDT = null;
                    }

                    extractedData.Add("capturedate", capDT);

                    // A DOB of seven or fewer characters gets one leading zero. So 1021980 becomes
                    // 01021980, which parses as MMddyyyy into 2 January 1980. A six-character
                    // value still fails and is stored as null.
                    if (mixDOBID.Length <= 7)
                    {
                        mixDOBID = mixDOBID.Insert(0, "0");
                    }

                    var mixDOB = mixDOBID;

                    try
                    {
                        isDateParsed = IngestDateParsing.ParseToMillis(mixDOB, "MMddyyyy");
                        mixDOB = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        mixDOB = null;
                    }

                    extractedData.Add("dob", mixDOB);
                    string mID = null; // Not provided and can't be screened EMR ID is blank
                    // The emrid key is always present with a null value for this tag.
                    extractedData.Add("emrid", mID);
                }
                // NIDEK DRS / DRS-PLUS: underscore-split fields, reversed order before firstname.
                else if (sourceImgFileName.ToUpper().Contains("_-DRS-_"))
                {
                    // Exactly 11 fields are required: emrid, last, first, capture date (yyyyMMdd),
                    // two unread fields, then the eye at field 6. Any other count is logged and
                    // returns only the device key.
                    var driverDevice = "DRS";
                    extractedData.Add("device", driverDevice);
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (splitString.Length != 11)
                    {
                        host.WriteErrorLogAsync("DataExtraction", "ParseFileName: wrong number of fields", sourceImgFileName);
                        return extractedData;
                    }

                    var firstName = string.Empty;
                    var lastName = string.Empty;
                    var emrId = string.Empty;
                    var captureDate = string.Empty;
                    var eye = string.Empty;

                    emrId = splitString[0];
                    lastName = splitString[1];
                    firstName = splitString[2];
                    captureDate = splitString[3];
                    eye = splitString[6];

                    var convertedFileDateValue = 0L;
                    try
                    {
                        convertedFileDateValue = IngestDateParsing.ParseToMillis(captureDate, "yyyyMMdd");
                        captureDate = convertedFileDateValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        captureDate = null;
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);
                    // The eye is stored as the raw field, not mapped to OD, OS or OU.
                    extractedData.Add("eye", eye);
                    extractedData.Add("capturedate", captureDate);
                }
                else if (sourceImgFileName.ToUpper().Contains("_-DRS-PLUS-_"))
                {
                    // Two observed exports: 11 parts (same layout as DRS) and
                    // 13 parts (last name first, eye and capture date further along).
                    var driverDevice = "DRS-PLUS";
                    extractedData.Add("device", driverDevice);
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    var firstName = string.Empty;
                    var lastName = string.Empty;
                    var emrId = string.Empty;
                    var captureDate = string.Empty;
                    var eye = string.Empty;
                    // Set in both accepted layouts. The else branch returns before it would be
                    // read.
                    string? dateFormatStr;

                    if (splitString.Length == 11)
                    {
                        emrId = splitString[0];
                        lastName = splitString[1];
                        firstName = splitString[2];
                        captureDate = splitString[3];
                        eye = splitString[6];
                        dateFormatStr = "yyyyMMdd";
                    }
                    else if (splitString.Length == 13)
                    {
                        lastName = splitString[0];
                        firstName = splitString[1];
                        // Tests whether the first space-separated word of the first name is an
                        // integer.
                        var isNumericFirstName = int.TryParse(firstName.Split(spacechar, StringSplitOptions.None)[0], out _);
                        // For example, a last name of Patient with a first name of "12 A" is
                        // treated as a quick-exam name and returns with only the device key. The
                        // last name is upper-cased, so any case matches.
                        if (lastName.ToUpper() == "PATIENT" && isNumericFirstName)
                        {
                            host.WriteErrorLogAsync("DataExtraction", "ParseFileName: malformed firstname - quick exam patient detected", sourceImgFileName);
                            return extractedData;
                        }

                        emrId = splitString[2];
                        if (string.IsNullOrEmpty(emrId))
                        {
                            // An empty field 2 falls back to field 10 for the emrid.
                            emrId = splitString[10];
                        }
                        eye = splitString[3];
                        captureDate = splitString[6];
                        // Dashes inside one underscore field do not affect splitting, so
                        // 01-02-2024 reads as 2 January 2024.
                        dateFormatStr = "MM-dd-yyyy";
                    }
                    else
                    {
                        host.WriteErrorLogAsync("DataExtraction", "ParseFileName: wrong number of fields", sourceImgFileName);
                        return extractedData;
                    }

                    var convertedFileDateValue = 0L;
                    try
                    {
                        convertedFileDateValue = IngestDateParsing.ParseToMillis(captureDate, dateFormatStr);
                        captureDate = convertedFileDateValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        captureDate = null;
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);
                    extractedData.Add("eye", eye);
                    extractedData.Add("capturedate", captureDate);
                }
                // Eidon: 11 underscore-separated fields, or 19 dash-separated ones.
                else if (sourceImgFileName.ToUpper().Contains("_-EIDON-_"))
                {
                    var driverDevice = "EIDON";
                    extractedData.Add("device", driverDevice);
                    // The underscore form reads emrid, last, first, date and eye from fields 0, 1,
                    // 2, 3 and 6.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    var firstName = string.Empty;
                    var lastName = string.Empty;
                    var emrId = string.Empty;
                    var captureDate = string.Empty;
                    var eye = string.Empty;
                    var mDate = string.Empty;

                    if (splitString.Length == 11)
                    {
                        emrId = splitString[0];
                        lastName = splitString[1];
                        firstName = splitString[2];
                        mDate = splitString[3];
                        eye = splitString[6];
                    }
                    else
                    {
                        // Any other underscore count re-splits on dashes. The tag's own dashes
                        // also split, and they count toward the 19 parts.
                        splitString = sourceImgFileName.Split(dashChar, StringSplitOptions.None);

                        if (splitString.Length == 19)
                        {
                            lastName = splitString[0];
                            firstName = splitString[1];
                            emrId = splitString[2];
                            eye = splitString[7].ToUpper();
                            // Field 12 holds a date-time joined by T, and its date part is joined
                            // after fields 10 and 11. For example, 2024, 01 and 02T101500 give
                            // 20240102.
                            var datetimeSplit = splitString[12].Split(new string[] { "T" }, StringSplitOptions.None);
                            var dateSplit = datetimeSplit[0];
                            mDate = string.Join("", splitString[10], splitString[11], dateSplit);
                        }
                        else
                        {
                            host.WriteErrorLogAsync("DataExtraction", "ParseFileName: wrong number of fields", sourceImgFileName);
                            return extractedData;
                        }
                    }

                    var convertedFileDateValue = 0L;
                    try
                    {
                        convertedFileDateValue = IngestDateParsing.ParseToMillis(mDate, "yyyyMMdd");
                        mDate = convertedFileDateValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        mDate = null;
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);
                    // Only OD, OS, RIGHT and LEFT are recognised. The underscore layout keeps its
                    // eye field's case, so a lowercase value gives OU, while the dash layout was
                    // upper-cased above.
                    if (eye == "OD" || eye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (eye == "OS" || eye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }
                    extractedData.Add("capturedate", mDate);
                }
                // Visucam: underscore-separated, two observed layouts.
                else if (sourceImgFileName.ToUpper().Contains("_-VISUCAM-_"))
                {
                    var driverDevice = "VISUCAM";
                    extractedData.Add("device", driverDevice);
                    // Accepts 9 or 10 fields. Both forms have emrid, last, first, DOB, capture
                    // date and eye at fields 0 to 5, and the 10-field form adds a time at field 6.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    var firstName = string.Empty;
                    var lastName = string.Empty;
                    string? dob = null;
                    var emrId = string.Empty;
                    var eye = string.Empty;
                    string? captureDate = null;

                    if (splitString.Length == 9)
                    {
                        emrId = splitString[0];
                        lastName = splitString[1];
                        firstName = splitString[2];
                        dob = splitString[3];
                        captureDate = splitString[4];
                        eye = splitString[5];
                    }
                    else if (splitString.Length == 10)
                    {
                        emrId = splitString[0];
                        lastName = splitString[1];
                        firstName = splitString[2];
                        dob = splitString[3];
                        captureDate = splitString[4];
                        eye = splitString[5];
                        var captureTime = splitString[6];
                        if (captureTime != null)
                        {
                            var periodIndex = captureTime.LastIndexOf(".");
                            if (periodIndex < 0)
                            {
                                return extractedData;
                            }

                            captureTime = captureTime.Substring(0, periodIndex);
                            captureTime = captureTime.Replace('.', ':');
                            extractedData.Add("fatime", captureTime);
                        }
                    }
                    else
                    {
                        host.WriteErrorLogAsync("DataExtraction", "ParseFileName: wrong number of fields", sourceImgFileName);
                        return extractedData;
                    }

                    var convertedFileDobValue = 0L;
                    try
                    {
                        // A DOB or capture date that fails to parse is stored as a null value, so
                        // the key is still present.
                        convertedFileDobValue = IngestDateParsing.ParseToMillis(dob, "yyyyMMdd");
                        dob = convertedFileDobValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        dob = null;
                    }

                    var convertedDateTimeValue = 0L;
                    try
                    {
                        convertedDateTimeValue = IngestDateParsing.ParseToMillis(captureDate, "yyyyMMdd");
                        captureDate = convertedDateTimeValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        captureDate = null;
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("dob", dob);
                    extractedData.Add("emrid", emrId);
                    // The eye is stored as the raw field, not mapped to OD, OS or OU.
                    extractedData.Add("eye", eye);
                    extractedData.Add("capturedate", captureDate);
                }
                // Lipiview: the split fields are reversed before reading positionally.
                else if (sourceImgFileName.ToUpper().Contains("_-LIPIVIEW-_"))
                {
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    // After the reverse, index 0 is the name's last field, so each index below
                    // counts from the end. For example, index 2 is the third field from the end.
                    Array.Reverse(splitString);

                    extractedData.Add("device", "Lipiview");

                    var firstName = string.Empty;
                    var lastName = string.Empty;
                    var dobDate = string.Empty;
                    string? emrId = null;
                    // "PAGE" is tested case-sensitively on the raw field. When it is present, the
                    // DOB, first, last and emrid sit two fields further from the end than in the
                    // seven-part date case.
                    if (splitString[2].Contains("PAGE"))
                    {
                        dobDate = splitString[4];
                        firstName = splitString[5];
                        lastName = splitString[6];
                        emrId = splitString[7];
                    }
                    else
                    {
                        // Six-part names carry no record number; seven-part names whose
                        // third field from the end is a date read one field earlier.
                        if (splitString.Length == 6)
                        {
                            dobDate = splitString[2];
                            firstName = splitString[3];
                            lastName = splitString[4];
                        }
                        else if (splitString.Length == 7 && IsEightDigitDate(splitString[2]))
                        {
                            dobDate = splitString[2];
                            firstName = splitString[3];
                            lastName = splitString[4];
                            emrId = splitString[5];
                        }
                        else
                        {
                            // The default reading sits one field further from the end than the
                            // six- and seven-part cases. A name too short for index 6 throws, and
                            // the catch handles it.
                            dobDate = splitString[3];
                            firstName = splitString[4];
                            lastName = splitString[5];
                            emrId = splitString[6];
                        }
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);

                    var convertedFileDateValue = 0L;
                    try
                    {
                        // A DOB that fails to parse leaves the key out.
                        convertedFileDateValue = IngestDateParsing.ConvertDOBToMillis(System.DateTime.ParseExact(dobDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                        dobDate = convertedFileDateValue.ToString();
                        extractedData.Add("dob", dobDate);
                    }
                    catch
                    {
                        // ignore invalid date format
                    }

                    // The eye comes from an _OD_ or _OS_ anywhere in the upper-cased name, not
                    // from a field position. OD is tested first.
                    if (sourceImgFileName.ToUpper().Contains("_OD_"))
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (sourceImgFileName.ToUpper().Contains("_OS_"))
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }
                }
                else if (sourceImgFileName.ToUpper().Contains("_-OCTOPUS-_"))
                {
                    extractedData.Add("device", "Octopus");
                    // Names with 9 to 11 fields are accepted. Positions are found relative to the
                    // first field that parses as an MMddyyyy DOB.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    var firstName = null as string;
                    var lastName = null as string;
                    var dobDate = null as string;
                    string? capDate = null;
                    string? optionalEmrIDOrCapDate = null;

                    if (splitString.Length < 9)
                    {
                        host.WriteErrorLogAsync("DataExtraction", "ParseFileName: not enough fields", sourceImgFileName);
                        return extractedData;
                    }

                    if (splitString.Length > 11)
                    {
                        host.WriteErrorLogAsync("DataExtraction", "ParseFileName: too many fields", sourceImgFileName);
                        return extractedData;
                    }

                    // -1 means no DOB was found. The loop overwrites it and records the index on
                    // the first field that parses.
                    var convertedDateValue = -1L;
                    var dobFormatSplitIndex = -1;
                    for (var i = 0; i < splitString.Length; i++)
                    {
                        try
                        {
                            convertedDateValue = IngestDateParsing.ConvertDOBToMillis(System.DateTime.ParseExact(splitString[i], "MMddyyyy", System.Globalization.CultureInfo.InvariantCulture));
                            dobDate = convertedDateValue.ToString();
                            dobFormatSplitIndex = i;
                            break;
                        }
                        catch
                        {
                            // ignore invalid date format
                        }
                    }

                    // No field parsed as a date, so only the device key is returned.
                    if (convertedDateValue == -1L)
                    {
                        return extractedData;
                    }

                    // The field right after the DOB is taken as the emrid, the next one as the
                    // capture date and the one after that as the eye. If those indexes run past
                    // the end, the catch ends the parse with only the device key.
                    optionalEmrIDOrCapDate = splitString[dobFormatSplitIndex + 1];
                    try
                    {
                        convertedDateValue = IngestDateParsing.ParseToMillis(splitString[dobFormatSplitIndex + 2], "MMddyyyy");
                        capDate = convertedDateValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        capDate = null;
                    }
                    var eye = splitString[dobFormatSplitIndex + 3];
                    string? optEye = eye != null ? eye.ToUpper() : null;
                    // Only OD and OS survive, in any case, and every other eye text becomes OU.
                    if (optEye != "OD" && optEye != "OS")
                    {
                        optEye = "OU";
                    }

                    // The DOB's position decides how the name fields split. For example, with the
                    // DOB at index 3, Last_First_Middle_... gives last name Last and first name
                    // "First Middle". A DOB at index 0, 1, or 5 and beyond leaves both names null.
                    if (dobFormatSplitIndex == 2)
                    {
                        firstName = splitString[0];
                        lastName = splitString[1];
                    }
                    else if (dobFormatSplitIndex == 3)
                    {
                        lastName = splitString[0];
                        firstName = splitString[1] + " " + splitString[2];
                    }
                    else if (dobFormatSplitIndex == 4)
                    {
                        lastName = splitString[0] + " " + splitString[1];
                        firstName = splitString[2] + " " + splitString[3];
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("capturedate", capDate);
                    extractedData.Add("emrid", optionalEmrIDOrCapDate);
                    extractedData.Add("dob", dobDate);
                    extractedData.Add("eye", optEye);
                }
                else if (sourceImgFileName.ToUpper().Contains("_-CA-800-_") | sourceImgFileName.ToUpper().Contains("_-CA800-_"))
                {
                    extractedData.Add("device", "CA-800");
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    // At least 15 fields are required, and a 15-field name must have an empty
                    // field 10. Together these make sure index 14 plus the offset below exists.
                    if (splitString.Length < 15 || (splitString.Length == 15 && !string.IsNullOrEmpty(splitString[10])))
                        return extractedData;

                    var firstName = splitString[2];
                    var lastName = splitString[1];
                    var emrId = splitString[0];
                    var dob1 = splitString[6];
                    var dob2 = splitString[7];
                    var dob3 = splitString[8];
                    var dob = dob1 + dob2 + dob3;
                    var eye = splitString[9].ToUpper();
                    // A non-empty field 10 moves the capture date one field later and forces the
                    // eye to OU.
                    var opt = 0;
                    if (!string.IsNullOrEmpty(splitString[10]))
                    {
                        opt = 1;
                        eye = "OU";
                    }
                    var date1 = splitString[12 + opt];
                    var date2 = splitString[13 + opt];
                    var date3 = splitString[14 + opt];
                    // For example, with field 10 empty, fields 12, 13 and 14 holding 01, 02 and
                    // 2024 give 01022024, read as MMddyyyy into 2 January 2024. The DOB is built
                    // the same way from fields 6 to 8.
                    var mDate = date1 + date2 + date3;

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);
                    // The eye is upper-cased but not mapped, so R or RIGHT are stored as they are.
                    extractedData.Add("eye", eye);
                    var convertedFileDateValue = 0L;
                    try
                    {
                        convertedFileDateValue = IngestDateParsing.ParseToMillis(mDate, "MMddyyyy");
                        mDate = convertedFileDateValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        mDate = null;
                    }
                    extractedData.Add("capturedate", mDate);
                    var convertedDOBValue = 0L;
                    try
                    {
                        convertedDOBValue = IngestDateParsing.ParseToMillis(dob, "MMddyyyy");
                        dob = convertedDOBValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        dob = null;
                    }
                    extractedData.Add("dob", dob);
                }
                else if (sourceImgFileName.ToUpper().Contains("_-3DOCT-_"))
                {
                    extractedData.Add("device", "3D-OCT");
                    // At least 7 fields are required: emrid at 0, capture date (yyyyMMdd) at 2,
                    // eye at 4, first and last name at 5 and 6.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (splitString.Length < 7)
                        return extractedData;

                    var firstName = splitString[5];
                    var lastName = splitString[6];
                    var emrId = splitString[0];
                    var eye = splitString[4].ToUpper();
                    // | on two bools evaluates both sides with the same result as ||. RIGHT and
                    // LEFT map to OD and OS, and anything else, R and L included, becomes OU.
                    if (eye == "OD" | eye == "RIGHT")
                    {
                        eye = "OD";
                    }
                    else if (eye == "OS" | eye == "LEFT")
                    {
                        eye = "OS";
                    }
                    else
                    {
                        eye = "OU";
                    }

                    var cDate = splitString[2];

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);
                    string? capDt = null;
                    extractedData.Add("eye", eye);
                    var convertedCaptureDateValue = 0L;
                    try
                    {
                        convertedCaptureDateValue = IngestDateParsing.ParseToMillis(cDate, "yyyyMMdd");
                        capDt = convertedCaptureDateValue.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        capDt = null;
                    }
                    extractedData.Add("capturedate", capDt);
                }
                else if (sourceImgFileName.ToUpper().Contains("_-EYERES-_"))
                {
                    extractedData.Add("device", "EyeRes");
                    // Fields are the pieces between ")(" pairs, so the first piece keeps its
                    // opening bracket, which is removed from the last name below.
                    var splitString = sourceImgFileName.Split(underscoreSplitChar, StringSplitOptions.None);

                    if (splitString.Length < 9)
                        return extractedData;

                    // A piece that is just an underscore stands for an empty value and becomes
                    // null.
                    var removeNullPartArray = splitString.Select(x => x == "_" ? null : x).ToArray();
                    var lastName = removeNullPartArray[0].Replace("(", "");
                    var firstName = removeNullPartArray[1];
                    var emrId = removeNullPartArray[2];
                    var dob = removeNullPartArray[3];
                    // Piece 4 is skipped and piece 5 is the capture date. Both dates use
                    // yyyy-MM-dd, so 1980-01-02 is 2 January 1980.
                    var captureDate = removeNullPartArray[5];
                    var eye = "OU"; // No eye provided

                    try
                    {
                        var isDateParsed = IngestDateParsing.ParseToMillis(dob, "yyyy-MM-dd");
                        dob = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        dob = null;
                    }

                    try
                    {
                        var isDateParsed = IngestDateParsing.ParseToMillis(captureDate, "yyyy-MM-dd");
                        captureDate = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        captureDate = null;
                    }

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);
                    extractedData.Add("eye", eye);
                    extractedData.Add("dob", dob);
                    extractedData.Add("capturedate", captureDate);
                }
                else if (sourceImgFileName.ToUpper().Contains("_-EASYFIELD-_"))
                {
                    extractedData.Add("device", "EasyField");
                    // At least 7 fields are required: last, first, DOB, emrid, eye and capture
                    // date.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (splitString.Length < 7)
                        return extractedData;

                    var firstName = splitString[1];
                    var lastName = splitString[0];
                    var emrId = splitString[3];
                    var dob = splitString[2];
                    // The eye is upper-cased but not mapped to OD, OS or OU.
                    var eye = splitString[4].ToUpper();
                    var captureDate = splitString[5];

                    extractedData.Add("firstname", firstName);
                    extractedData.Add("lastname", lastName);
                    extractedData.Add("emrid", emrId);
                    extractedData.Add("eye", eye);
                    var isDateParsed = 0L;
                    try
                    {
                        // Both dates are day-first, so 02012024 is 2 January 2024. A failure
                        // stores the key with a null value.
                        isDateParsed = IngestDateParsing.ParseToMillis(captureDate, "ddMMyyyy");
                        captureDate = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        captureDate = null;
                    }
                    extractedData.Add("capturedate", captureDate);
                    isDateParsed = 0L;
                    try
                    {
                        isDateParsed = IngestDateParsing.ParseToMillis(dob, "ddMMyyyy");
                        dob = isDateParsed.ToString();
                    }
                    catch
                    {
                        // ignore invalid date format
                        dob = null;
                    }
                    extractedData.Add("dob", dob);
                }
                else if (sourceImgFileName.ToUpper().Contains("_-FIREFLY-_"))
                {
                    extractedData.Add("device", "Firefly");
                    // At least 6 fields are required: last, first, DOB (yyyy-MM-dd), emrid, eye,
                    // then a time field kept in hfaOverrideCheck.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

                    if (splitString.Length < 6)
                    {
                        await host.WriteErrorLogAsync("DataExtraction", "Firefly filename is missing fields", "ParseFileName: Firefly file " + sourceImgFileName + fileTypeWithDot + " failed to parse");
                        return extractedData;
                    }
                    var lastName = splitString[0];
                    var firstName = splitString[1];
                    var dob = splitString[2];
                    var emrId = splitString[3];
                    var eye = splitString[4];
                    hfaOverrideCheck = splitString[5];

                    extractedData.Add("lastname", lastName);
                    extractedData.Add("firstname", firstName);
                    extractedData.Add("emrid", emrId);

                    var convertedFileDobValue = 0L;
                    try
                    {
                        convertedFileDobValue = IngestDateParsing.ConvertDOBToMillis(System.DateTime.ParseExact(dob, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                        // A DOB that fails to parse stores the key with a null value instead of
                        // leaving it out.
                        extractedData.Add("dob", convertedFileDobValue.ToString());
                    }
                    catch
                    {
                        // ignore invalid date format
                        extractedData.Add("dob", null);
                    }

                    eye = eye.ToUpper();
                    if (eye == "R" || eye == "OD" || eye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (eye == "L" || eye == "OS" || eye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    // DateTimeOffset.MinValue from the host means no date taken was found. Only
                    // the DateTime part is converted, so the offset does not take part.
                    var capDateTime = await host.TryReadImageDateTakenAsync();
                    var convertedCapDateTimeValue = 0L;

                    if (capDateTime != System.DateTimeOffset.MinValue)
                    {
                        convertedCapDateTimeValue = IngestDateParsing.ConvertDateTimeToMillis(capDateTime.DateTime);
                        extractedData.Add("capturedate", convertedCapDateTimeValue.ToString());
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(hfaOverrideCheck))
                        {
                            try
                            {
                                // In the fallback, the time field is read as HHmmss and placed on
                                // today's local date. For example, 093015 gives today at 09:30:15.
                                // Bad text stores capturedate as null.
                                var capTimeParsed = System.DateTime.ParseExact(hfaOverrideCheck, "HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                                convertedCapDateTimeValue = IngestDateParsing.ConvertDateTimeToMillis(new System.DateTime(System.DateTime.Today.Year, System.DateTime.Today.Month, System.DateTime.Today.Day, capTimeParsed.Hour, capTimeParsed.Minute, capTimeParsed.Second));
                                extractedData.Add("capturedate", convertedCapDateTimeValue.ToString());
                            }
                            catch
                            {
                                // ignore invalid date format
                                extractedData.Add("capturedate", null);
                            }
                        }
                        else
                        {
                            extractedData.Add("capturedate", null);
                        }
                    }

                    hfaOverrideCheck = null;
                }
                // Centricity header check - needs to be before the generic catch
                else if (sourceImgFileName.ToUpper().Contains("_-CENTRICITY-_"))
                {
                    // The fields are last, first, middle, DOB, an unread field, emrid and eye. No
                    // device key is set, the DOB is stored as raw text rather than milliseconds,
                    // and a name with fewer than 7 fields throws into the catch.
                    var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);
                    extractedData.Add("lastname", splitString[0]);
                    extractedData.Add("firstname", splitString[1]);
                    extractedData.Add("middlename", splitString[2]);
                    extractedData.Add("dob", splitString[3]);
                    extractedData.Add("emrid", splitString[5]);
                    extractedData.Add("eye", splitString[6]);
                }
                else
                {
                    // No tag matched. If a configured device tag appears in the lower-cased name,
                    // only device and devicetypeid are returned, skipping the generic shapes and
                    // the final profile step.
                    var deviceMatch = host.TryMatchConfiguredDeviceTag(sourceImgFileName.ToLower());
                    if (deviceMatch != null)
                    {
                        extractedData.Add("device", deviceMatch.DeviceName);
                        extractedData.Add("devicetypeid", deviceMatch.DeviceTypeId);
                        return extractedData;
                    }

                    if (!TryParseGenericRootInboxShapes(sourceImgFileName, underscoreChar, extractedData))
                    {
                        // A name that fits no known shape returns null, which callers can tell
                        // apart from the partial dictionaries other branches return.
                        return null;
                    }
                }
            }
            catch(Exception ex)
            {
                // The failure is logged with the name and extension wrapped in backticks.
                // Execution then goes on to the return below with whatever keys were added before
                // the throw.
                var exceptionFileName = "Filename: `" + sourceImgFileName + fileTypeWithDot + "`";
                host.LogParseFailure(exceptionFileName, ex);
            }

            // Only results that fall through the tag chain or the catch reach this profile step.
            // The early returns above hand back their dictionaries unchanged.
            return DeviceInterpretationProfileRules.Apply(extractedData, profile);
        }

        #region Tightly-scoped string helpers used only by the tags above

        private static bool IsEightDigitDate(string? value)
        {
            // True only for exactly eight characters forming a real yyyyMMdd date, so 20240230
            // fails and a null input returns false.
            return value != null
                   && value.Length == 8
                   && DateTime.TryParseExact(value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
        }

        //
        // Generic shapes seen on root-inbox downloads from other devices; they claim
        // a name only where underscore splitting actually separates fields.

        private static bool TryParseGenericRootInboxShapes(
            string sourceImgFileName,
            string[] underscoreChar,
            Dictionary<string, string> extractedData)
        {
            // Each shape adds to extractedData only after all of its checks pass, so a false
            // return leaves the dictionary as the caller passed it.
            var splitString = sourceImgFileName.Split(underscoreChar, StringSplitOptions.None);

            // Firstname_Lastname_Number_Eye_M-d-yyyy_...: the third field is the record
            // number and the trailing date is read as the DOB.
            if (splitString.Length == 6
                && !string.IsNullOrWhiteSpace(splitString[0])
                && !string.IsNullOrWhiteSpace(splitString[1])
                && IsAllDigits(splitString[2]))
            {
                // Before the eye and date are checked, this shape needs a non-blank first and last
                // name and an all-digit third field.
                var extractedEye = splitString[3].ToUpper();

                DateTime capturedAt;
                // For example, First_Last_1234_OD_3-7-2024_x has six fields, eye OD and a date of
                // 7 March 2024 in M-d-yyyy form. It yields emrid 1234, eye OD and that date as the
                // dob.
                if ((extractedEye == "OD" || extractedEye == "OS" || extractedEye == "OU"
                     || extractedEye == "R" || extractedEye == "L" || extractedEye == "RIGHT"
                     || extractedEye == "LEFT")
                    && DateTime.TryParseExact(splitString[4], "M-d-yyyy",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out capturedAt))
                {
                    extractedData.Add("firstname", splitString[0]);
                    extractedData.Add("lastname", splitString[1]);
                    extractedData.Add("emrid", splitString[2]);

                    if (extractedEye == "R" || extractedEye == "OD" || extractedEye == "RIGHT")
                    {
                        extractedData.Add("eye", "OD");
                    }
                    else if (extractedEye == "L" || extractedEye == "OS" || extractedEye == "LEFT")
                    {
                        extractedData.Add("eye", "OS");
                    }
                    else
                    {
                        extractedData.Add("eye", "OU");
                    }

                    extractedData.Add("dob", IngestDateParsing.ConvertDOBToMillis(capturedAt).ToString());
                    return true;
                }
            }

            // Code_yyyyMMdd_HHmmss_..._Spectacles_Report: the leading digits of the first
            // field are the record number; the date and time give the capture.
            if (splitString.Length >= 5
                && sourceImgFileName.EndsWith("_Spectacles_Report", StringComparison.OrdinalIgnoreCase)
                && splitString[1].Length == 8 && IsAllDigits(splitString[1])
                && splitString[2].Length == 6 && IsAllDigits(splitString[2]))
            {
                // For example, 1234AB_20240102_093000_x_Spectacles_Report gives emrid 1234 and a
                // capture time from 20240102093000. A first field that starts with a letter gives
                // an empty emrid, and the shape is not claimed.
                var emrId = LeadingDigits(splitString[0]);
                if (emrId.Length > 0)
                {
                    extractedData.Add("emrid", emrId);

                    try
                    {
                        var capturedAt = IngestDateParsing.ParseToMillis(
                            splitString[1] + splitString[2], "yyyyMMddHHmmss");
                        // A capture time that fails to parse is left out, but the name is still
                        // claimed with its emrid.
                        extractedData.Add("capturedate", capturedAt.ToString());
                    }
                    catch
                    {
                        // ignore invalid date format
                    }

                    return true;
                }
            }

            return false;
        }

        private static bool IsAllDigits(string value)
        {
            // Only ASCII 0 to 9 count. Null or empty input is false, so an empty field never
            // passes as a number.
            if (string.IsNullOrEmpty(value)) return false;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9') return false;
            }
            return true;
        }

        private static string LeadingDigits(string value)
        {
            // Returns the run of ASCII digits at the start of the value. For example, 1234AB gives
            // 1234, while a leading non-digit or an empty input gives an empty string.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var count = 0;
            while (count < value.Length && value[count] >= '0' && value[count] <= '9')
            {
                count++;
            }
            return value.Substring(0, count);
        }

        #endregion
    }
}
