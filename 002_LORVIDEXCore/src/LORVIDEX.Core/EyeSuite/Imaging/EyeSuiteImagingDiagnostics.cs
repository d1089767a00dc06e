namespace LORVIDEX.Core.EyeSuite.Imaging {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// What there is to know about EyeSuite's image list, its image folders, and whether the newest image files are
    /// really where EyeSuite says they are, as lines anyone can read and share.
    /// </summary>
    /// <remarks>
    /// Only a sample of the newest files is looked for and checked against its CRC. Whether an image is ready to send
    /// is the answer EyeSuiteImageGate gives for the options' gate.
    /// </remarks>
    public static class EyeSuiteImagingDiagnostics {
        public static EyeSuiteImagingReport Run(IEnumerable<EyeSuiteImageRecord> images, EyeSuiteImageRoots roots, IEyeSuiteFileProbe probe, EyeSuiteImagingDiagnosticsOptions options) {
            options = options ?? new EyeSuiteImagingDiagnosticsOptions();
            probe = probe ?? EyeSuiteSystemFileProbe.Instance;
            roots = roots ?? new EyeSuiteImageRoots();
            EyeSuiteImageGateOptions gate = options.Gate ?? new EyeSuiteImageGateOptions();
            Func<EyeSuiteImageRecord, string, EyeSuiteCrcCheck> crcCheck = options.CrcCheck ?? ((image, path) => EyeSuiteImageCrc.CheckFile(image.Crc32, path));

            List<EyeSuiteImageRecord> list = (images ?? Enumerable.Empty<EyeSuiteImageRecord>()).Where(image => image != null).ToList();
            // Newest first, and on the internal key when two share a moment, so which rows get sampled never depends on
            // the order EyeSuite returned them in.
            List<EyeSuiteImageRecord> newestFirst = list
                .OrderByDescending(image => image.CaptureTime.HasValue ? image.CaptureTime.Value.Ticks : 0L)
                .ThenByDescending(image => image.ImageKey)
                .ToList();

            EyeSuiteImagingReport report = new EyeSuiteImagingReport { Rows = list.Count };
            SortedDictionary<string, int> extensions = new SortedDictionary<string, int>(StringComparer.Ordinal);
            SortedDictionary<string, int> devices = new SortedDictionary<string, int>(StringComparer.Ordinal);

            foreach (EyeSuiteImageRecord image in list) {
                if (image.Hold != EyeSuiteImageRowHold.None || EyeSuiteImageGate.CheckType(image, gate) != EyeSuiteImageGateVerdict.Ok) {
                    report.HeldTotal++;
                } else {
                    report.Ready++;
                }

                switch (image.Hold) {
                    case EyeSuiteImageRowHold.UndefinedPatient:
                        report.UndefinedPatient++;
                        break;
                    case EyeSuiteImageRowHold.ExamMissing:
                    case EyeSuiteImageRowHold.PatientMissing:
                        report.Orphans++;
                        break;
                    case EyeSuiteImageRowHold.ImageDeleted:
                    case EyeSuiteImageRowHold.ExamDeleted:
                    case EyeSuiteImageRowHold.PatientDeleted:
                        report.Deleted++;
                        break;
                    case EyeSuiteImageRowHold.ExamNotImaging:
                        report.ExamNotImaging++;
                        break;
                }

                // What kind of file the row names. Unsupported is its own count rather than a kind: a video is held
                // on purpose, a file of another type is a path to fix.
                EyeSuiteImageFileKind kind = EyeSuiteImageGate.KindOf(image);
                if (kind == EyeSuiteImageFileKind.Video) {
                    report.Videos++;
                } else if (kind == EyeSuiteImageFileKind.Unsupported) {
                    report.BadExtension++;
                } else {
                    report.Stills++;
                }

                if (image.IsEdited) {
                    report.Edited++;
                }
                // Zero is EyeSuite recording that it could not read the file.
                if (image.CrcUnknown) {
                    report.CrcZero++;
                }

                if (image.CaptureTimeSource == EyeSuiteImageTimeSource.Exam) {
                    report.DatedByExamOnly++;
                } else if (image.CaptureTimeSource == EyeSuiteImageTimeSource.None) {
                    report.Undated++;
                }
                if (image.CaptureTime.HasValue) {
                    DateTime taken = image.CaptureTime.Value;
                    report.Oldest = report.Oldest.HasValue && report.Oldest.Value <= taken ? report.Oldest : taken;
                    report.Newest = report.Newest.HasValue && report.Newest.Value >= taken ? report.Newest : taken;
                }

                string extension = EyeSuiteImageGate.Normalized(image.Extension);
                Count(extensions, extension.Length == 0 ? "(none)" : extension);
                string device = (image.Device ?? string.Empty).Trim();
                Count(devices, device.Length == 0 ? "(none)" : device);
            }
            report.Extensions = new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(extensions);
            report.Devices = new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(devices);

            List<EyeSuiteImagingRootReport> roots2 = new List<EyeSuiteImagingRootReport>();
            foreach (System.Linq.IGrouping<string, EyeSuiteImageRecord> group in newestFirst.GroupBy(image => image.MainPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)) {
                string root = group.Key;

                // A drive path of another PC means nothing on this one and is not opened here. A drive path of this
                // PC or a share is checked. Anything else is not a full path and counts as not reachable.
                bool? folderReachable;
                string note = null;
                if (EyeSuiteImagePath.IsDrivePath(root) && !EyeSuiteImagePath.IsThisPcDrivePath(root, roots)) {
                    folderReachable = null;
                    note = "a drive path of the PC that saved the images; not opened here";
                } else if (EyeSuiteImagePath.IsDrivePath(root) || EyeSuiteImagePath.IsUncPath(root)) {
                    folderReachable = SafeDirectoryExists(probe, root);
                } else {
                    folderReachable = false;
                    note = "not a full path";
                }

                int sampled = 0, found = 0;
                Func<EyeSuiteImageRecord, bool> sendable = image => !image.IsHeld && EyeSuiteImageGate.CheckType(image, gate) == EyeSuiteImageGateVerdict.Ok;
                // Only the newest files of each folder are looked for.
                IEnumerable<EyeSuiteImageRecord> sample = group.Where(image => EyeSuiteImagePath.FileName(image) != null
                        && (!options.SampleSendableOnly || sendable(image)))
                    .Take(Math.Max(0, options.FileSamplePerRoot));
                foreach (EyeSuiteImageRecord image in sample) {
                    sampled++;
                    if (EyeSuiteImagePath.Resolve(image, roots, probe).IsFound) {
                        found++;
                    }
                }

                // Which of this root's sendable rows are still unsent. Only a caller that knows what was sent can
                // answer this, hence the delegate and the default of null. A delegate that throws counts the row as
                // unsent.
                int? unsentRows = null;
                if (options.IsUnsent != null) {
                    unsentRows = group.Count(image => sendable(image) && SafeIsUnsent(options.IsUnsent, image));
                }

                roots2.Add(new EyeSuiteImagingRootReport(root, group.Count(), folderReachable, sampled, found, note, unsentRows));
            }
            report.Roots = new System.Collections.ObjectModel.ReadOnlyCollection<EyeSuiteImagingRootReport>(roots2);

            // The checksums of the newest still images that are not held.
            foreach (EyeSuiteImageRecord image in newestFirst.Where(image => !image.IsHeld && EyeSuiteImageGate.KindOf(image) == EyeSuiteImageFileKind.Still).Take(Math.Max(0, options.CrcSampleSize))) {
                report.CrcSampled++;
                EyeSuiteImageResolution resolution = EyeSuiteImagePath.Resolve(image, roots, probe);
                if (!resolution.IsFound) {
                    report.CrcNotFound++;
                    continue;
                }
                EyeSuiteCrcCheck check;
                try {
                    check = crcCheck(image, resolution.Path);
                } catch (Exception ex) {
                    check = new EyeSuiteCrcCheck(EyeSuiteCrcVerdict.Unreadable, image.Crc32, null, ex.GetType().Name);
                }
                switch (check.Verdict) {
                    case EyeSuiteCrcVerdict.Match:
                        report.CrcMatch++;
                        break;
                    case EyeSuiteCrcVerdict.Mismatch:
                        report.CrcMismatch++;
                        break;
                    case EyeSuiteCrcVerdict.Unknown:
                        report.CrcUnknown++;
                        break;
                    default:
                        report.CrcUnreadable++;
                        break;
                }
            }

            report.Lines = new System.Collections.ObjectModel.ReadOnlyCollection<string>(Sentences(report, options));
            return report;
        }

        private static List<string> Sentences(EyeSuiteImagingReport report, EyeSuiteImagingDiagnosticsOptions options) {
            List<string> lines = new List<string>();
            if (report.Rows == 0) {
                lines.Add("EyeSuite lists no images.");
                return lines;
            }

            lines.Add("EyeSuite lists " + Count(report.Rows, "image row", "image rows") + ": " + Count(report.Stills, "still", "stills") + ", " + Count(report.Videos, "video", "videos") + ", " + Count(report.BadExtension, "file of another type", "files of another type") + ".");
            lines.Add(Count(report.Ready, "image is", "images are") + " ready to send; " + Count(report.HeldTotal, "is", "are") + " held.");
            lines.Add("Held by EyeSuite's records: " + Count(report.UndefinedPatient, "not yet assigned to a patient", "not yet assigned to a patient") + ", " + Count(report.Orphans, "without an exam or patient record", "without an exam or patient record") + ", " + Count(report.Deleted, "deleted", "deleted") + ", " + Count(report.ExamNotImaging, "under a non-imaging exam", "under a non-imaging exam") + ".");
            lines.Add("Held by file type: " + Count(report.Videos, "video", "videos") + " (videos are not sent), " + Count(report.BadExtension, "unsupported type", "unsupported types") + ".");
            if (report.Edited > 0) {
                lines.Add(Count(report.Edited, "image was", "images were") + " edited in EyeSuite (each edit is its own file).");
            }
            if (report.CrcZero > 0) {
                lines.Add(Count(report.CrcZero, "image has", "images have") + " no checksum in EyeSuite (it could not read the file when saving). They are read only from the folder EyeSuite stored, never from the chosen photos folder.");
            }
            if (report.Newest.HasValue) {
                lines.Add("Images date from " + Day(report.Oldest.Value) + " to " + Day(report.Newest.Value) + ".");
            }
            if (report.DatedByExamOnly > 0 || report.Undated > 0) {
                lines.Add(Count(report.DatedByExamOnly, "image is", "images are") + " dated by the exam only; " + Count(report.Undated, "has", "have") + " no date.");
            }

            lines.Add("File types: " + string.Join(", ", report.Extensions.Select(pair => pair.Key + " " + Number(pair.Value))) + ".");
            lines.Add("EyeSuite device names: " + string.Join(", ", report.Devices.Select(pair => pair.Key + " " + Number(pair.Value))) + ".");
            lines.Add("Image folders named by EyeSuite: " + Number(report.Roots.Count) + ".");
            // Only the first folders are listed; the rest are summed up in one line.
            int shown = Math.Max(1, options.MaxRootsListed);
            foreach (EyeSuiteImagingRootReport root in report.Roots.Take(shown)) {
                string reachable = root.FolderReachable.HasValue ? (root.FolderReachable.Value ? "folder reachable" : "folder not reachable") : "folder not checked";
                lines.Add("Folder " + (root.Root.Length == 0 ? "(empty)" : root.Root) + ": " + Count(root.Rows, "image", "images") + ", " + reachable + (root.Note == null ? "" : " (" + root.Note + ")") + ", " + Number(root.SampledFound) + " of " + Number(root.Sampled) + " newest files found" + (root.Sampled > 0 && root.SampledFound == 0 ? " - choose the folder EyeSuite saves photos in." : "."));
            }
            if (report.Roots.Count > shown) {
                int hidden = report.Roots.Skip(shown).Sum(root => root.Rows);
                lines.Add("And " + Count(report.Roots.Count - shown, "more folder", "more folders") + " with " + Count(hidden, "image", "images") + ".");
            }
            if (report.CrcSampled > 0) {
                lines.Add("Checksum check of the " + Count(report.CrcSampled, "newest still", "newest stills") + ": " + Number(report.CrcMatch) + " match, " + Number(report.CrcMismatch) + " differ, " + Number(report.CrcUnknown) + " have no checksum, " + Number(report.CrcUnreadable) + " could not be read, " + Number(report.CrcNotFound) + " not found.");
            }
            return lines;
        }

        private static bool SafeIsUnsent(Func<EyeSuiteImageRecord, bool> isUnsent, EyeSuiteImageRecord image) {
            try {
                return isUnsent(image);
            } catch (Exception) {
                // Unknown is not "already sent".
                return true;
            }
        }

        private static bool SafeDirectoryExists(IEyeSuiteFileProbe probe, string path) {
            // A slow or failing share is exactly when this diagnostic is worth having, so it can never make the
            // helper throw. Not reachable, and the report says why not.
            try {
                return probe.DirectoryExists(path);
            } catch (Exception) {
                return false;
            }
        }

        private static void Count(IDictionary<string, int> counts, string key) {
            int existing;
            counts.TryGetValue(key, out existing);
            counts[key] = existing + 1;
        }

        private static string Count(int value, string one, string many) {
            return Number(value) + " " + (value == 1 ? one : many);
        }

        private static string Number(int value) {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static string Day(DateTime value) {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
