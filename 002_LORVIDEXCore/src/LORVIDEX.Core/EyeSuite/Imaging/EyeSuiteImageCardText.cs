using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// What the photos status card and the fix buttons say, as pure text in
    /// the form screen's own functions so the wording stays testable (the
    /// visual-field card's rule).
    /// </summary>
    public static class EyeSuiteImageCardText
    {
        public static string ImagesLine(EyeSuiteImagePlanCounts? counts, bool tablePresent)
        {
            return ImagesLine(counts, tablePresent, CultureInfo.CurrentCulture);
        }

        public static string ImagesLine(EyeSuiteImagePlanCounts? counts, bool tablePresent,
            CultureInfo culture)
        {
            if (!tablePresent)
            {
                return "Photos: this EyeSuite has no imaging module, so there are no photos to send.";
            }

            counts = counts ?? EyeSuiteImagePlanCounts.Empty;
            // Not sent but waiting is Waiting minus the files that cannot be
            // found now - those are in held back too, said once, in brackets.
            var notSent = Math.Max(0, counts.Waiting - counts.FileWaiting);
            var line = $"Photos: {N(counts.Images, culture)} in EyeSuite · {N(counts.AlreadySent, culture)}"
                + $" sent · {N(notSent, culture)} waiting · "
                + $"{N(counts.HeldBack + counts.FileWaiting, culture)} held";
            var heldParts = HeldParts(counts, culture);
            return heldParts.Count > 0
                ? line + " (" + string.Join(", ", heldParts) + ")"
                : line;
        }

        /// <summary>
        /// Which situation the unreachable reading is in: a missing path
        /// (never set, or the saved folder was replaced by one there is no
        /// connection to) asks for a folder, not a network check.
        /// </summary>
        public static EyeSuiteImageFolderState UnreachableStateFor(
            EyeSuiteImageRoots roots, string? storedMainPath)
        {
            roots = roots ?? new EyeSuiteImageRoots();
            var pathSubstituted = !roots.SavesOnThisPc
                && string.IsNullOrWhiteSpace(roots.AlternateRoot)
                && !EyeSuiteImagePath.IsUncPath(storedMainPath);
            return pathSubstituted
                ? EyeSuiteImageFolderState.NeedsFolder
                : EyeSuiteImageFolderState.NotReachable;
        }

        public static string FolderLine(EyeSuiteImageFolderCheck? check,
            string? chosenFolder, string? recordedRoot)
        {
            return FolderLine(check, chosenFolder, recordedRoot, CultureInfo.CurrentCulture);
        }

        public static string FolderLine(EyeSuiteImageFolderCheck? check,
            string? chosenFolder, string? recordedRoot, CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            var where = string.IsNullOrWhiteSpace(chosenFolder)
                ? "the folders EyeSuite recorded"
                : chosenFolder!.Trim();
            var recording = string.IsNullOrWhiteSpace(recordedRoot)
                ? string.Empty
                : " (" + recordedRoot!.Trim() + ")";
            var state = check?.State ?? EyeSuiteImageFolderState.Unknown;
            var checkedAt = check?.CheckedAtLocal.ToString("t", culture) ?? string.Empty;
            switch (state)
            {
                case EyeSuiteImageFolderState.Reachable:
                {
                    if (!check!.ByTest)
                    {
                        return $"Photos folder: {where}. Reachable: a photo was read at {checkedAt}.";
                    }

                    var match = check.ChecksumsDiffer > 0
                        ? $"; {N(check.ChecksumsDiffer, culture)} checksum"
                            + (check.ChecksumsDiffer == 1 ? " differs" : "s differ")
                        : check.ChecksumsMatch > 0 ? "; checksums match" : string.Empty;
                    return $"Photos folder: {where}. Checked at {checkedAt}: "
                        + $"{N(check.FilesFound, culture)} of {N(check.FilesLooked, culture)}"
                        + $" files found{match}.";
                }

                case EyeSuiteImageFolderState.NotReachable:
                {
                    var problem = string.IsNullOrWhiteSpace(chosenFolder)
                        ? "not reachable"
                        : chosenFolder!.Trim() + " is not reachable";
                    var counts = FolderCounts(check!, culture);
                    return $"Photos folder: {problem}{recording} (checked at {checkedAt}{counts})."
                        + " Choose the folder EyeSuite saves photos in.";
                }

                case EyeSuiteImageFolderState.NeedsFolder:
                {
                    var counts = FolderCounts(check!, culture);
                    return $"Photos folder: EyeSuite saves photos on its own PC{recording}"
                        + $" (checked at {checkedAt}{counts})."
                        + " Choose that folder as it is shared to this PC.";
                }

                default:
                    return $"Photos folder: {where}. Not checked yet: press Test photos.";
            }
        }

        static string FolderCounts(EyeSuiteImageFolderCheck? check, CultureInfo culture)
        {
            if (check == null || !check.ByTest || check.FoldersReachable == 0 || check.FoldersNotReachable == 0)
            {
                return string.Empty;
            }

            return $"; {N(check.FoldersReachable, culture)} of "
                + $"{N(check.FoldersReachable + check.FoldersNotReachable, culture)}"
                + " folders reachable";
        }

        /// <summary>
        /// The photos status card's top line with its fix button: untouched
        /// until EyeSuite's photo list has been read, then sent / waiting /
        /// held back - or the one thing that gets them to "ready": the
        /// photos folder. Pure, so state, wording and whether the button is
        /// even offered are tested together.
        /// </summary>
        public static EyeSuiteImageStatusLine StatusLine(EyeSuiteImagePlanCounts? counts,
            bool tablePresent, EyeSuiteImageFolderState folderState, CultureInfo culture)
        {
            if (!tablePresent)
            {
                return new EyeSuiteImageStatusLine(
                    ImagesLine(counts, tablePresent, culture), null,
                    EyeSuiteImageFix.None, false);
            }

            // A folder known not to be reachable outranks everything else:
            // the photos are not being sent until it is, whatever the box
            // says - and the fix is the photos folder.
            if (folderState == EyeSuiteImageFolderState.NotReachable)
            {
                return new EyeSuiteImageStatusLine(
                    "Photos folder not reachable:", "choose it here",
                    EyeSuiteImageFix.PhotosFolder, true);
            }

            // The path to the clinic's folder was substituted (EyeSuite on
            // another PC and nothing entered yet): same fix, said as the
            // setup step it is.
            if (folderState == EyeSuiteImageFolderState.NeedsFolder)
            {
                return new EyeSuiteImageStatusLine(
                    "Photos folder not set: EyeSuite saves photos on its own PC. Share"
                    + " that folder to this PC, then", "choose it here",
                    EyeSuiteImageFix.PhotosFolder, true);
            }

            if (counts == null || ReferenceEquals(counts, EyeSuiteImagePlanCounts.Empty))
            {
                return new EyeSuiteImageStatusLine(
                    "Photos: reading EyeSuite's photo list…", null,
                    EyeSuiteImageFix.None, false);
            }

            var notSent = Math.Max(0, counts.Waiting - counts.FileWaiting);
            var held = counts.HeldBack + counts.FileWaiting;
            var paused = counts.Paused > 0 && counts.TodayPending + counts.HistoryPending == 0;
            var caption = "Photos: " + (paused ? "paused" : "ready")
                + $" · {N(counts.Images, culture)} in EyeSuite · {N(counts.AlreadySent, culture)} sent"
                + $" · {N(notSent, culture)} waiting · {N(held, culture)} held";
            if (held <= 0)
            {
                return new EyeSuiteImageStatusLine(caption, null, EyeSuiteImageFix.None, false);
            }

            return new EyeSuiteImageStatusLine(caption, "(see why)",
                EyeSuiteImageFix.ShowHeld, false);
        }

        /// <summary>
        /// The shared imports move's first news line, shaped as the photos
        /// one ("First sent: …" - the images say sent, not plan) so the
        /// status box reads the same for both kinds of news.
        /// </summary>
        public static string FirstSentLine(string? lastName, string? firstName, string? eye,
            DateTime? capturedAt, CultureInfo? culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            var last = (lastName ?? string.Empty).Trim();
            var first = (firstName ?? string.Empty).Trim();
            var name = last.Length > 0 && first.Length > 0 ? last + ", " + first
                : last.Length > 0 ? last : first.Length > 0 ? first : "no name";
            // "First photo sent" is the photos' own sentence.
            return $"First photo sent: {name}, {(string.IsNullOrWhiteSpace(eye) ? "no eye" : eye!.Trim())}"
                + $"{(capturedAt is { } at ? ", " + at.ToString("d", culture) : string.Empty)}"
                + ". Open it in DradeZa to check.";
        }

        /// <summary>
        /// Whether the table's drive-path paragraph is worth saying: no
        /// reachable folder file to point it at. False once the file is
        /// found, and while a chosen photos folder covers the path instead.
        /// </summary>
        public static bool ShowsDrivePathAdvice(bool filesFound, bool folderChosen)
        {
            return !filesFound && !folderChosen;
        }

        /// <summary>
        /// The photos Go-live box's note for the send window the box showed
        /// ticked: what leaves from now, where it lands in the cloud, and
        /// that the folder can be chosen here. Pure, tested with the form.
        /// </summary>
        public static string SwitchedOnNote(string? windowLabel, string? deviceName)
        {
            var window = (windowLabel ?? string.Empty).Trim();
            var which = window.Length == 0
                ? "then older ones as 'Also bring in exams from' says, after the visual-field history is sent"
                : window.StartsWith("Nothing older", StringComparison.OrdinalIgnoreCase)
                    ? "nothing older ('Also bring in exams from' is " + window + ")"
                    : "then older ones back to '" + window + "', after the visual-field history is sent";
            var device = string.IsNullOrWhiteSpace(deviceName)
                ? "Automatic (EyeSuite's device name, else Slit lamp)"
                : deviceName!.Trim();
            return "Photos start sending now: today's first, " + which + ". They are filed under"
                + " the device: " + device + " (Photo device, under Advanced). If EyeSuite saves"
                + " photos on another PC, choose the photos folder.";
        }

        /// <summary>
        /// Which browse filter the fix button opens on: the waiting list
        /// when the held ones are only files that cannot be found right now
        /// (clearing the filter shows them, said at the top of that list),
        /// the held list otherwise.
        /// </summary>
        public static EyeSuiteBrowseFilter SeeWhyFilter(EyeSuiteImagePlanCounts? counts)
        {
            return counts != null && counts.FileWaiting > 0
                ? EyeSuiteBrowseFilter.NotSentYet
                : EyeSuiteBrowseFilter.HeldBack;
        }

        public static string TestSummary(EyeSuiteImageFolderCheck? check,
            string? chosenFolder, int photos, CultureInfo culture)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            var where = string.IsNullOrWhiteSpace(chosenFolder) ? null : chosenFolder!.Trim();
            var state = check?.State ?? EyeSuiteImageFolderState.Unknown;
            switch (state)
            {
                case EyeSuiteImageFolderState.Reachable:
                {
                    var match = check!.ChecksumsDiffer > 0
                        ? $", {N(check.ChecksumsDiffer, culture)} checksum"
                            + (check.ChecksumsDiffer == 1 ? " differs" : "s differ")
                        : check.ChecksumsMatch > 0
                            ? ", " + (check.ChecksumsMatch == 1 ? "checksum matches" : "checksums match")
                            : string.Empty;
                    var place = where == null ? "their folder" : "the photos folder " + where;
                    return $"Photos: {N(photos, culture)} in EyeSuite; {place} is reachable"
                        + $" ({N(check.FilesFound, culture)} of {N(check.FilesLooked, culture)}"
                        + $" files found{match}).";
                }

                case EyeSuiteImageFolderState.NotReachable:
                {
                    var place = where == null ? string.Empty : " in " + where;
                    var which = check!.FirstNotReachable == null
                        ? string.Empty : " (" + check.FirstNotReachable!.Trim() + ")";
                    var counts = check.FoldersReachable > 0
                        ? "; " + N(check.FoldersReachable, culture) + " of "
                            + N(check.FoldersReachable + check.FoldersNotReachable, culture)
                            + " folders reachable"
                        : string.Empty;
                    return $"Photos: the files can't be reached{place}{which}{counts}."
                        + " Choose the folder EyeSuite saves photos in (Photos folder).";
                }

                case EyeSuiteImageFolderState.NeedsFolder:
                {
                    var which = check!.FirstNotReachable == null
                        ? string.Empty : " (" + check.FirstNotReachable!.Trim() + ")";
                    return $"Photos: EyeSuite saves photos on its own PC{which}."
                        + " Share that folder to this PC and choose it (Photos folder).";
                }

                default:
                    return photos == 0
                        ? "Photos: EyeSuite lists no photos yet."
                        : $"Photos: {N(photos, culture)} in EyeSuite; no photo still to send"
                            + " had a file to look at.";
            }
        }

        /// <summary>
        /// What the pre-send attention box can say about the whole list,
        /// one paragraph each (the same wording the cloud card later
        /// uses); empty when nothing about it needs the office's eye. The
        /// counts only - the "see why" tables open on their filter.
        /// </summary>
        public static IReadOnlyList<string> AttentionLines(EyeSuiteImagePlanCounts counts,
            CultureInfo culture)
        {
            var lines = new List<string>();
            counts = counts ?? EyeSuiteImagePlanCounts.Empty;
            var changed = counts.ChangedSinceSent;
            var movedBack = counts.HeldFor(EyeSuiteImageHold.MovedToAnotherPatient);
            if (changed > 0)
            {
                lines.Add($"{N(changed, culture)} photo{(changed == 1 ? " was" : "s were")}"
                    + $" changed in EyeSuite after {(changed == 1 ? "it was" : "they were")}"
                    + $" sent{(movedBack > 0 ? $" ({N(movedBack, culture)} moved to another patient)" : string.Empty)}."
                    + " Check them in DradeZa: they are not sent again by themselves"
                    + " (the table's Send again sends one as it is now).");
            }

            var unavailable = counts.HeldFor(EyeSuiteImageHold.FileUnavailable);
            if (unavailable > 0)
            {
                var withoutChecksum = Math.Min(unavailable, counts.FileUnavailableNoChecksum);
                var folderHint = withoutChecksum == unavailable
                    ? (unavailable == 1 ? "It has" : "They have")
                        + " no checksum from EyeSuite, so only the folder EyeSuite stored is used:"
                        + " bring that folder or share back."
                    : withoutChecksum > 0
                        ? "If EyeSuite's photos moved, choose the photos folder ("
                            + N(withoutChecksum, culture)
                            + " of them have no checksum from EyeSuite and are read only from the folder"
                            + " EyeSuite stored: bring that folder back)."
                        : "If EyeSuite's photos moved, choose the photos folder.";
                lines.Add($"{N(unavailable, culture)} photo{(unavailable == 1 ? " waits" : "s wait")}:"
                    + " the file could not be found for more than 6 hours. DradeZa looks"
                    + " again every 6 hours and sends it when the file is back; until then older"
                    + " photos and visual fields are not marked caught up. " + folderHint);
            }

            // A checksum-less path whose folder DradeZa cannot see:
            // unproven files are staying unsent.
            var noProof = counts.HeldFor(EyeSuiteImageHold.NoChecksumOnDrivePath);
            if (noProof > 0)
            {
                lines.Add($"{N(noProof, culture)} photo{(noProof == 1 ? " has" : "s have")} no"
                    + $" checksum from EyeSuite and {(noProof == 1 ? "was" : "were")} saved on a"
                    + " drive (C:\\...). If every PC that takes photos saves them on this PC,"
                    + " tick that box (Advanced, photos); otherwise DradeZa cannot prove"
                    + $" {(noProof == 1 ? "it is" : "they are")} this PC's file"
                    + $"{(noProof == 1 ? "" : "s")}, so {(noProof == 1 ? "it is" : "they are")} not sent.");
            }

            return lines;
        }

        public static List<string> HeldParts(EyeSuiteImagePlanCounts counts, CultureInfo culture)
        {
            var parts = new List<KeyValuePair<int, string>>();
            void Add(int count, string one, string many)
            {
                if (count > 0)
                {
                    parts.Add(new KeyValuePair<int, string>(
                        count, N(count, culture) + " " + (count == 1 ? one : many)));
                }
            }

            Add(counts.HeldFor(EyeSuiteImageHold.Video), "video", "videos");
            // Held but not counted as held: the file will be sent when it is
            // next found.
            var fileWaiting = counts.FileWaiting;
            Add(fileWaiting, "can't be read from the photos folder",
                "can't be read from the photos folder");
            Add(counts.HeldFor(EyeSuiteImageHold.SaveRetryingFromUnsaved),
                "save failed, retrying", "saves failed, retrying");
            Add(counts.HeldFor(EyeSuiteImageHold.SaveFailedNeedsPerson),
                "save failed, needs a person", "saves failed, need a person");
            Add(counts.HeldFor(EyeSuiteImageHold.UndefinedPatient),
                "not filed to a patient", "not filed to a patient");
            Add(counts.HeldFor(EyeSuiteImageHold.MissingLastName)
                + counts.HeldFor(EyeSuiteImageHold.MissingFirstName), "no name", "no name");
            Add(counts.HeldFor(EyeSuiteImageHold.MissingOrInvalidBirthDate),
                "no birth date", "no birth date");
            Add(counts.HeldFor(EyeSuiteImageHold.FileTooLarge), "too large", "too large");
            Add(counts.HeldFor(EyeSuiteImageHold.FileAltered),
                "file differs from EyeSuite", "files differ from EyeSuite");
            Add(counts.HeldFor(EyeSuiteImageHold.MovedToAnotherPatient),
                "moved to another patient", "moved to another patient");
            Add(counts.HeldFor(EyeSuiteImageHold.FileUnavailable),
                "file not found for hours", "files not found for hours");
            Add(counts.HeldFor(EyeSuiteImageHold.NoChecksumOnDrivePath),
                "no checksum", "no checksum");
            Add(counts.HeldFor(EyeSuiteImageHold.TypeNotSupported),
                "other file type", "other file types");
            // Held decisions saved before a newer hold kind existed (no
            // re-decision runs now): said as other, not as nothing held.
            var countedHeld = parts.Sum(part => part.Key) - fileWaiting;
            Add(counts.HeldBack - countedHeld, "other", "other");
            // Biggest first; ties keep the order they were added in.
            return parts
                .OrderByDescending(part => part.Key)
                .Select(part => part.Value)
                .ToList();
        }

        static string N(int value, CultureInfo culture)
        {
            return value.ToString("N0", culture ?? CultureInfo.CurrentCulture);
        }
    }
}
