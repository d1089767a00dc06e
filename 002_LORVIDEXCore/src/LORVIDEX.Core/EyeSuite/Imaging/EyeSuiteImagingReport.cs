/*
 * Holds the result of an imaging diagnostics run: row counts by category, the date range, per-root
 * results, extension and device tallies, CRC sample outcomes and the report as text lines. The
 * constructor and every setter are internal, so only code in this assembly fills it in. Callers
 * outside see a read-only result.
 */
namespace LORVIDEX.Core.EyeSuite.Imaging {
    using System;
    using System.Collections.Generic;

    public sealed class EyeSuiteImagingReport {
        internal EyeSuiteImagingReport() {
        }

        public int Rows { get; internal set; }

        public int Ready { get; internal set; }

        public int HeldTotal { get; internal set; }

        public int UndefinedPatient { get; internal set; }

        public int Orphans { get; internal set; }

        public int Deleted { get; internal set; }

        public int ExamNotImaging { get; internal set; }

        public int Videos { get; internal set; }

        public int BadExtension { get; internal set; }

        public int Stills { get; internal set; }

        public int Edited { get; internal set; }

        public int CrcZero { get; internal set; }

        public int DatedByExamOnly { get; internal set; }

        public int Undated { get; internal set; }

        public DateTime? Oldest { get; internal set; }

        public DateTime? Newest { get; internal set; }

        /// <summary>
        /// Roots, Extensions, Devices and Lines stay null until the building code assigns them.
        /// </summary>
        public IReadOnlyList<EyeSuiteImagingRootReport> Roots { get; internal set; }

        public IReadOnlyDictionary<string, int> Extensions { get; internal set; }

        public IReadOnlyDictionary<string, int> Devices { get; internal set; }

        public int CrcSampled { get; internal set; }

        public int CrcMatch { get; internal set; }

        public int CrcMismatch { get; internal set; }

        public int CrcUnknown { get; internal set; }

        public int CrcUnreadable { get; internal set; }

        public int CrcNotFound { get; internal set; }

        public IReadOnlyList<string> Lines { get; internal set; }

        /// <summary>
        /// Joins Lines with the platform newline. Lines must be assigned before this is read,
        /// because string.Join throws on a null sequence.
        /// </summary>
        public string Text {
            get {
                return string.Join(Environment.NewLine, Lines);
            }
        }
    }
}
