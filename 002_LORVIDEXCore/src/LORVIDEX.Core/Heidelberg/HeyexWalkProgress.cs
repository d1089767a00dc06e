namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// What one backfill walk has counted, for the results card text built by HeyexCountsCardLine.
    /// </summary>
    public sealed class HeyexWalkProgress
    {
        public HeyexWalkProgress(int total, int converted, int skipped, int owed, int historyLeft, int irPhotosLeft, int irPhotosHistoryLeft)
            : this(total, converted, skipped, owed, historyLeft, irPhotosLeft, irPhotosHistoryLeft, 0, 0)
        {
        }

        public HeyexWalkProgress(int total, int converted, int skipped, int owed, int historyLeft, int irPhotosLeft, int irPhotosHistoryLeft, int patients, int patientsIn)
            : this(total, converted, skipped, owed, historyLeft, irPhotosLeft, irPhotosHistoryLeft, patients, patientsIn, 0)
        {
        }

        public HeyexWalkProgress(int total, int converted, int skipped, int owed, int historyLeft, int irPhotosLeft, int irPhotosHistoryLeft, int patients, int patientsIn, int owedHistory)
        {
            OwedHistory = owedHistory;
            Total = total;
            Converted = converted;
            Skipped = skipped;
            Owed = owed;
            HistoryLeft = historyLeft;
            IrPhotosLeft = irPhotosLeft;
            IrPhotosHistoryLeft = irPhotosHistoryLeft;
            Patients = patients;
            PatientsIn = patientsIn;
        }

        /// <summary>Of the owed, the ones older than the live window.</summary>
        public int OwedHistory { get; }

        /// <summary>Series the walk has read.</summary>
        public int Total { get; }
        public int Converted { get; }
        public int Skipped { get; }
        /// <summary>Still to come in on a later pass.</summary>
        public int Owed { get; }

        /// <summary>Converted plus skipped.</summary>
        public int Decided
        {
            get { return Converted + Skipped; }
        }

        /// <summary>Scans not yet decided: Total less Decided.</summary>
        public int Left
        {
            get { return Total - Decided; }
        }

        /// <summary>Those of Left that are older than the live window.</summary>
        public int HistoryLeft { get; }

        /// <summary>Left less HistoryLeft: "New scans still to bring in".</summary>
        public int LiveLeft
        {
            get { return Left - HistoryLeft; }
        }

        /// <summary>IR photos still to come in on their own; not part of the scan counts.</summary>
        public int IrPhotosLeft { get; }
        /// <summary>Of IrPhotosLeft, the ones older than the live window.</summary>
        public int IrPhotosHistoryLeft { get; }

        /// <summary>Distinct patients among the series the walk has read.</summary>
        public int Patients { get; }

        /// <summary>Of those patients, the ones already in DradeZa.</summary>
        public int PatientsIn { get; }

        /// <summary>How many of Owed are files that are missing.</summary>
        public int OwedFileMissing { get; internal set; }

        /// <summary>How many of Owed are not supported on this machine.</summary>
        public int OwedNotSupported { get; internal set; }

        /// <summary>How many of Owed are files that cannot be read.</summary>
        public int OwedUnreadable { get; internal set; }

        public int OwedSettled
        {
            get { return OwedFileMissing + OwedNotSupported + OwedUnreadable; }
        }

        /// <summary>Owed, less OwedSettled: the ones still being retried.</summary>
        public int OwedRetrying
        {
            get { return Owed - OwedSettled; }
        }

        /// <summary>How many of IrPhotosLeft are already settled.</summary>
        public int IrPhotosSettled { get; internal set; }
    }
}
