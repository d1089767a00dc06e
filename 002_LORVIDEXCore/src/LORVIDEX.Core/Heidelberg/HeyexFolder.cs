/*
 * Builds one HeyexPatientFolder from a HEYEX folder. File names are sorted into numbered .pdb,
 * .edb and .sdb groups, and the groups are read in that order: the patient from the first .pdb
 * that yields one, series metadata merged across the .edb files, and then for each series the .sdb
 * whose number equals its series id. Every file is opened through a caller-supplied callback,
 * indexed by CmDbReader.Read and read chunk by chunk. HeyexFormatException is caught per file or
 * per chunk and turned into a warning string, so one bad chunk or file does not stop the load.
 * LoadCombined runs the same three readers over a single stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Heidelberg
{
    /// <summary>
    /// The HEYEX patient folder as one dataset.
    ///
    /// A folder holds many database files at once. Each opens as its own
    /// <see cref="CmDbFile"/> (CmDbReader) and is parsed on its own. The
    /// patient comes from the .pdb files, the series descriptions from the
    /// .edb files and the pixels from the .sdb file named by the series id.
    ///
    /// Ways in:
    ///
    /// - <see cref="Load(string, bool)"/> reads a directory from disk.
    /// - <see cref="Load(IEnumerable{string}, Func{string, Stream}, bool, Func{string, DateTime?})"/>
    ///   reads from anywhere else through an open callback.
    /// - <see cref="LoadCombined(Stream, bool)"/> reads one stream that holds
    ///   all chunks.
    /// </summary>
    public static class HeyexFolder
    {
        /// <summary>
        /// Matches bare names such as "12.edb": group 1 holds the digits used as the file number
        /// and group 2 the extension, compared case-insensitively, so "12.EDB" also matches. A
        /// directory part or any extra suffix makes the match fail.
        /// </summary>
        public static readonly Regex FileNamePattern =
            new Regex(@"^(\d+)\.(pdb|edb|sdb)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Lists only the top-level files of the directory and hands their bare names to the
        /// callback-based Load. Its open and timestamp callbacks rebuild the full path from
        /// folderPath.
        /// </summary>
        public static HeyexPatientFolder Load(string folderPath, bool includePixels)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                throw new ArgumentException("folderPath is required.", nameof(folderPath));
            if (!Directory.Exists(folderPath))
                throw new DirectoryNotFoundException("HEYEX patient folder not found: " + folderPath);

            var names = new List<string>();
            foreach (string path in Directory.GetFiles(folderPath))
                names.Add(Path.GetFileName(path));

            return Load(
                names,
                name => File.Open(Path.Combine(folderPath, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
                includePixels,
                name => File.GetLastWriteTimeUtc(Path.Combine(folderPath, name)));
        }

        public static HeyexPatientFolder Load(
            IEnumerable<string> fileNames,
            Func<string, Stream> open,
            bool includePixels,
            Func<string, DateTime?> lastWriteUtc)
        {
            // Passes indexOnly as false, so layer-catalogue rows are fully parsed.
            return Load(fileNames, open, includePixels, lastWriteUtc, false);
        }

        /// <param name="indexOnly">
        /// Count the layer-catalogue rows instead of parsing them.
        /// </param>
        public static HeyexPatientFolder Load(
            IEnumerable<string> fileNames,
            Func<string, Stream> open,
            bool includePixels,
            Func<string, DateTime?> lastWriteUtc,
            bool indexOnly)
        {
            // lastWriteUtc may be null; it is checked before the timestamp fallback uses it.
            if (fileNames == null) throw new ArgumentNullException(nameof(fileNames));
            if (open == null) throw new ArgumentNullException(nameof(open));

            var folder = new HeyexPatientFolder();
            var warnings = new List<string>();

            // Keyed by the number in the name, so iteration runs in ascending numeric order (2
            // before 10), not string order. Names whose numbers are equal, such as "7.edb" and
            // "007.edb", overwrite each other, and the later one in fileNames is kept.
            var pdbFiles = new SortedDictionary<int, string>();
            var edbFiles = new SortedDictionary<int, string>();
            var sdbFiles = new SortedDictionary<int, string>();
            foreach (string fileName in fileNames)
            {
                if (fileName == null) continue;
                Match m = FileNamePattern.Match(fileName);
                if (!m.Success) continue;
                int number;
                // NumberStyles.None accepts digits only; a number above int.MaxValue fails to
                // parse and the file is skipped.
                if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number)) continue;
                switch (m.Groups[2].Value.ToLowerInvariant())
                {
                    case "pdb": pdbFiles[number] = fileName; break;
                    case "edb": edbFiles[number] = fileName; break;
                    case "sdb": sdbFiles[number] = fileName; break;
                }
            }
            // The accepted names are exposed in ascending number order.
            folder.PdbFiles = new List<string>(pdbFiles.Values).AsReadOnly();
            folder.EdbFiles = new List<string>(edbFiles.Values).AsReadOnly();
            folder.SdbFiles = new List<string>(sdbFiles.Values).AsReadOnly();

            // --- Patient (.pdb), single chunk, lowest-named file that has one
            foreach (KeyValuePair<int, string> pair in pdbFiles)
            {
                try
                {
                    // The stream is disposed after each file; CmDbReader.Read and the payload
                    // reads both need it open.
                    using (Stream s = open(pair.Value))
                    {
                        HeyexPatient p = ReadPatient(CmDbReader.Read(s), s, pair.Key, warnings, pair.Value);
                        // Every .pdb is still read, so later files can add warnings. Only the
                        // first one that yields a patient sets Patient and Pid, and Pid comes from
                        // the file number, not from the parsed patient.
                        if (p != null && folder.Patient == null)
                        {
                            folder.Patient = p;
                            folder.Pid = pair.Key;
                        }
                    }
                }
                catch (HeyexFormatException ex)
                {
                    warnings.Add(pair.Value + ": " + ex.Message);
                }
            }

            // --- Series metadata, one map across all .edb files
            var metas = new SortedDictionary<int, HeyexSeriesMeta>();
            // Series are merged across files by series id. If two .edb files describe the same
            // series, the record from the lower-numbered file is kept whole, and nothing from the
            // later record is combined into it.
            foreach (KeyValuePair<int, string> pair in edbFiles)
            {
                try
                {
                    using (Stream s = open(pair.Value))
                    {
                        var filed = ReadSeriesMetas(CmDbReader.Read(s), s, pair.Key, warnings, pair.Value, indexOnly);
                        foreach (HeyexSeriesMeta meta in filed)
                        {
                            if (metas.ContainsKey(meta.Sid))
                            {
                                warnings.Add(pair.Value + ": series " + meta.Sid + " already described by another .edb; keeping the first");
                                continue;
                            }
                            // While Pid is still negative, it takes the patient id of the first
                            // accepted series record that carries a non-negative one.
                            if (folder.Pid < 0 && meta.Pid >= 0) folder.Pid = meta.Pid;
                            metas[meta.Sid] = meta;
                        }
                    }
                }
                catch (HeyexFormatException ex)
                {
                    warnings.Add(pair.Value + ": " + ex.Message);
                }
            }

            // --- Pixels (.sdb) and assembly
            var seriesList = new List<HeyexSeries>();
            // Builds one HeyexSeries per merged record, in ascending series id. An .sdb whose
            // number matches no series id is never opened.
            foreach (KeyValuePair<int, HeyexSeriesMeta> pair in metas)
            {
                HeyexSeriesMeta meta = pair.Value;

                string sdbPath;
                // Pairs each series with the .sdb whose file number equals its series id; sdbPath
                // stays null when there is none.
                sdbFiles.TryGetValue(meta.Sid, out sdbPath);

                var series = new HeyexSeries(folder.Patient, meta);
                series.SdbFileName = sdbPath;

                HeyexSdbImages pool = null;
                // With includePixels false, an existing .sdb is skipped without a warning; the
                // warning below is only for a missing file.
                if (sdbPath != null && includePixels)
                {
                    try
                    {
                        using (Stream s = open(sdbPath))
                        {
                            pool = ReadImages(CmDbReader.Read(s), s, warnings, sdbPath);
                        }
                    }
                    catch (HeyexFormatException ex)
                    {
                        warnings.Add(sdbPath + ": " + ex.Message);
                    }
                }
                else if (sdbPath == null)
                {
                    warnings.Add("series " + meta.Sid + ": no .sdb in the folder (pixels unavailable)");
                }

                var bscans = new List<HeyexBscan>(meta.Bscans.Count);
                // Records the slice ids whose pool frame was bound to a B-scan row, so the frames
                // left over can be moved to OtherImages afterwards.
                var claimed = new HashSet<int>();
                foreach (HeyexBscanMeta bm in meta.Bscans)
                {
                    HeyexImage img = null;
                    // Each row gets the pool frame with the same slice id, or null when the pool
                    // lacks that slice or no pixels were read. Example: rows for slices 3 and 4
                    // with pool frames 3 and 5 bind frame 3, leave row 4 without pixels and send
                    // frame 5 to OtherImages.
                    if (pool == null || pool.BscansBySlice.TryGetValue(bm.SliceId, out img))
                    {
                        if (pool != null) claimed.Add(bm.SliceId);
                    }
                    bscans.Add(new HeyexBscan(bm, img));
                }
                series.Bscans = bscans.AsReadOnly();

                var others = new List<HeyexImage>();
                if (pool != null)
                {
                    series.Localizer = pool.Localizer;
                    others.AddRange(pool.Others);
                    // Unbound B-scan frames join the pool's other images, so no parsed frame is
                    // dropped.
                    foreach (KeyValuePair<int, HeyexImage> frame in pool.BscansBySlice)
                    {
                        if (!claimed.Contains(frame.Key)) others.Add(frame.Value);
                    }
                    // Sorts both sources together by ascending slice id.
                    others.Sort(delegate(HeyexImage a, HeyexImage b) { return a.SliceId.CompareTo(b.SliceId); });
                }
                series.OtherImages = others.AsReadOnly();

                // Fallback only: the file timestamp of the .sdb.
                if (!meta.ExamUtc.HasValue && sdbPath != null && lastWriteUtc != null)
                {
                    // Reached only when neither an exam-time chunk nor a B-scan acquisition time
                    // set ExamUtc in ReadSeriesMetas.
                    DateTime? written = lastWriteUtc(sdbPath);
                    if (written.HasValue)
                    {
                        // SpecifyKind only relabels the kind, so the callback's value is taken as
                        // already being UTC.
                        meta.ExamUtc = DateTime.SpecifyKind(written.Value, DateTimeKind.Utc);
                        meta.ExamTimeSource = HeyexExamTimeSource.FileTime;
                    }
                }

                seriesList.Add(series);
            }

            folder.Series = seriesList.AsReadOnly();
            folder.Warnings = warnings.AsReadOnly();
            return folder;
        }

        /// <summary>
        /// One stream that holds patient, series and image chunks together.
        /// Warnings are labelled "stream".
        /// </summary>
        public static HeyexPatientFolder LoadCombined(Stream stream, bool includePixels)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            var folder = new HeyexPatientFolder();
            var warnings = new List<string>();
            // The chunk index is parsed once. Each of the three readers picks its own chunk types
            // from it and reads payloads from the same stream.
            CmDbFile file = CmDbReader.Read(stream);

            // -1 stands in for the missing file number. Pid is taken from the parsed patient's
            // HeyexPid, because there is no file name to take it from.
            folder.Patient = ReadPatient(file, stream, -1, warnings, "stream");
            if (folder.Patient != null) folder.Pid = folder.Patient.HeyexPid;

            // A single image pool serves every series in the stream.
            HeyexSdbImages pool = includePixels ? ReadImages(file, stream, warnings, "stream") : null;

            var seriesList = new List<HeyexSeries>();
            foreach (HeyexSeriesMeta meta in ReadSeriesMetas(file, stream, -1, warnings, "stream"))
            {
                var series = new HeyexSeries(folder.Patient, meta);

                var bscans = new List<HeyexBscan>(meta.Bscans.Count);
                foreach (HeyexBscanMeta bm in meta.Bscans)
                {
                    HeyexImage img = null;
                    // Unlike the folder path, bound frames are not tracked here, and unbound
                    // B-scan frames are not moved to OtherImages.
                    if (pool != null) pool.BscansBySlice.TryGetValue(bm.SliceId, out img);
                    bscans.Add(new HeyexBscan(bm, img));
                }
                series.Bscans = bscans.AsReadOnly();

                if (pool != null)
                {
                    series.Localizer = pool.Localizer;
                    // Every series gets the same localizer and its own copy of the same
                    // other-image list. Without pixels, neither property is assigned here.
                    series.OtherImages = new List<HeyexImage>(pool.Others).AsReadOnly();
                }

                seriesList.Add(series);
            }

            folder.Series = seriesList.AsReadOnly();
            folder.Warnings = warnings.AsReadOnly();
            return folder;
        }

        /// <summary>
        /// One .pdb in, one patient out (or null when the file has no patient
        /// chunk). <paramref name="pidFromName"/> stands in when the chunk
        /// carries none.
        /// </summary>
        public static HeyexPatient ReadPatient(
            CmDbFile file, Stream stream, int pidFromName, List<string> warnings, string fileLabel)
        {
            // Tries type-9 chunks in index order and returns the first that parses. A chunk that
            // fails adds a warning, and the next one is tried.
            foreach (CmDbEntry entry in file.OfType(9u))
            {
                try
                {
                    byte[] payload = CmDbReader.ReadPayload(stream, file, entry);
                    // A negative Patient field on the entry is treated as absent, and the number
                    // from the file name is used instead.
                    int pid = entry.Patient >= 0 ? entry.Patient : pidFromName;
                    return HeyexChunks.ParsePatient(payload, pid);
                }
                catch (HeyexFormatException ex)
                {
                    Warn(warnings, fileLabel, ex);
                }
            }
            return null;
        }

        /// <summary>
        /// One .edb in, one metadata record per series out. Chunks that belong
        /// to no series are skipped, except a device string: the first one
        /// without a series is the default for series that name no device.
        /// </summary>
        public static IReadOnlyList<HeyexSeriesMeta> ReadSeriesMetas(
            CmDbFile file, Stream stream, int eidFromName, List<string> warnings, string fileLabel)
        {
            return ReadSeriesMetas(file, stream, eidFromName, warnings, fileLabel, false);
        }

        /// <param name="indexOnly">
        /// Count the layer-catalogue rows instead of parsing them; only
        /// <see cref="HeyexSeriesMeta.LayerRowsPresent"/> is set for them.
        /// </param>
        public static IReadOnlyList<HeyexSeriesMeta> ReadSeriesMetas(
            CmDbFile file, Stream stream, int eidFromName, List<string> warnings, string fileLabel, bool indexOnly)
        {
            // Meta creates a record on the first accepted chunk of each series; the records are
            // kept in ascending series id.
            var metas = new SortedDictionary<int, HeyexSeriesMeta>();
            // Holds the first device name from a chunk without a series. After the loop it is
            // applied to every series that got no device of its own.
            string defaultDevice = null;

            foreach (CmDbEntry entry in file.Entries)
            {
                // Only these six chunk types go on; every other entry is skipped before its
                // payload is read.
                switch (entry.Type)
                {
                    case 11:
                    case 13:
                    case 10004:
                    case 10005:
                    case 10019:
                    case 10025:
                        break;
                    default:
                        continue;
                }

                // In index-only mode, type-10019 rows only flag their series and no payload is
                // read. That flag alone is enough to create a series record.
                if (indexOnly && entry.Type == 10019)
                {
                    if (entry.Series >= 0) Meta(metas, entry, eidFromName).LayerRowsPresent = true;
                    continue;
                }

                byte[] payload;
                try
                {
                    // A failed payload read skips only this chunk.
                    payload = CmDbReader.ReadPayload(stream, file, entry);
                }
                catch (HeyexFormatException ex)
                {
                    Warn(warnings, fileLabel, ex);
                    continue;
                }

                try
                {
                    if (entry.Type == 13)
                    {
                        string name = HeyexChunks.ParseDeviceName(payload);
                        if (entry.Series >= 0) Meta(metas, entry, eidFromName).DeviceName = name;
                        else if (defaultDevice == null) defaultDevice = name;
                        continue;
                    }

                    // The remaining types need a series; chunks without one are dropped.
                    if (entry.Series < 0) continue;
                    HeyexSeriesMeta meta = Meta(metas, entry, eidFromName);
                    switch (entry.Type)
                    {
                        case 11:
                            // The first laterality wins; later type-11 chunks are parsed only
                            // while Eye is still null.
                            if (meta.Eye == null) meta.Eye = HeyexChunks.ParseLaterality(payload);
                            break;
                        case 10005:
                            DateTime? exam = HeyexChunks.ParseExamTime(payload);
                            // The first exam-time chunk of a series wins.
                            if (exam.HasValue && meta.ExamTimeSource != HeyexExamTimeSource.ExamTimeChunk)
                            {
                                meta.ExamUtc = exam;
                                meta.ExamTimeSource = HeyexExamTimeSource.ExamTimeChunk;
                            }
                            break;
                        case 10004:
                            // Rows are added in index order and sorted after the loop.
                            meta.Bscans.Add(HeyexChunks.ParseBscanMeta(payload, entry.Slice));
                            break;
                        case 10025:
                            if (meta.Localizer == null) meta.Localizer = HeyexChunks.ParseLocalizerMeta(payload);
                            break;
                        case 10019:
                            meta.Layers.Add(HeyexChunks.ParseLayerRow(payload, entry.Slice));
                            break;
                    }
                }
                catch (HeyexFormatException ex)
                {
                    Warn(warnings, fileLabel, ex);
                }
            }

            // B-scan rows are ordered by capture counter, then by slice id.
            var list = new List<HeyexSeriesMeta>(metas.Count);
            foreach (HeyexSeriesMeta meta in metas.Values)
            {
                meta.Bscans.Sort(delegate(HeyexBscanMeta a, HeyexBscanMeta b)
                {
                    if (a.AktImage != b.AktImage) return a.AktImage.CompareTo(b.AktImage);
                    return a.SliceId.CompareTo(b.SliceId);
                });
                // The device default and the exam-time fallback run only after all chunks are
                // seen, so they never overwrite a value from a series' own chunk.
                if (meta.DeviceName == null) meta.DeviceName = defaultDevice;
                // With no exam-time chunk, ExamUtc takes the acquisition time of the first B-scan,
                // in sorted order, that has one.
                if (!meta.ExamUtc.HasValue)
                {
                    foreach (HeyexBscanMeta b in meta.Bscans)
                    {
                        if (b.AcquisitionUtc.HasValue)
                        {
                            meta.ExamUtc = b.AcquisitionUtc;
                            meta.ExamTimeSource = HeyexExamTimeSource.BscanAcquisition;
                            break;
                        }
                    }
                }
                list.Add(meta);
            }
            return list.AsReadOnly();
        }

        /// <summary>
        /// One .sdb in, the filed images out. A frame whose Ind is not 1 is
        /// never a B-scan; the localizer is Ind 0.
        /// </summary>
        public static HeyexSdbImages ReadImages(
            CmDbFile file, Stream stream, List<string> warnings, string fileLabel)
        {
            var pool = new HeyexSdbImages();
            // Only entries of this one type are read as images; each is parsed with the Slice and
            // Ind values from its index entry.
            foreach (CmDbEntry entry in file.OfType(1073741824u))
            {
                HeyexImage img;
                try
                {
                    byte[] payload = CmDbReader.ReadPayload(stream, file, entry);
                    img = HeyexChunks.ParseImage(payload, entry.Slice, entry.Ind);
                }
                catch (HeyexFormatException ex)
                {
                    Warn(warnings, fileLabel, ex);
                    continue;
                }

                // The first 8-bit gray localizer becomes the pool localizer; any later localizer,
                // or a localizer of another kind, goes to Others.
                if (img.IsLocalizer && img.Kind == HeyexImageKind.Gray8 && pool.Localizer == null)
                {
                    pool.Localizer = img;
                }
                else if (img.Ind == 1 && img.SliceId >= 0 && !pool.BscansBySlice.ContainsKey(img.SliceId))
                {
                    // Keeps the first Ind-1 frame for each non-negative slice id; a duplicate
                    // slice or a negative id goes to Others.
                    pool.BscansBySlice[img.SliceId] = img;
                }
                else
                {
                    pool.Others.Add(img);
                }
            }
            return pool;
        }

        /// <summary>
        /// Returns the record for entry.Series and creates it from the first entry seen for that
        /// series. Eid prefers the entry's study id over the file number, and Pid is copied from
        /// that first entry even when it is negative.
        /// </summary>
        private static HeyexSeriesMeta Meta(
            SortedDictionary<int, HeyexSeriesMeta> metas, CmDbEntry entry, int eidFromName)
        {
            HeyexSeriesMeta meta;
            if (!metas.TryGetValue(entry.Series, out meta))
            {
                meta = new HeyexSeriesMeta();
                meta.Sid = entry.Series;
                meta.Eid = entry.Study >= 0 ? entry.Study : eidFromName;
                meta.Pid = entry.Patient;
                metas[entry.Series] = meta;
            }
            return meta;
        }

        private static void Warn(List<string> warnings, string fileLabel, HeyexFormatException ex)
        {
            // A null warnings list discards the message.
            if (warnings != null) warnings.Add(fileLabel + ": " + ex.Message);
        }
    }
}
