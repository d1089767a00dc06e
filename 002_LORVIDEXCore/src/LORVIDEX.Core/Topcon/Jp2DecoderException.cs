using System;

namespace LORVIDEX.Core.Topcon
{
    /// <summary>
    /// Raised by <see cref="Jp2FrameDecoder.Decode"/> when a codestream fails to parse,
    /// decode, or produce a supported shape — distinct from
    /// <see cref="FdaFormatException"/> (container-level damage inside the reader).
    /// </summary>
    public sealed class Jp2DecodeException : Exception
    {
        /// <summary>Builds an exception with an explicit message.</summary>
        public Jp2DecodeException(string message)
            : base(message)
        {
        }

        /// <summary>Builds an exception wrapping a lower-level cause (e.g. a CSJ2K decoder throw).</summary>
        public Jp2DecodeException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
