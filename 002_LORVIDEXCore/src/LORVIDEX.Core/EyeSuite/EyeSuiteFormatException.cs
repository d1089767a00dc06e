/*
 * Signals malformed EyeSuite data. Its Kind records the failure category, which defaults to
 * Format; the internal constructor sets it to Limits or TooLarge.
 */
using System;

namespace LORVIDEX.Core.EyeSuite
{
    public sealed class EyeSuiteFormatException : Exception
    {
        public EyeSuiteFormatException(string message)
            : this(message, EyeSuiteDecodeFailureKind.Format)
        {
        }

        internal EyeSuiteFormatException(string message, EyeSuiteDecodeFailureKind kind)
            : base(message)
        {
            Kind = kind;
        }

        public EyeSuiteDecodeFailureKind Kind { get; }
    }
}
