using System;
using System.Globalization;
using FellowOakDicom;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>
    /// The cross-link between an OPT and its fundus: the OP is mapped into the OPT by
    /// OphthalmicFrameLocationSequence, and each points at the other by ReferencedSeriesSequence
    /// and SourceImageSequence.
    /// </summary>
    public static class FrameLocationLinker
    {
        /// <summary>DCM 121311 Localizer — the purpose of a reference.</summary>
        public const string LocalizerCodeValue   = "121311";
        public const string LocalizerCodeMeaning = "Localizer";

        /// <summary>
        /// Record the OPT↔fundus references on both instances and, when a fundus bounding box is
        /// known, map every OPT frame onto the fundus.
        /// </summary>
        public static void Link(FellowOakDicom.DicomFile opt, FellowOakDicom.DicomFile op, FdaFile fda)
        {
            if (opt == null) throw new ArgumentNullException("opt");
            if (op == null) throw new ArgumentNullException("op");
            if (fda == null) throw new ArgumentNullException("fda");

            var optDs = opt.Dataset;
            var fundusDs = op.Dataset;

            string fundusSop, fundusClass;
            LinkReferences(optDs, fundusDs, out fundusClass, out fundusSop);

            var box = TopconDicomCommon.FundusBoundingBox(fda);
            if (box == null) return;

            float left = box[1], right = box[3], top = box[0], bottom = box[2];

            // Record what the mapping was built from, on both instances — cheap, and it makes a
            // mis-registered scan diagnosable from the headers alone.
            var note = "OCT bbox: [" + box[0].ToString(CultureInfo.InvariantCulture) + "," +
                       box[1].ToString(CultureInfo.InvariantCulture) + "," +
                       box[2].ToString(CultureInfo.InvariantCulture) + "," +
                       box[3].ToString(CultureInfo.InvariantCulture) + "]";
            AppendComment(optDs, note);
            AppendComment(fundusDs, note);

            DicomSequence frames;
            if (!optDs.TryGetSequence(DicomTag.PerFrameFunctionalGroupsSequence, out frames)
                || frames.Items.Count == 0)
                return;

            int count = frames.Items.Count;
            for (int i = 0; i < count; i++)
            {
                // Frame i of N maps to a line on the OP at the same fraction; a single frame sits
                // in the middle.
                double fraction = count > 1 ? (double)i / (count - 1) : 0.5;
                float u = (float)(left + fraction * (right - left));

                var location = new DicomDataset();
                location.AddOrUpdate(DicomTag.ReferencedSOPClassUID, fundusClass);
                location.AddOrUpdate(DicomTag.ReferencedSOPInstanceUID, fundusSop);
                location.AddOrUpdate(DicomTag.ReferenceCoordinates, u, top, u, bottom);
                location.AddOrUpdate(DicomTag.OphthalmicImageOrientation, "LINEAR");

                frames.Items[i].AddOrUpdate(new DicomSequence(
                    DicomTag.OphthalmicFrameLocationSequence, location));
            }
        }

        /// <summary>
        /// Write the OPT↔fundus reference sequences on both sides, and return the fundus's SOP
        /// class and instance UIDs.
        /// </summary>
        internal static void LinkReferences(DicomDataset optDs, DicomDataset opDs,
                                            out string opClass, out string opSop)
        {
            var optSop = optDs.GetSingleValue<string>(DicomTag.SOPInstanceUID);
            var optClass = optDs.GetSingleValue<string>(DicomTag.SOPClassUID);
            var optSeries = optDs.GetSingleValue<string>(DicomTag.SeriesInstanceUID);

            opClass = opDs.GetSingleValue<string>(DicomTag.SOPClassUID);
            opSop = opDs.GetSingleValue<string>(DicomTag.SOPInstanceUID);
            var opSeries = opDs.GetSingleValue<string>(DicomTag.SeriesInstanceUID);

            // OPT → OP.
            var refSeries = new DicomDataset();
            refSeries.AddOrUpdate(DicomTag.SeriesInstanceUID, opSeries);
            refSeries.AddOrUpdate(new DicomSequence(DicomTag.ReferencedInstanceSequence,
                Reference(opClass, opSop, withPurpose: false)));
            optDs.AddOrUpdate(new DicomSequence(DicomTag.ReferencedSeriesSequence, refSeries));
            optDs.AddOrUpdate(new DicomSequence(DicomTag.SourceImageSequence,
                Reference(opClass, opSop, withPurpose: true)));

            // OP → OPT.
            var opRefSeries = new DicomDataset();
            opRefSeries.AddOrUpdate(DicomTag.SeriesInstanceUID, optSeries);
            opRefSeries.AddOrUpdate(new DicomSequence(DicomTag.ReferencedInstanceSequence,
                Reference(optClass, optSop, withPurpose: false)));
            opDs.AddOrUpdate(new DicomSequence(DicomTag.ReferencedSeriesSequence, opRefSeries));
            opDs.AddOrUpdate(new DicomSequence(DicomTag.SourceImageSequence,
                Reference(optClass, optSop, withPurpose: true)));

            // And in the OPT's shared functional groups, which is where a viewer looks for the image
            // a frame location's coordinates are measured in.
            DicomSequence shared;
            if (!optDs.TryGetSequence(DicomTag.SharedFunctionalGroupsSequence, out shared)
                || shared.Items.Count == 0)
            {
                shared = new DicomSequence(DicomTag.SharedFunctionalGroupsSequence, new DicomDataset());
                optDs.AddOrUpdate(shared);
            }
            shared.Items[0].AddOrUpdate(new DicomSequence(DicomTag.ReferencedImageSequence,
                Reference(opClass, opSop, withPurpose: true)));
        }

        internal static DicomDataset Reference(string sopClass, string sopInstance, bool withPurpose)
        {
            var item = new DicomDataset();
            item.AddOrUpdate(DicomTag.ReferencedSOPClassUID, sopClass);
            item.AddOrUpdate(DicomTag.ReferencedSOPInstanceUID, sopInstance);
            if (withPurpose)
                TopconDicomCommon.AddCode(item, DicomTag.PurposeOfReferenceCodeSequence,
                    LocalizerCodeValue, "DCM", LocalizerCodeMeaning);
            return item;
        }

        private static void AppendComment(DicomDataset ds, string comment)
        {
            string existing = ds.GetSingleValueOrDefault<string>(DicomTag.ImageComments, "") ?? "";
            existing = existing.Trim();
            ds.AddOrUpdate(DicomTag.ImageComments,
                existing.Length == 0 ? comment : existing + " | " + comment);
        }
    }
}
