using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// Heyex's native floating sample code.
    ///
    /// This is not IEEE-754 half precision: the exponent above the 10 bit mantissa uses bias 63.
    /// All 65,536 codes are decoded once into a lookup table.
    /// </summary>
    public static class UFloat16
    {
        public const int MantissaBits = 10;
        public const int ExponentBias = 63;

        private static float[] _lut;

        /// <summary>All 65,536 decoded IEEE-754 single values, code 0 first.</summary>
        public static float[] Table
        {
            get
            {
                float[] table = _lut;
                if (table == null)
                {
                    table = Build();
                    _lut = table;
                }
                return table;
            }
        }

        public static float Decode(ushort code)
        {
            return Table[code];
        }

        /// <summary>
        /// Exact arithmetic reference: (1 + mantissa / 1024) * 2^(exponent - 63).
        /// </summary>
        public static double DecodeExact(ushort code)
        {
            int mantissa = code & 1023;
            int exponent = code >> MantissaBits;
            return (1.0 + mantissa / 1024.0) * Math.Pow(2.0, exponent - ExponentBias);
        }

        public static float[] Decode(ushort[] codes, float[] destination)
        {
            if (codes == null)
                throw new ArgumentNullException("codes");
            if (destination == null || destination.Length < codes.Length)
                destination = new float[codes.Length];
            float[] table = Table;
            for (int i = 0; i < codes.Length; i++)
                destination[i] = table[codes[i]];
            return destination;
        }

        private static float[] Build()
        {
            var output = new float[65536];
            for (int i = 0; i < output.Length; i++)
                output[i] = (float)DecodeExact((ushort)i);
            return output;
        }
    }
}
