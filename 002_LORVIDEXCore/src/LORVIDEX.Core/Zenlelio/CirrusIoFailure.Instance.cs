using System;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>One I/O failure as a value: its kind and the exception it came from (none for a call that succeeded).</summary>
    public sealed partial class CirrusIoFailure
    {
        /// <summary>The value of a call that did not fail.</summary>
        public static readonly CirrusIoFailure None = new CirrusIoFailure(CirrusIoFailureKind.None, null);

        private CirrusIoFailure(CirrusIoFailureKind kind, Exception error)
        {
            Kind = kind;
            Error = error;
        }

        public CirrusIoFailureKind Kind { get; }

        /// <summary>The exception the failure came from; null for <see cref="None"/> and for a failure known by its kind only.</summary>
        public Exception Error { get; }

        /// <summary>The failure an exception stands for (None for no exception).</summary>
        public static CirrusIoFailure From(Exception ex)
        {
            return ex == null ? None : new CirrusIoFailure(Classify(ex), ex);
        }

        /// <summary>A failure known by its kind only (a folder that is not there, found without an exception).</summary>
        public static CirrusIoFailure Of(CirrusIoFailureKind kind)
        {
            return kind == CirrusIoFailureKind.None ? None : new CirrusIoFailure(kind, null);
        }

        public bool IsNone()
        {
            return Kind == CirrusIoFailureKind.None;
        }

        /// <summary>The failure for a support line: the exception's description, else the kind.</summary>
        public string Describe()
        {
            return Error != null ? Describe(Error) : Kind.ToString();
        }
    }
}
