using System;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>A HEYEX file or chunk that does not follow the expected layout.</summary>
    public sealed class HeyexFormatException : Exception
    {
        public HeyexFormatException(string message)
            : base(message)
        {
        }

        public HeyexFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public static HeyexFormatException ForChunk(uint type, long offset, string detail)
        {
            return new HeyexFormatException("chunk type " + type + " at offset " + offset + ": " + detail);
        }
    }
}
