/*
 * Holds an immutable size and last-write tick pair for one named file, and compares two such pairs
 * to tell whether they match.
 */
using System;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The size and last-write stamp of one candidate database file.
    /// </summary>
    public sealed class OptosLocalDbCandidateStamp
    {
        public OptosLocalDbCandidateStamp(string fileName, long sizeBytes, long lastWriteUtcTicks)
        {
            if (fileName == null)
                throw new ArgumentNullException("fileName");

            FileName = fileName;
            SizeBytes = sizeBytes;
            LastWriteUtcTicks = lastWriteUtcTicks;
        }

        public string FileName { get; }

        public long SizeBytes { get; }

        public long LastWriteUtcTicks { get; }

        /// <summary>
        /// Only size and ticks are compared, so two differently named files with equal values
        /// match; a null argument returns false instead of throwing.
        /// </summary>
        public bool SameStampAs(OptosLocalDbCandidateStamp other)
        {
            return other != null
                   && SizeBytes == other.SizeBytes
                   && LastWriteUtcTicks == other.LastWriteUtcTicks;
        }
    }
}
