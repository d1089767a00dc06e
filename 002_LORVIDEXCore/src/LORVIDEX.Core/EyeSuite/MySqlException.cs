using System;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// A MySQL failure. Errors reported by the server carry its error code and SQL state.
    /// </summary>
    public sealed class MySqlException : Exception
    {
        /// <summary>
        /// The server's error for a host blocked after too many broken connections.
        /// </summary>
        public const int HostBlockedErrorCode = 1129;

        public MySqlException(string message)
            : base(message)
        {
        }

        public MySqlException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        internal MySqlException(int errorCode, string sqlState, string message)
            : base("MySQL error " + errorCode.ToString(CultureInfo.InvariantCulture) +
                   (sqlState == null ? "" : " (" + sqlState + ")") + ": " + message)
        {
            ErrorCode = errorCode;
            SqlState = sqlState;
            IsServerError = true;
        }

        public int ErrorCode { get; }

        public string SqlState { get; }

        public bool IsServerError { get; }

        public bool IsHostBlocked => IsServerError && ErrorCode == HostBlockedErrorCode;
    }

    /// <summary>
    /// Thrown instead of sending a statement that is not a plain read.
    /// </summary>
    public sealed class MySqlReadOnlyViolationException : Exception
    {
        public MySqlReadOnlyViolationException(string message)
            : base(message)
        {
        }
    }
}
