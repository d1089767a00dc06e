/*
 * Turns the objects of one bundle into DICOM Part-10 files plus a JSON manifest, working in passes
 * over a shared list of per-object entries. First every header is read and hashed. The first
 * readable object then fixes the patient, study and frame-of-reference UIDs, and each object is
 * planned or skipped, with its series and SOP UIDs minted. After that come the writers and the
 * analysis sidecars. Each entry carries a report that later passes update, so a failure in one
 * object is recorded there rather than thrown. Output appears under its final name only by
 * renaming a partial file.
 */
using LORVIDEX.Core.Zenlelio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace LORVIDEX.Dicom.Zenlelio;

/// <summary>
/// Converts one bundle (one visit) into Part-10 files.
///
/// The OCT objects are written first so that the fundus photo can reference
/// them and an en-face map can name its source cube; the segmentation and
/// analysis sidecars are derived from the structural cube afterwards, and a
/// manifest records the outcome of every object.
/// </summary>
public static class CirrusDicomConverter
{
    /// <summary>
    /// Appended to the frame-of-reference UID to name the manifest written at the end of Convert.
    /// </summary>
    public const string ManifestSuffix = ".cirrus-manifest.json";

    /// <summary>
    /// Returns a result whose per-object reports and flags describe what happened. Argument errors,
    /// folder creation failures and cancellation throw, while most per-object read and write
    /// failures are recorded instead.
    /// </summary>
    public static CirrusConversionResult Convert(
        CirrusAcquisition acquisition,
        string outputFolder,
        CirrusExportOptions? options,
        CancellationToken cancellationToken)
    {
        if (acquisition is null) throw new ArgumentNullException(nameof(acquisition));
        if (string.IsNullOrEmpty(outputFolder)) throw new ArgumentNullException(nameof(outputFolder));
        options ??= CirrusExportOptions.Default;
        // Options are validated before any file is touched, so an invalid option set fails before
        // output is created.
        options.Validate();

        Directory.CreateDirectory(outputFolder);         // I/O failures surface to the caller
        long started = Stopwatch.GetTimestamp();
        var result = new CirrusConversionResult();

        // ---- 1. Read every object's header once --------------------------
        var entries = new List<Entry>();
        foreach (CirrusObject o in acquisition.Objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Bundle order is kept in this list, and every later "first planned of a role" search
            // depends on that order.
            entries.Add(ReadEntry(o));
        }

        // ---- 2. Patient/study identity ------------------------------------
        Entry? anchor = null;
        // The anchor is the first entry whose header could be read, even if that object is skipped
        // later, so identity never comes from an unreadable object.
        foreach (var e in entries) if (e.Facts is not null) { anchor = e; break; }

        if (anchor is null)
        {
            // With no readable header there is nothing to identify, so every report, each already
            // marked failed by ReadEntry, is returned with a single flag and no manifest.
            foreach (var e in entries) result.Objects.Add(e.Report);
            result.Flags.Add("acquisition:no-readable-header");
            result.ElapsedMs = Ms(started);
            return result;
        }
        // The anchor's facts are non-null here, since the search above only picks entries with
        // facts.
        CirrusObject anchorObject = anchor.Facts!.Object;
        string patientKey = CirrusDicomUids.PatientKey(
            anchorObject.PatientId, anchorObject.PatientName, anchorObject.PatientBirthDate);
        string studyUid = CirrusDicomUids.StudyInstanceUid(
            anchorObject.StudyInstanceUid, patientKey, CirrusDicomCommon.AcquisitionDay(anchorObject));
        // This one UID is shared as the frame of reference of every OPT and as the manifest's base
        // name.
        string fundusRefUid = CirrusDicomUids.FrameOfReferenceUid(anchorObject.SeriesInstanceUid, patientKey);
        result.StudyInstanceUid = studyUid;

        // ---- 3. Decide what to convert and which UIDs to mint -------------
        foreach (var e in entries)
        {
            if (e.Facts is null) continue;
            CirrusRole role = e.Facts.Role;
            CirrusObject o = e.Facts.Object;
            // Skipped objects keep Planned false, so every later pass and every FindPlanned call
            // ignores them.
            CirrusConvertReason skip = SkipReason(role, o, options);
            if (skip != CirrusConvertReason.None)
            {
                e.Report.Outcome = CirrusObjectOutcome.Skipped;
                e.Report.Reason = skip;
                continue;
            }
            e.Planned = true;
            e.IsOpt = o.Kind == CirrusSopKind.OctFrames;
            if (e.IsOpt)
            {
                e.SeriesUid = CirrusDicomUids.OptSeriesInstanceUid(o.SeriesInstanceUid, o.SopInstanceUid, patientKey);
                // The tag string depends on the OCT pixel mode and is one of the inputs to the
                // minted SOP UID, next to the source UID and the file hash.
                e.SopUid = CirrusDicomUids.SopInstanceUid(o.SopInstanceUid, e.Facts.FileSha256,
                    options.OctPixelMode == CirrusOctPixelMode.PreservePlane ? "opt-transpose-lossless" : "opt-passthrough");
            }
            else
            {
                e.SeriesUid = CirrusDicomUids.OpSeriesInstanceUid(o.SeriesInstanceUid, o.SopInstanceUid, patientKey);
                // For photos the tag depends on whether the role is stored rotated, so the upright
                // conversion and a pass-through feed different inputs into the UID.
                e.SopUid = CirrusDicomUids.SopInstanceUid(o.SopInstanceUid, e.Facts.FileSha256,
                    CirrusOpWriter.IsStoredRotated(role) ? "op-upright-lossless" : "op-passthrough");
            }
        }

        // An LSO fundus is preferred; a plain fundus image is used only when no LSO fundus is
        // planned.
        Entry? fundus = FindPlanned(entries, CirrusRole.LsoFundus) ?? FindPlanned(entries, CirrusRole.FundusImage);
        CirrusPreparedPhoto? fundusPixels = null;
        if (fundus is not null)
        {
            // The fundus pixels are decoded up front because the LSO geometry and the dark and dim
            // checks below are needed before any OPT is planned.
            fundusPixels = PreparePhoto(fundus, cancellationToken);
        }
        CirrusLsoGeometry? lso = null;
        CirrusInstanceRef? fundusInstance = null;
        if (fundusPixels is not null)
        {
            // FromFacts may return null, in which case frame-location planning runs without fundus
            // geometry.
            lso = CirrusLsoGeometry.FromFacts(fundus!.Facts!);
            if (lso is not null) lso.IsDark = fundusPixels.IsDark;
            // The reference is built from UIDs minted during planning, before the fundus file
            // exists, so OPTs written next can point at it even if its write later fails.
            fundusInstance = new CirrusInstanceRef("1.2.840.10008.5.1.4.1.1.77.1.5.1", fundus!.SopUid!, fundus.SeriesUid!);
            if (fundusPixels.IsDark) result.Flags.Add("fundus:dark-image:no-lines");
            if (fundusPixels.DimWindowLow is not null) result.Flags.Add("fundus:dim-image:display-window");
        }

        // ---- 4. OPTs -------------------------------------------------------
        // The structural cube is the primary cube, unless the scan codes show an
        // angio pair whose adjacent cube carries the structure.
        Entry? primaryCube = FindPlanned(entries, CirrusRole.Cube);
        Entry? adjacentCube = FindPlanned(entries, CirrusRole.AngioCube);
        Entry? structural = primaryCube;
        // Only this exact pair of scan codes swaps the structural cube to the angio cube; any
        // other combination keeps the primary cube.
        if (primaryCube is not null && adjacentCube is not null &&
            primaryCube.Facts!.ScanCode == "15" && adjacentCube.Facts!.ScanCode == "6")
        {
            structural = adjacentCube;
            result.Flags.Add("angio:structural-cube-by-scan-code");
        }
        CirrusObject? structuralObject = structural is null ? null : structural.Facts!.Object;
        // The structural cube's tracking value becomes the fallback for every OPT whose own
        // tracking is missing.
        double? tracking = structural is not null ? structural.Facts!.Tracking : null;
        CirrusScanPlacement? structuralPlacement = structuralObject is null
            ? null
            : CirrusScanPlacement.FromFacts(structural!.Facts!, tracking, true);

        var optRefs = new List<CirrusInstanceRef>();
        int seriesNumber = 1;
        var confidences = new List<CirrusFrameLocationConfidence>();
        foreach (var e in entries)
        {
            // Only planned OCT objects are written here, and they get the lowest series numbers,
            // since photos continue the same counter afterwards.
            if (!e.Planned || !e.IsOpt) continue;
            cancellationToken.ThrowIfCancellationRequested();
            CirrusObject o = e.Facts!.Object;
            CirrusScanPattern pattern = CirrusFrameLocationLinker.PatternOf(e.Facts.Role, o, structuralObject);
            // Both cube roles are flagged for reversed stored order, which affects both their
            // placement and the writer request.
            bool reverseOrder = e.Facts.Role == CirrusRole.Cube || e.Facts.Role == CirrusRole.AngioCube;
            var placement = CirrusScanPlacement.FromFacts(e.Facts, e.Facts.Tracking ?? tracking, reverseOrder);
            // The square-cube flag is added at most once, however many cubes lack slice spacing.
            if (placement.HeightFromWidth && !result.Flags.Contains("cube:slice-spacing-missing:square-cube-rule"))
                result.Flags.Add("cube:slice-spacing-missing:square-cube-rule");
            // The variant is set either by the protocol code, compared after trimming and ignoring
            // case, or by an HD line pair whose structural cube does not have 512 rows.
            bool hdVariant = string.Equals((o.ProtocolCodeValue ?? string.Empty).Trim(), "SD-S51", StringComparison.OrdinalIgnoreCase) ||
                (pattern == CirrusScanPattern.HdLinePair && structuralObject is not null && structuralObject.Rows != 512);
            CirrusFrameLocationPlan frameLocations = CirrusFrameLocationLinker.Plan(pattern, o.ProtocolCodeMeaning,
                placement, structuralPlacement, lso, hdVariant);

            var request = new CirrusOptRequest
            {
                Facts = e.Facts,
                StudyInstanceUid = studyUid,
                SeriesInstanceUid = e.SeriesUid!,
                FrameOfReferenceUid = fundusRefUid,
                SopInstanceUid = e.SopUid!,
                SeriesNumber = seriesNumber++,
                SeriesDescription = SeriesDescription(e.Facts.Role, o),
                ReverseStoredOrder = reverseOrder,
                SliceSpacingMm = placement.HeightFromWidth && o.Frames > 1 ? placement.HeightMm / (o.Frames - 1) : 0,
                Fundus = fundusInstance,
                FrameLocations = frameLocations,
                Options = options,
            };

            CirrusWriteStats? stats = WriteOpt(e, request, outputFolder, cancellationToken);
            // A null result means WriteOpt has already recorded the failure, so the object is left
            // out of the fundus's OPT references.
            if (stats is null) continue;
            optRefs.Add(new CirrusInstanceRef("1.2.840.10008.5.1.4.1.1.77.1.5.4", e.SopUid!, e.SeriesUid!));
            // A confidence is reported only when frame locations were actually written; otherwise
            // it is None and the note gives the planner's reason or "disabled".
            e.Report.FrameLocation = stats.FrameLocationsWritten ? frameLocations.Confidence : CirrusFrameLocationConfidence.None;
            e.Report.FrameLocationNote = stats.FrameLocationsWritten
                ? frameLocations.Reason + " (geometry.md 2026-10-03)"
                : options.WriteFrameLocations ? frameLocations.Reason : "disabled";
            confidences.Add(e.Report.FrameLocation);
        }
        // A single approximate placement among the written OPTs is enough to raise the
        // acquisition-level flag.
        if (confidences.Contains(CirrusFrameLocationConfidence.Approximate))
            result.Flags.Add("frame-location:approximate");

        // ---- 5. Photos, the en-face, and report-only families --------------
        foreach (var e in entries)
        {
            // This second pass handles every planned non-OCT object, after all OPT writes have
            // finished.
            if (!e.Planned || e.IsOpt) continue;
            cancellationToken.ThrowIfCancellationRequested();
            // The fundus reuses the pixels decoded earlier instead of reading its file twice. A
            // null here means preparation failed and its report already says why.
            CirrusPreparedPhoto? px = ReferenceEquals(e, fundus) ? fundusPixels : PreparePhoto(e, cancellationToken);
            if (px is null) continue;

            var request = new CirrusOpRequest
            {
                Facts = e.Facts!,
                StudyInstanceUid = studyUid,
                SeriesInstanceUid = e.SeriesUid!,
                SopInstanceUid = e.SopUid!,
                SeriesNumber = seriesNumber++,
                SeriesDescription = SeriesDescription(e.Facts!.Role, e.Facts.Object),
                Options = options,
            };
            if (ReferenceEquals(e, fundus))
            {
                // Only OPTs that were written successfully are in this list, so the fundus never
                // references a failed OPT.
                request.ReferencedOpts.AddRange(optRefs);
            }
            if (e.Facts.Role == CirrusRole.EnFace)
            {
                try
                {
                    // The en-face link can only see cube outcomes because OPTs were written first.
                    // A failure in linking is reduced to a flag and the map is still written.
                    LinkEnFaceToCube(e, entries, structural, px, request, result);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result.Flags.Add("enface:cube-link-failed:" + ex.GetType().Name);
                }
            }
            WriteOp(e, request, px, outputFolder, cancellationToken);
        }

        // OPTs carry a reference to the fundus UID minted in planning; if the fundus was then not
        // written, those references point at nothing, which is flagged.
        if (fundusInstance is not null && fundus!.Report.Outcome != CirrusObjectOutcome.Written && optRefs.Count > 0)
            result.Flags.Add("fundus:failed:opt-references-dangling");

        // ---- 6. Zenlelio analysis -> derived sidecars --------------------------
        IReadOnlyList<CirrusObject> surfaceAnalyses = CirrusBundleBuilder.SurfaceAnalysesFor(acquisition);
        // The difference is reported as a count; for example, 3 analyses of which 2 belong to this
        // cube give a suffix of 1.
        if (surfaceAnalyses.Count < acquisition.Analyses.Count)
            result.Flags.Add("analysis:montage-other-cube-skipped:" +
                (acquisition.Analyses.Count - surfaceAnalyses.Count).ToString(CultureInfo.InvariantCulture));
        // Sidecars are derived from the structural cube's written output, so they are built only
        // when that cube reached the Written outcome.
        if (options.WriteAnalysisSidecars && structural is not null &&
            structural.Report.Outcome == CirrusObjectOutcome.Written && surfaceAnalyses.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            WriteSidecars(surfaceAnalyses, structural, fundus, outputFolder, result);
        }

        // Reports are collected in bundle order after every pass, so they reflect final outcomes.
        foreach (var e in entries) result.Objects.Add(e.Report);
        result.ElapsedMs = Ms(started);

        try
        {
            string manifestName = fundusRefUid + ManifestSuffix;
            // Only an IOException here is turned into a flag; the DICOM files are already in place
            // by this point.
            WriteAllBytes(Path.Combine(outputFolder, manifestName),
                System.Text.Encoding.UTF8.GetBytes(result.ToManifestJson()));
        }
        catch (IOException)
        {
            // The manifest is derived; its absence never invalidates the DICOM.
            result.Flags.Add("manifest:write-failed");
        }
        return result;
    }

    // --- planning helpers ------------------------------------------------------

    private sealed class Entry
    {
        /// <summary>
        /// The bundle object as listed, kept even when its header cannot be read.
        /// </summary>
        public CirrusObject BundleObject = null!;
        /// <summary>
        /// Null when the header could not be read; every later pass skips such entries.
        /// </summary>
        public CirrusSourceFacts? Facts;
        /// <summary>
        /// Created in ReadEntry for every object and updated by each later pass; the manifest lists
        /// these.
        /// </summary>
        public CirrusObjectReport Report = null!;
        /// <summary>
        /// Set only when the object passed SkipReason; Facts is then guaranteed non-null.
        /// </summary>
        public bool Planned;
        /// <summary>
        /// Chooses the OPT writer and UID scheme instead of the photo path.
        /// </summary>
        public bool IsOpt;
        /// <summary>
        /// Minted during planning; null for unplanned entries.
        /// </summary>
        public string? SeriesUid;
        public string? SopUid;
        /// <summary>
        /// Filled by ReadOnlyFrame with the length of the photo's single encoded frame.
        /// </summary>
        public long SourceEncodedBytes;
    }

    static Entry ReadEntry(CirrusObject bundleObject)
    {
        // The report is filled from bundle metadata first, so an object whose file cannot be
        // opened still appears in the manifest with its size and shape.
        var entry = new Entry
        {
            BundleObject = bundleObject,
            Report = new CirrusObjectReport
            {
                SourceFilePrefix = Prefix(bundleObject.Path),
                Role = bundleObject.Role.ToString(),
                Kind = bundleObject.Kind.ToString(),
                Rows = bundleObject.Rows,
                Columns = bundleObject.Columns,
                Frames = bundleObject.Frames,
                SourceBytes = bundleObject.FileLength,
            },
        };
        try
        {
            using FileStream stream = Open(bundleObject.Path);
            // The file hash is computed from the same open stream before the header is parsed and
            // feeds the SOP UID minting.
            string sha256 = CirrusDicomCommon.Sha256Hex(stream);
            CirrusReadResult read = CirrusArchiveReader.ReadHeader(stream, bundleObject.Path,
                new CirrusReadOptions { KeepDataset = true });
            if (read.Object is null)
            {
                // The reader's failure code and detail are kept in the report; the entry is
                // returned with null facts.
                Fail(entry.Report, CirrusConvertReason.HeaderUnreadable, read.Failure.ToString() + " " + read.Detail);
                return entry;
            }
            entry.Facts = CirrusSourceFacts.From(read.Object, bundleObject.Role, sha256);
            // The size from the header read replaces the bundle's listed length.
            entry.Report.SourceBytes = read.Object.FileLength;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Fail(entry.Report, CirrusConvertReason.IoError, "open: " + ex.GetType().Name); }
        return entry;
    }

    static CirrusConvertReason SkipReason(CirrusRole role, CirrusObject o, CirrusExportOptions options)
    {
        switch (role)
        {
            // Role checks come first, so an unknown or non-uploaded role is reported as such even
            // when its payload is also a stub.
            case CirrusRole.Unknown:
                return CirrusConvertReason.UnknownRole;
            case CirrusRole.RawLinePair:
                if (!options.IncludeRawLinePairs) return CirrusConvertReason.RawLinePairsDisabled;
                // With raw line pairs enabled, the role falls through to the payload checks below
                // like any other.
                break;
            case CirrusRole.MlinSm:
            case CirrusRole.Checksum:
            case CirrusRole.VolumetricOverlay:
                return CirrusConvertReason.NotUploadedRole;
        }
        // A stub skipped here gets the Skipped outcome, unlike the Stub outcome that Fail gives
        // the same reason.
        if (o.IsStub) return CirrusConvertReason.StubPayload;
        if (!o.HasPixelData) return CirrusConvertReason.NoPixelData;
        return CirrusConvertReason.None;
    }

    static Entry? FindPlanned(List<Entry> entries, CirrusRole role)
    {
        foreach (var e in entries)
        {
            // The first planned entry in bundle order wins when several share a role; Facts is
            // safe because Planned implies it was read.
            if (e.Planned && e.Facts!.Role == role) return e;
        }
        return null;
    }

    /// <summary>
    /// Finds the OCT cube an en-face map was derived from: the structural cube
    /// first, then any planned cube whose geometry matches the map. A written
    /// match becomes the map's source reference; with no match no cube
    /// reference and no spacing is invented.
    /// </summary>
    static void LinkEnFaceToCube(
        Entry enFace,
        List<Entry> entries,
        Entry? structural,
        CirrusPreparedPhoto pixels,
        CirrusOpRequest request,
        CirrusConversionResult result)
    {
        CirrusObject eo = enFace.Facts!.Object;
        Entry? source = null;
        // The structural cube goes first so it wins over other matching cubes; it may appear twice
        // in the list, which only repeats a check.
        var candidates = new List<Entry?> { structural };
        candidates.AddRange(entries);
        foreach (Entry? candidate in candidates)
        {
            if (candidate is null || !candidate.Planned || !candidate.IsOpt) continue;
            if (candidate.Facts!.Role != CirrusRole.Cube &&
                candidate.Facts!.Role != CirrusRole.AngioCube) continue;
            CirrusObject co = candidate.Facts!.Object;
            // One en-face row per cube frame, one en-face column per cube row.
            if (co.Frames != eo.Rows || co.Rows != eo.Columns) continue;
            source = candidate;
            break;
        }
        // A match that failed to write gives no source reference, but it can still supply spacing
        // below.
        if (source is not null && source.Report.Outcome == CirrusObjectOutcome.Written)
        {
            request.SourceOpt = new CirrusInstanceRef(
                "1.2.840.10008.5.1.4.1.1.77.1.5.4", source.SopUid!, source.SeriesUid!);
        }

        // Spacing already present wins; otherwise take it from the matched cube.
        if (pixels.RowSpacingMm > 0 && pixels.ColumnSpacingMm > 0) return;
        if (source is not null &&
            CirrusOpWriter.TryEnFaceSpacingFromCube(eo, source.Facts!,
                out double rowMm, out double columnMm))
        {
            pixels.RowSpacingMm = rowMm;
            pixels.ColumnSpacingMm = columnMm;
            pixels.SpacingFromCube = true;
            // Each spacing flag is added at most once per acquisition, even with several en-face
            // maps.
            if (!result.Flags.Contains("enface:pixel-spacing-from-cube"))
                result.Flags.Add("enface:pixel-spacing-from-cube");
        }
        else if (!result.Flags.Contains("enface:pixel-spacing-missing:no-matching-cube"))
        {
            result.Flags.Add("enface:pixel-spacing-missing:no-matching-cube");
        }
    }

    static CirrusPreparedPhoto? PreparePhoto(Entry e, CancellationToken cancellationToken)
    {
        // Cancellation is checked before opening the file and is the only exception type that
        // leaves this method.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using FileStream stream = Open(e.Facts!.Object.Path);
            byte[] codestream = ReadOnlyFrame(stream, e.Facts.Object, e);
            // Any other failure is recorded in the entry's report with a reason, and null tells
            // the caller to skip writing.
            return CirrusOpWriter.Prepare(e.Facts, codestream);
        }
        catch (CirrusConvertException ex) { Fail(e.Report, ex.Reason, ex.Detail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Fail(e.Report, CirrusConvertReason.IoError, ex.GetType().Name); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { Fail(e.Report, CirrusConvertReason.InternalError, ex.GetType().Name); }
        return null;
    }

    // --- writing ---------------------------------------------------------------

    static byte[] ReadOnlyFrame(Stream stream, CirrusObject o, Entry e)
    {
        CirrusFrameLocations located = CirrusArchiveReader.LocateFrames(stream, o);
        // A photo must have exactly one encoded frame. A successful locate with zero or several
        // fragments is an unsupported layout, while a failed locate is refused as a layout
        // pathology.
        if (!located.Success || located.Locations.Count != 1)
        {
            throw new CirrusConvertException(
                located.Success ? CirrusConvertReason.LayoutUnsupported : CirrusConvertReason.LayoutPathologyRefused,
                located.Success ? "photo has " + located.Locations.Count.ToString() + " fragments"
                                : located.Failure.ToString() + " " + located.Detail);
        }
        e.SourceEncodedBytes = located.Locations[0].Length;
        // The single location's length is stored on the entry before the frame is read.
        return Codestream(CirrusArchiveReader.ReadFrame(stream, located.Locations[0]));
    }

    static byte[] Codestream(CirrusFrame? frame)
    {
        if (frame is null || !frame.Success)
        {
            throw new CirrusConvertException(
                CirrusConvertReason.FrameUnreadable,
                "frame " + (frame is null ? -1 : frame.Index).ToString() + ": " +
                (frame is null ? "missing" : frame.Status.ToString() + " " + frame.Detail));
        }
        return frame.GetCodestream();
    }

    static CirrusWriteStats? WriteOpt(
        Entry e, CirrusOptRequest request, string outputFolder, CancellationToken cancellationToken)
    {
        string fileName = e.SopUid + ".dcm";
        string finalPath = Path.Combine(outputFolder, fileName);
        // Output is written under a partial name and renamed only after the writer finishes, so a
        // final-named file is always complete.
        string partialPath = finalPath + ".partial";
        long started = Stopwatch.GetTimestamp();
        try
        {
            // Codestreams are pulled one frame at a time from the open source file.
            using (FileStream source = Open(e.Facts!.Object.Path))
            {
                // The source stream stays open for the whole write because the frame source below
                // reads each codestream from it lazily by index.
                CirrusFrameLocations located = CirrusArchiveReader.LocateFrames(source, e.Facts.Object);
                if (!located.Success)
                    throw new CirrusConvertException(
                        CirrusConvertReason.LayoutPathologyRefused,
                        located.Failure.ToString() + " " + located.Detail);
                // The encoded frame count must equal the header's frame count; for example, a
                // header of 128 frames with 127 located fragments is refused.
                if (located.Locations.Count != e.Facts.Object.Frames)
                    throw new CirrusConvertException(
                        CirrusConvertReason.LayoutUnsupported,
                        "header says " + e.Facts.Object.Frames.ToString() +
                        " frames, pixel data holds " + located.Locations.Count.ToString());

                long sourceBytes = 0;
                // The sum of all fragment lengths is passed to the writer as the source's encoded
                // size.
                foreach (CirrusFrameLocation location in located.Locations) sourceBytes += location.Length;
                request.SourceEncodedBytes = sourceBytes;

                IReadOnlyList<CirrusFrameLocation> locations = located.Locations;
                var frames = new CirrusFrameSource(index =>
                    Codestream(CirrusArchiveReader.ReadFrame(source, locations[index])));
                CirrusWriteStats stats;
                using (var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    stats = CirrusOptWriter.Write(output, request, frames, cancellationToken);
                }
                // The output stream is closed before the rename, which could not move a file still
                // held open with FileShare.None.
                Publish(partialPath, finalPath);
                Written(e, fileName, "1.2.840.10008.5.1.4.1.1.77.1.5.4", stats, started);
                return stats;
            }
        }
        catch (OperationCanceledException) { TryDelete(partialPath); throw; }
        catch (CirrusConvertException ex) { Fail(e.Report, ex.Reason, ex.Detail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Fail(e.Report, CirrusConvertReason.IoError, ex.GetType().Name); }
        catch (Exception ex) { Fail(e.Report, CirrusConvertReason.InternalError, ex.GetType().Name); }
        TryDelete(partialPath);
        // The report's elapsed time is set on failure here; Written sets it on success.
        e.Report.ElapsedMs = Ms(started);
        return null;
    }

    static void WriteOp(Entry e, CirrusOpRequest request, CirrusPreparedPhoto pixels, string outputFolder, CancellationToken cancellationToken)
    {
        string fileName = e.SopUid + ".dcm";
        string finalPath = Path.Combine(outputFolder, fileName);
        string partialPath = finalPath + ".partial";
        long started = Stopwatch.GetTimestamp();
        try
        {
            CirrusWriteStats stats;
            using (var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                // The photo writer takes no cancellation token, so cancellation is checked after
                // it returns.
                stats = CirrusOpWriter.Write(output, request, pixels);
            }
            // A cancellation here still prevents the rename, so no final file appears for a
            // cancelled photo.
            cancellationToken.ThrowIfCancellationRequested();
            Publish(partialPath, finalPath);
            Written(e, fileName, "1.2.840.10008.5.1.4.1.1.77.1.5.1", stats, started);
            // The note reuses the frame-location field to say whether the stored image was rotated
            // upright or passed through unchanged.
            e.Report.FrameLocationNote = pixels.RotatedUpright
                ? "stored image rotated 90 degrees clockwise to the normal fundus view"
                : "device codestream passed through";
            return;
        }
        catch (OperationCanceledException) { TryDelete(partialPath); throw; }
        catch (CirrusConvertException ex) { Fail(e.Report, ex.Reason, ex.Detail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Fail(e.Report, CirrusConvertReason.IoError, ex.GetType().Name); }
        catch (Exception ex) { Fail(e.Report, CirrusConvertReason.InternalError, ex.GetType().Name); }
        TryDelete(partialPath);
    }

    static void WriteSidecars(
        IReadOnlyList<CirrusObject> analyses, Entry structural, Entry? fundus,
        string outputFolder, CirrusConversionResult result)
    {
        CirrusObject so = structural.Facts!.Object;
        try
        {
            var inputs = new List<CirrusAnalysisInput>();
            foreach (CirrusObject a in analyses)
            {
                using FileStream stream = Open(a.Path);
                // The structural cube's frame and row counts are passed as the analysis
                // dimensions.
                CirrusAnalysis read = CirrusAnalysisReader.Read(stream, a.Path, so.Frames, so.Rows);
                // An unreadable analysis is flagged with its file prefix and skipped, while the
                // others are still used.
                if (read.Object is null) { result.Flags.Add("analysis:unreadable:" + Prefix(a.Path)); continue; }
                inputs.Add(CirrusAnalysisInput.Load(read, stream));
            }

            // The fundus UID is offered only when the fundus file was written, so the sidecars
            // never name a missing instance.
            string? fundusUid = fundus is not null && fundus.Report.Outcome == CirrusObjectOutcome.Written
                ? fundus.SopUid : null;
            CirrusSegmentationResult plan = CirrusSegmentationExport.Build(
                so, inputs,
                structural.Facts.PixelSpacingColumnMm ?? 0,
                structural.Facts.PixelSpacingRowMm ?? 0,
                structural.SopUid!, fundusUid);

            // The builder's own flags are copied into the acquisition result.
            foreach (string flag in plan.Flags) result.Flags.Add(flag);

            if (plan.Layers is not null)
            {
                // Sidecar names are built from the structural cube's SOP UID, which ties them to
                // that written file.
                string segName = structural.SopUid + ".segmentation.json";
                string binName = structural.SopUid + ".seg.bin";
                WriteAllBytes(Path.Combine(outputFolder, segName),
                    System.Text.Encoding.UTF8.GetBytes(plan.SegmentationJson()));
                WriteAllBytes(Path.Combine(outputFolder, binName), plan.SegmentationBinary());
                result.SidecarFiles.Add(segName);
                result.SidecarFiles.Add(binName);
            }
            if (plan.AnalysisJson is not null)
            {
                string reportName = structural.SopUid + ".zenlelio-analysis.json";
                WriteAllBytes(Path.Combine(outputFolder, reportName),
                    System.Text.Encoding.UTF8.GetBytes(plan.AnalysisJson));
                result.SidecarFiles.Add(reportName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { result.Flags.Add("analysis:io-error:" + ex.GetType().Name); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { result.Flags.Add("analysis:internal-error:" + ex.GetType().Name); }
    }

    static string SeriesDescription(CirrusRole role, CirrusObject o)
    {
        // The protocol text falls back to a fixed default when the object names none.
        string protocol = CirrusDicomCommon.Protocol(o, "CIRRUS OCT");
        switch (role)
        {
            // The primary cube and foveal center use the bare protocol; every other known role
            // gets a suffix that tells its series apart.
            case CirrusRole.Cube: return protocol;
            case CirrusRole.AngioCube: return protocol + " (angio second cube)";
            case CirrusRole.HdLinePair: return protocol + " (HD lines)";
            case CirrusRole.RawLinePair: return protocol + " (raw lines)";
            case CirrusRole.FovealCenter: return protocol;
            case CirrusRole.LsoFundus: return protocol + " (LSO fundus)";
            case CirrusRole.FundusImage: return protocol + " (fundus image)";
            case CirrusRole.EnFace: return protocol + " (en face)";
            default: return protocol;
        }
    }

    // --- small helpers ---------------------------------------------------------

    static void Written(Entry e, string name, string sopClass, CirrusWriteStats stats, long started)
    {
        // Copies the writer's statistics into the report, replacing the header-based shape with
        // what was actually written.
        e.Report.Outcome = CirrusObjectOutcome.Written;
        e.Report.Reason = CirrusConvertReason.None;
        e.Report.OutputFileName = name;
        e.Report.SopClassUid = sopClass;
        e.Report.SopInstanceUid = e.SopUid;
        e.Report.SeriesInstanceUid = e.SeriesUid;
        e.Report.TransferSyntaxUid = stats.TransferSyntaxUid;
        e.Report.Lossy = stats.Lossy;
        e.Report.Frames = stats.Frames;
        e.Report.Rows = stats.Rows;
        e.Report.Columns = stats.Columns;
        e.Report.OutputBytes = stats.BytesWritten;
        e.Report.SourceCodestreamBytes = stats.SourceCodestreamBytes;
        e.Report.DecodeMs = stats.DecodeMs;
        e.Report.EncodeMs = stats.EncodeMs;
        e.Report.ElapsedMs = Ms(started);
    }

    static void Fail(CirrusObjectReport report, CirrusConvertReason reason, string detail)
    {
        // The StubPayload reason gives the Stub outcome, and every other reason gives Failed.
        report.Outcome = reason == CirrusConvertReason.StubPayload
            ? CirrusObjectOutcome.Stub : CirrusObjectOutcome.Failed;
        report.Reason = reason;
        report.Detail = detail;
        // The output name is cleared so a failed object never points at a file.
        report.OutputFileName = null;
    }

    /// <summary>
    /// Sharing read, write and delete lets other processes keep using the source file during
    /// conversion; the buffer is 64 KiB.
    /// </summary>
    static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);

    static void Publish(string partial, string final)
    {
        // File.Move without overwrite throws when the target exists, so an earlier output under
        // the same name is deleted first.
        if (File.Exists(final)) File.Delete(final);
        File.Move(partial, final);
    }

    static void WriteAllBytes(string path, byte[] bytes)
    {
        string partial = path + ".partial";
        // Sidecars and the manifest use the same partial-then-rename step as the DICOM files.
        File.WriteAllBytes(partial, bytes);
        Publish(partial, path);
    }

    static void TryDelete(string path)
    {
        // Cleanup failures are swallowed so they never replace the exception or failure being
        // handled.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static string Prefix(string path)
    {
        // A null path gives an empty prefix. Longer names are cut to 12 characters, so
        // "ABCDEFGHIJKLMNOP.bin" gives "ABCDEFGHIJKL".
        string name = Path.GetFileName(path ?? string.Empty);
        return name.Length <= 12 ? name : name.Substring(0, 12);
    }

    /// <summary>
    /// Converts stopwatch ticks to whole milliseconds. For example, 25,000,000 ticks at a frequency
    /// of 10,000,000 give 2500.
    /// </summary>
    static long Ms(long started) =>
        (Stopwatch.GetTimestamp() - started) * 1000 / Stopwatch.Frequency;
}
