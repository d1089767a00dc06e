using System;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite.Analysis
{
    /// <summary>
    /// The Java arithmetic the EyeSuite calculations and printouts are written in: rounded integer
    /// division, the <c>(int)</c> cast and the one-decimal number format.
    /// </summary>
    public static class EyeSuiteJavaMath
    {
        /// <summary>The integer quotient rounded half away from zero (for a positive divisor).</summary>
        public static int FcRound(int value, int divisor)
        {
            int half = divisor / 2;
            return value >= 0 ? (value + half) / divisor : -((half - value) / divisor);
        }

        /// <summary>Java's <c>(int)</c> cast: truncation toward zero, NaN as 0, saturated at the int range.</summary>
        public static int ToInt(double value)
        {
            if (double.IsNaN(value))
            {
                return 0;
            }
            if (value >= int.MaxValue)
            {
                return int.MaxValue;
            }
            return value <= int.MinValue ? int.MinValue : (int)value;
        }

        /// <summary>The value with one decimal, invariant culture ("0.0").</summary>
        public static string FormatOneDecimal(double value)
        {
            return value.ToString("F1", CultureInfo.InvariantCulture);
        }
    }
}
