using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The one place a raw Cirrus DICOM value becomes trusted text and trusted tokens.
    /// </summary>
    /// <remarks>
    /// DICOM strings are padded with NUL bytes or whitespace; these are removed so that the
    /// text holds only the value itself.
    /// </remarks>
    public static class CirrusText
    {
        public static string Clean(byte[] buffer)
        {
            if (buffer == null)
            {
                return string.Empty;
            }

            return Clean(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Cleans a value: stops at the first NUL and trims whitespace at both ends.
        /// </summary>
        public static string Clean(byte[] buffer, int offset, int count)
        {
            if (buffer == null || count <= 0 || offset < 0 || offset >= buffer.Length)
            {
                return string.Empty;
            }

            int end = offset + Math.Min(count, buffer.Length - offset);
            int stop = offset;
            while (stop < end && buffer[stop] != 0)
            {
                stop++;
            }

            int first = offset;
            while (first < stop && IsTrim(buffer[first]))
            {
                first++;
            }

            int last = stop;
            while (last > first && IsTrim(buffer[last - 1]))
            {
                last--;
            }

            if (last == first)
            {
                return string.Empty;
            }

            var chars = new char[last - first];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = (char)buffer[first + i];
            }

            return new string(chars);
        }

        public static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            int nul = value.IndexOf('\0');
            return (nul >= 0 ? value.Substring(0, nul) : value).Trim();
        }

        /// <summary>
        /// The first of a backslash separated multiplicity, already trimmed.
        /// </summary>
        public static string FirstValue(string cleaned)
        {
            if (string.IsNullOrEmpty(cleaned))
            {
                return string.Empty;
            }

            int split = cleaned.IndexOf('\\');
            return split < 0 ? cleaned : cleaned.Substring(0, split).Trim();
        }

        public static string[] Values(string cleaned)
        {
            if (string.IsNullOrEmpty(cleaned))
            {
                return new string[0];
            }

            string[] parts = cleaned.Split('\\');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }

            return parts;
        }

        public static bool TryParseNumber(string value, out double result)
        {
            result = 0;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return double.TryParse(
                value.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out result) && !double.IsNaN(result) && !double.IsInfinity(result);
        }

        /// <summary>
        /// For the integer counts this feed carries.
        /// </summary>
        /// <remarks>
        /// An integer value may be written in exponent form, such as <c>2.000000E+000</c>.
        /// Such a value is accepted when it is a whole number that fits an int.
        /// </remarks>
        public static bool TryParseInteger(string value, out int result)
        {
            result = 0;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string trimmed = value.Trim();
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return true;
            }

            double asNumber;
            if (TryParseNumber(trimmed, out asNumber)
                && asNumber >= int.MinValue && asNumber <= int.MaxValue
                && Math.Floor(asNumber) == asNumber)
            {
                result = (int)asNumber;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every number in a multi-valued value, in order, skipping the pieces that are
        /// not numeric.
        /// </summary>
        public static double[] ParseNumbers(string cleaned)
        {
            var numbers = new List<double>();
            foreach (string token in Values(cleaned))
            {
                double value;
                if (TryParseNumber(token, out value))
                {
                    numbers.Add(value);
                }
            }

            return numbers.ToArray();
        }

        private static bool IsTrim(byte b)
        {
            return b == 0x20 || b == 0x09 || b == 0x0A || b == 0x0D || b == 0x0C || b == 0x0B;
        }
    }
}
