using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.OptosAdvance
{
    /// <summary>The Optos Advance card's words: a pure function of <see cref="OptosAdvanceCardFacts"/>.</summary>
    public static class OptosAdvanceCard
    {
        /// <summary>The card for the facts: the FOUND line, the folder to pick, and one status line with its tone and button.</summary>
        public static OptosAdvanceCardView Decide(OptosAdvanceCardFacts facts)
        {
            var view = new OptosAdvanceCardView();
            if (facts == null)
                return view;
            CultureInfo culture = facts.Culture ?? CultureInfo.CurrentCulture;
            view.IsFirstPick = string.IsNullOrWhiteSpace(facts.ChosenFolder);
            view.FolderToName = facts.LookAnswered && !string.IsNullOrWhiteSpace(facts.LookStoreFolder) ? facts.LookStoreFolder : null;
            if (facts.WatchingOn && facts.LookAnswered)
                view.FoundLine = "Found " + facts.LookPhotos.ToString("N0", culture) + " photos in OptosAdvance's database"
                    + (facts.LookNewestLocal.HasValue ? ", newest " + facts.LookNewestLocal.Value.ToString("g", culture) : string.Empty)
                    + (view.FolderToName == null ? "." : ", in " + view.FolderToName + ".");

            if (!facts.WatchingOn)
                return view;
            if (facts.AutoSaveOff)
                return Status(view, "Automatic saving is off: OptosAdvance photos are found but not copied.", OptosAdvanceCardTone.Slower, OptosAdvanceCardButton.None);
            if (view.IsFirstPick)
            {
                if (facts.LookAnswered && view.FolderToName != null)
                    return Status(view, "Choose the OptosAdvance folder: " + view.FolderToName
                        + (IsOnAnotherPc(view.FolderToName, facts.ThisPcNames) ? " (on the OptosAdvance PC, through its share)." : "."),
                        OptosAdvanceCardTone.Plain, OptosAdvanceCardButton.UseThisFolder);
                if (facts.Looked && !facts.LookAnswered && !string.IsNullOrWhiteSpace(facts.LookCause))
                    return Status(view, facts.LookCause, OptosAdvanceCardTone.Slower, ButtonFor(facts.LookIssue));
                return view;
            }
            if (facts.ChosenFolderUnavailable)
                return Status(view, "The chosen OptosAdvance folder (" + facts.ChosenFolder + ") can't be read. Choose it again.",
                    OptosAdvanceCardTone.Slower, OptosAdvanceCardButton.None);
            if (facts.ChosenFolderLacksNewestPhotos)
                return Status(view, "The chosen folder does not hold OptosAdvance's newest photos"
                    + (view.FolderToName == null ? "." : "; choose " + view.FolderToName + "."),
                    OptosAdvanceCardTone.Slower, view.FolderToName == null ? OptosAdvanceCardButton.None : OptosAdvanceCardButton.UseThisFolder);
            if (facts.RunShareUnreachable)
                return Status(view, facts.RunLine, OptosAdvanceCardTone.Slower, OptosAdvanceCardButton.None);
            if (string.Equals(facts.RunLane, "index", StringComparison.Ordinal))
                return Status(view, facts.RunLine ?? ("Watching OptosAdvance's database: " + facts.RunPhotos.ToString("N0", culture) + " photos"
                    + (facts.RunNewestLocal.HasValue ? ", newest " + facts.RunNewestLocal.Value.ToString("g", culture) : string.Empty) + "."),
                    OptosAdvanceCardTone.Good, OptosAdvanceCardButton.None);
            if (facts.RunIssue != OptosAdvanceIndexIssue.None)
                return Status(view, facts.RunLine, OptosAdvanceCardTone.Slower, ButtonFor(facts.RunIssue));
            return Status(view, facts.RunLine, OptosAdvanceCardTone.Plain, OptosAdvanceCardButton.None);
        }

        /// <summary>The button that fixes an index issue.</summary>
        public static OptosAdvanceCardButton ButtonFor(OptosAdvanceIndexIssue issue)
        {
            switch (issue)
            {
                case OptosAdvanceIndexIssue.ServerNotAnswering:
                    return OptosAdvanceCardButton.OpenSqlServer;
                case OptosAdvanceIndexIssue.NoSuchDatabase:
                    return OptosAdvanceCardButton.OpenDatabase;
                case OptosAdvanceIndexIssue.SqlLoginOnThisPc:
                    return OptosAdvanceCardButton.OpenSignIn;
                case OptosAdvanceIndexIssue.SqlLoginMissing:
                case OptosAdvanceIndexIssue.SqlLoginRefused:
                    return OptosAdvanceCardButton.OpenLogin;
                case OptosAdvanceIndexIssue.SqlPasswordMissing:
                    return OptosAdvanceCardButton.OpenPassword;
                case OptosAdvanceIndexIssue.NoReadPermission:
                case OptosAdvanceIndexIssue.AnotherPc:
                    return OptosAdvanceCardButton.GetFixScript;
                default:
                    return OptosAdvanceCardButton.None;
            }
        }

        /// <summary>The words on a status button; null when the status carries none.</summary>
        public static string ButtonLabel(OptosAdvanceCardButton button)
        {
            switch (button)
            {
                case OptosAdvanceCardButton.OpenSqlServer:
                    return "Open SQL Server";
                case OptosAdvanceCardButton.OpenDatabase:
                    return "Open Database";
                case OptosAdvanceCardButton.OpenSignIn:
                    return "Open Sign in with";
                case OptosAdvanceCardButton.OpenLogin:
                    return "Open SQL login";
                case OptosAdvanceCardButton.OpenPassword:
                    return "Open Password";
                case OptosAdvanceCardButton.GetFixScript:
                    return "Get the fix script";
                case OptosAdvanceCardButton.UseThisFolder:
                    return "Use this folder";
                default:
                    return null;
            }
        }

        /// <summary>Whether a store folder is on another PC: a share of a host that is not one of this PC's names.</summary>
        public static bool IsOnAnotherPc(string storeFolder, IReadOnlyCollection<string> thisPcNames)
        {
            if (string.IsNullOrWhiteSpace(storeFolder) || !storeFolder.StartsWith(@"\\", StringComparison.Ordinal))
                return false;
            string host = storeFolder.Substring(2).Split('\\')[0];
            return host.Length > 0 && !(thisPcNames ?? new string[0]).Any(name => string.Equals(name, host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A cause the connector works around by watching the folder instead, which finds photos later.</summary>
        public static string SlowerLine(string cause)
        {
            string text = (cause ?? string.Empty).Trim();
            return (text.Length == 0 ? string.Empty : text + " ") + "Until then photos are found by watching the folder, which is slower.";
        }

        private static OptosAdvanceCardView Status(OptosAdvanceCardView view, string line, OptosAdvanceCardTone tone, OptosAdvanceCardButton button)
        {
            view.StatusLine = string.IsNullOrWhiteSpace(line) ? null : line;
            view.StatusTone = tone;
            view.StatusButton = view.StatusLine == null ? OptosAdvanceCardButton.None : button;
            return view;
        }
    }
}
