/*
 * Exception type for a Jet format error, carrying a message and, optionally, the exception that
 * caused it.
 */
using System;

namespace LORVIDEX.Core.OptosLocal
{
    public sealed class JetFormatException : Exception
    {
        public JetFormatException(string message)
            : base(message)
        {
        }

        public JetFormatException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
