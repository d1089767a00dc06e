/*
 * Maps the numeric codes of an exam to the English texts printed on the report. It also formats
 * dates, times and durations with fixed patterns and the invariant culture, so the output does not
 * depend on the machine's locale. Any code the switches don't list maps to an empty string, so
 * callers can concatenate the result without null checks.
 */
using System;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite.Report
{
    /// <summary>
    /// The printed texts: the enum display texts and the date / time /
    /// duration formats, the latter with fixed invariant formats.
    /// </summary>
    internal static class EyeSuiteText
    {
        /// <summary>
        /// Code 0 is the right eye, 1 the left eye and 3 both eyes; any other code gives an empty
        /// string.
        /// </summary>
        internal static string Eye(int eye)
        {
            if (eye == 1)
                return "Left eye (OS)";
            if (eye == 3)
                return "Both eyes";
            if (eye == 0)
                return "Right eye (OD)";
            return string.Empty;
        }

        internal static string Strategy(int strategy)
        {
            // Codes up to 0x000B fill the low byte, and 0x0100 to 0x0D00 the high byte; only the
            // listed values have texts.
            switch (strategy)
            {
                case 0x0000: return "Normal";
                case 0x0001: return "Dynamic";
                case 0x0002: return "2LT/Normal";
                case 0x0003: return "Low Vision";
                case 0x0004: return "1LT";
                case 0x0005: return "2LT/Dynamic";
                case 0x0006: return "TOP";
                case 0x0007: return "2LT";
                case 0x000A: return "Fast";
                case 0x000B: return "GATE";
                case 0x0100: return "Full threshold";
                case 0x0700: return "Fast PAC";
                case 0x0900: return "Sita Standard";
                case 0x0A00: return "Optima";
                case 0x0C00: return "Sita Fast";
                case 0x0D00: return "Sita SWAP";
                default: return string.Empty;
            }
        }

        internal static string StimulusSize(int size)
        {
            switch (size)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                default: return string.Empty;
            }
        }

        internal static string Device(int deviceId)
        {
            switch (deviceId)
            {
                // Both 5 and 6 print the same device name.
                case 5:
                case 6:
                    return "OCTOPUS 300";
                default:
                    return string.Empty;
            }
        }

        internal static string Background(int bg)
        {
            // Each text ends in a space because callers append further text straight after it.
            switch (bg)
            {
                case 127: return "4 ";
                case 1000: return "31.4 ";
                case 10000: return "314 ";
                case 12500: return "BG_125 ";
                case 15000: return "BG_150 ";
                default: return string.Empty;
            }
        }

        internal static string FixationTarget(int figure)
        {
            switch (figure)
            {
                case 3: return "Ring";
                case 2: return "Cross marks";
                case 1: return "Central point";
                default: return string.Empty;
            }
        }

        internal static string Representation(int id)
        {
            switch (id)
            {
                case 40: return "Greyscale (CO)";
                case 41: return "Greyscale (VA)";
                case 31: return "Values";
                case 32: return "Comparison";
                case 44: return "Corrected comparisons";
                case 34: return "Defect curve";
                case 45: return "Probabilities";
                case 46: return "Corrected probabilities";
                case 35: return "Symbols/CO";
                case 36: return "Symbols/VA";
                case 49: return "Symbols";
                case 37: return "Seven-in-One";
                case 42: return "Four-in-One";
                case 50: return "Cluster analysis";
                case 51: return "Corrected cluster analysis";
                case 52: return "Polar analysis";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Quoting '/' and ':' keeps them literal instead of the culture's separators. The exam
        /// date is zero-padded (e.g. 03/07/2021), while BirthDate is not (3/7/2021).
        /// </summary>
        internal static string ExamDate(DateTime d) =>
            d.ToString("MM'/'dd'/'yyyy", CultureInfo.InvariantCulture);

        internal static string BirthDate(DateTime d) =>
            d.ToString("M'/'d'/'yyyy", CultureInfo.InvariantCulture);

        internal static string Time(DateTime d) =>
            d.ToString("HH':'mm':'ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Only the Minutes and Seconds components are used, each as an absolute value padded to
        /// two digits. 6 min 30 s prints 06:30, and a 65-minute span prints its minutes as 05
        /// because hours are not shown. A null duration gives an empty string.
        /// </summary>
        internal static string Duration(TimeSpan? t) =>
            t == null ? string.Empty
            : Math.Abs(t.Value.Minutes).ToString("00", CultureInfo.InvariantCulture)
            + ":" + Math.Abs(t.Value.Seconds).ToString("00", CultureInfo.InvariantCulture);
    }
}
