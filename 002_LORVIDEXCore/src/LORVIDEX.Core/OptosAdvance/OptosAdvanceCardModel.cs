using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.ImageNet5;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>
    /// The inputs the card words read — the watched folder and the last look at it, as plain values so
    /// the wording stays a pure function.
    /// </summary>
    public sealed class OptosAdvanceCardFacts
    {
        /// <summary>Whether a monitor is running.</summary>
        public bool WatchingOn { get; set; }

        /// <summary>The folder a running monitor watches.</summary>
        public string ChosenFolder { get; set; }

        /// <summary>Whether the chosen folder could not be read.</summary>
        public bool ChosenFolderUnavailable { get; set; }

        /// <summary>Whether this PC can see a device or an automatic folder at all.</summary>
        public bool CameraCardOn { get; set; }

        /// <summary>Whether anything has been looked at since this window opened.</summary>
        public bool Looked { get; set; }

        /// <summary>For the chosen-folder line: whether the last closed search answered.</summary>
        public bool LookAnswered { get; set; }

        /// <summary>For the chosen-folder line: whether that answer is a remote file store.</summary>
        public bool LookIsRemote { get; set; }

        /// <summary>For the chosen-folder line: the plain issue the last closed search carried.</summary>
        public OptosAdvanceIndexIssue LookIssue { get; set; }

        /// <summary>For the chosen-folder line: the remote store's cause, as carried.</summary>
        public string LookCause { get; set; }

        /// <summary>The last closed search: photos found under the watched roots.</summary>
        public long LookPhotos { get; set; }

        /// <summary>The last closed search: local time of the newest photo found.</summary>
        public DateTime? LookNewestLocal { get; set; }

        /// <summary>The last closed search: the most common folder the photos were in.</summary>
        public string LookStoreFolder { get; set; }

        /// <summary>This PC's own names.</summary>
        public IReadOnlyCollection<string> ThisPcNames { get; set; }

        /// <summary>Whether the chosen folder lacks the newest photos.</summary>
        public bool ChosenFolderLacksNewestPhotos { get; set; }

        /// <summary>Whether automatic saving is off.</summary>
        public bool AutoSaveOff { get; set; }

        /// <summary>
        /// How the watcher's continuing look is doing, for the ongoing line.
        /// </summary>
        public string RunHealth { get; set; }

        /// <summary>The searched place, for a failed pass.</summary>
        public string RunLane { get; set; }

        /// <summary>The pass's failure issue.</summary>
        public OptosAdvanceIndexIssue RunIssue { get; set; }

        /// <summary>One plain sentence for the ongoing line.</summary>
        public string RunLine { get; set; }

        /// <summary>Whether an offline place was served by a remote file store.</summary>
        public bool RunShareUnreachable { get; set; }

        /// <summary>The last successful pass's result: photos found beneath the watched places.</summary>
        public long RunPhotos { get; set; }

        /// <summary>Local time of the newest photo the last successful pass found.</summary>
        public DateTime? RunNewestLocal { get; set; }

        /// <summary>Where the last successful pass found most of them.</summary>
        public string RunHints { get; set; }

        /// <summary>The clock the pass age words measure against (comes in so no card reads the system time directly).</summary>
        public DateTime NowLocal { get; set; }

        /// <summary>The culture the plain numbers and times are worded in.</summary>
        public CultureInfo Culture { get; set; }
    }

    /// <summary>
    /// The card's words as plain data: the FOUND line, the first-pick folder name, and one status line
    /// with its tone and its one button.
    /// </summary>
    public sealed class OptosAdvanceCardView
    {
        /// <summary>The FOUND line — when a place is watched; null otherwise.</summary>
        public string FoundLine { get; internal set; }

        /// <summary>The "Folder to watch:" name.</summary>
        public string FolderToName { get; internal set; }

        /// <summary>True when the search button is the first pick, not "another".</summary>
        public bool IsFirstPick { get; internal set; }

        /// <summary>The status line's words, or null when the card has nothing true to say yet.</summary>
        public string StatusLine { get; internal set; }

        /// <summary>The status's look.</summary>
        public OptosAdvanceCardTone StatusTone { get; internal set; }

        /// <summary>The one button that status line carries.</summary>
        public OptosAdvanceCardButton StatusButton { get; internal set; }
    }
}
