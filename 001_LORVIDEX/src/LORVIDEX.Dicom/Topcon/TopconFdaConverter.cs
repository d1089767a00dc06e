/*
 * Converts a parsed Topcon fda capture into an OPT DICOM file and, when the capture has a fundus
 * image, a companion OP fundus file. The study and frame-of-reference UIDs are minted once from
 * the fda and source ident and shared by both writer contexts, so both files fall in one study and
 * coordinate frame, while each gets its own series UID. The OPT file is written first, then the OP
 * file is linked to it, and the OPT writer's stats fill the result.
 */
using System;
using FellowOakDicom;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>Converts a Topcon <c>.fda</c> into an OPT DICOM file (plus an optional OP fundus file).</summary>
    public static class TopconFdaConverter
    {
        /// <param name="sourceDatasetIdent">Base name of the source <c>.fda</c>; the study,
        /// frame of reference and series UIDs are minted from it together with <paramref name="fda"/>.</param>
        public static TopconConversionResult Convert(
            FdaFile fda,
            TopconPatientIdentity identity,
            OptExportOptions options,
            IFrameDecoder decoder,
            IFrameEncoder encoder,
            string sourceDatasetIdent,
            string stationName)
        {
            if (fda == null)      throw new ArgumentNullException(nameof(fda));
            if (identity == null) throw new ArgumentNullException(nameof(identity));
            // A null options falls back to the default, and that default is then validated like
            // any caller-supplied options.
            options = options ?? OptExportOptions.Default;
            if (decoder == null) throw new ArgumentNullException(nameof(decoder));
            // Reject invalid options before any bytes are produced.
            options.Validate();

            string studyUid = TopconDicomUids.StudyInstanceUid(fda, sourceDatasetIdent);
            string forUid   = TopconDicomUids.FrameOfReferenceUid(fda, sourceDatasetIdent);
            // A missing capture leaves the study date-time null for both files.
            DateTime? studyDateTime = fda.Capture?.CaptureLocal;

            var optCtx = new TopconStudyContext
            {
                StudyInstanceUid = studyUid,
                FrameOfReferenceUid = forUid,
                SeriesInstanceUid = TopconDicomUids.OptSeriesInstanceUid(fda, sourceDatasetIdent),
                StationName = stationName,
                SourceDatasetIdent = sourceDatasetIdent,
                StudyDateTime = studyDateTime
            };
            OptDicomWriter.WriteStats stats;
            // The stats give the result its frame count, transfer syntax UID and encoded byte
            // count.
            DicomFile opt = OptDicomWriter.Write(fda, identity, options, decoder, encoder, optCtx, out stats);

            DicomFile opFundus = null;
            if (fda.Fundus != null)
            {
                var opCtx = new TopconStudyContext
                {
                    StudyInstanceUid = studyUid,
                    FrameOfReferenceUid = forUid,
                    SeriesInstanceUid = TopconDicomUids.OpSeriesInstanceUid(fda, sourceDatasetIdent),
                    StationName = stationName,
                    SourceDatasetIdent = sourceDatasetIdent,
                    StudyDateTime = studyDateTime
                };
                // The OP writer can return null, in which case no linking is done and OpFundus
                // stays null.
                opFundus = OpFundusDicomWriter.Write(fda, identity, decoder, opCtx);
                if (opFundus != null)
                    FrameLocationLinker.Link(opt, opFundus, fda);
            }

            // OpFundus is null when the fda has no fundus or the OP writer returned none.
            return new TopconConversionResult
            {
                Opt = opt,
                OpFundus = opFundus,
                StudyInstanceUid = studyUid,
                FrameOfReferenceUid = forUid,
                FrameCount = stats.FrameCount,
                OptTransferSyntaxUid = stats.TransferSyntax.UID.UID,
                OptEncodedBytes = stats.EncodedBytes,
            };
        }

    }
}
