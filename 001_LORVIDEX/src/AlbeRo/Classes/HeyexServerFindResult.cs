using System.Collections.Generic;
using LORVIDEX.Core.Heidelberg;

#nullable disable

namespace AlbeRo.Classes {

    /// <summary>
    /// The outcome of a sweep for the Heyex database server on the local network.
    /// It says what was tried, what was found, and whether the answer
    /// is trustworthy: "no Heyex server here" and "the sweep was too big to run"
    /// are different situations and must be told apart.
    /// </summary>
    internal sealed partial class HeyexServerFindResult
    {
        public IReadOnlyList<HeyexServerCandidate> Ranked { get; set; }

        /// <summary>Every computer we worked out the name of, even those rejected.</summary>
        public IReadOnlyList<HeyexServerCandidate> Looked { get; set; }

        public int ComputersAnswering { get; set; }

        public bool Swept { get; set; }

        /// <summary>
        /// The network is too large to sweep in safe time.
        /// </summary>
        public bool SweepSkipped { get; set; }

        /// <summary>No local network at all (or no IPv4 address). Not an error state.</summary>
        public bool NoPrivateNetwork { get; set; }

        public bool Cancelled { get; set; }

        /// <summary>
        /// No access to the server's file system could be obtained.
        /// </summary>
        public bool NoFileSystemAccess { get; set; }

        public int ElapsedMs { get; set; }

        /// <summary>What to say out loud, one short sentence.</summary>
        public string Sentence { get; set; }
    }
}
