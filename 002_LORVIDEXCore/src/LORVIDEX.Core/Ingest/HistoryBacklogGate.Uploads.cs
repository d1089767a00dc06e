using System;

namespace LORVIDEX.Core.Ingest
{
    public sealed partial class HistoryBacklogGate
    {
        /// <summary>What the last <see cref="Update(int, int, int)"/> changed: "held", "released", or null when it changed nothing.</summary>
        public string LastDecision { get; private set; }

        /// <summary>
        /// As <see cref="Update(int, int)"/>, with the source's own uploads still waiting counted into the
        /// backlog (an unknown backlog, below zero, still releases the hold).
        /// </summary>
        public bool Update(int backlogFiles, int capFiles, int uploadsWaiting)
        {
            bool before = IsHeld;
            int backlog = backlogFiles < 0 ? backlogFiles : backlogFiles + Math.Max(0, uploadsWaiting);
            bool held = Update(backlog, capFiles);
            LastDecision = held == before ? null : (held ? "held" : "released");
            return held;
        }
    }
}
