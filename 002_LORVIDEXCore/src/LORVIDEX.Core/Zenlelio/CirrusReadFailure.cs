namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// Why one member came back unread, as a decision rather than an apology.
    /// </summary>
    public enum CirrusReadFailure
    {
        None,

        /// <summary>The file refused to open even after bounded attempts. Operational, never said to be permanent.</summary>
        IoError,

        /// <summary>No DICM at offset 128. Not a file to handle at all, so there is no retry to wait out.</summary>
        NotDicom,

        /// <summary>The element stream ended mid-element: a torn or half-present file.</summary>
        Truncated,

        /// <summary>The encoding contradicted its own value representation. A genuinely bad file.</summary>
        MalformedElement,

        /// <summary>The file's transfer syntax is not one this reader handles.</summary>
        UnsupportedTransferSyntax,

        /// <summary>The parser's own ceilings were reached.</summary>
        LimitExceeded,

        /// <summary>The decode threw unexpectedly: a regression guard that should not normally fire.</summary>
        InternalError
    }
}
