/*
 * Builds one multi-frame DICOM OPT dataset from a HEYEX series whose uf16 B-scans form a complete
 * volume. Write checks its inputs, puts the frames in order through HeyexFrameOrder and maps each
 * image to 8-bit grey through HeyexDisplayMap. It gets pixel and slice spacing from Geometry, then
 * fills the patient, study, series and equipment modules through the shared Heyex and Topcon
 * helpers. It adds the shared and per-frame functional groups and appends the pixel frames in the
 * same order as the per-frame groups. WriteStats reports the frame count, frame size and spacings
 * that were written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Heidelberg;
using LORVIDEX.Dicom.Topcon;

namespace LORVIDEX.Dicom.Heidelberg
{
	public static class HeyexOptWriter
	{
		/// <summary>
		/// Write puts this same UID in SOPClassUID as a literal, so a change here must also be made
		/// there.
		/// </summary>
		public const string SopClassUid = "1.2.840.10008.5.1.4.1.1.77.1.5.4";

		public const string Manufacturer = "Heidelberg Engineering";

		public const string DefaultModelName = "Spectralis OCT";

		public const string StudyDescription = "Spectralis OCT";

		public const string SeriesDescription = "OCT ART Volume";

		/// <summary>
		/// With a width of 256, a centre of 127.5 gives a window from -0.5 to 255.5, which covers
		/// every 8-bit grey value. Write uses this value and the width below as literals.
		/// </summary>
		public const double FullRangeWindowCenter = 127.5;

		public const double FullRangeWindowWidth = 256.0;

		/// <summary>
		/// Same as the overload below, but the statistics are dropped.
		/// </summary>
		public static DicomFile Write(HeyexSeries series, HeyexExportOptions options, HeyexStudyContext ctx)
		{
			WriteStats stats;
			return Write(series, options, ctx, out stats);
		}
		/// <summary>
		/// A null options value is replaced by the defaults. Options and ctx are validated before
		/// any dataset is built. A series without a complete volume raises
		/// InvalidOperationException, so nothing is written.
		/// </summary>
		public static DicomFile Write(HeyexSeries series, HeyexExportOptions options, HeyexStudyContext ctx, out WriteStats stats)
		{
			if (series == null)
			{
				throw new ArgumentNullException("series");
			}
			if (options == null)
			{
				options = HeyexExportOptions.Default;
			}
			if (ctx == null)
			{
				throw new ArgumentNullException("ctx");
			}
			options.Validate();
			ctx.Validate();
			if (!series.HasCompleteVolume)
			{
				throw new InvalidOperationException("Series " + series.Sid + " has no complete uf16 B-scan volume (" + series.Bscans.Count + " rows); nothing to write as OPT.");
			}
			// This order sets both the per-frame groups and the order of the pixel frames, so
			// frame j in the groups is pixel frame j.
			IReadOnlyList<HeyexBscan> frames = HeyexFrameOrder.Frames(series);
			int frameCount = frames.Count;
			List<HeyexImage> images = new List<HeyexImage>(frameCount);
			for (int i = 0; i < frameCount; i++)
			{
				images.Add(frames[i].Image);
			}
			// The mapper returns one byte array per frame, indexed the same way as images. Rows
			// and Columns come from the first image and are declared for every frame.
			byte[][] pixels = HeyexDisplayMap.MapVolume8(images, options.DisplayMap);
			int width = images[0].Width;
			int height = images[0].Height;
			// Geometry reads series.Bscans in their stored order, not the reordered frames list.
			Geometry(series, options, out var scaleXMm, out var scaleYMm, out var sliceSpacingMm);
			DicomDataset dataset = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
			string sopInstanceUid = HeyexDicomUids.NewSopInstanceUid();
			DateTime? exam = series.ExamUtc;
			// The clinic-local exam time feeds the study, series and content timing. The raw UTC
			// value is still used for the offset tag and as the per-frame fallback.
			DateTime? examClinic = HeyexDicomCommon.ToClinicTime(exam, options);
			dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, new string[1] { "ISO_IR 100" });
			dataset.AddOrUpdate(DicomTag.ImageType, new string[2] { "DERIVED", "SECONDARY" });
			dataset.AddOrUpdate(DicomTag.SOPClassUID, new string[1] { "1.2.840.10008.5.1.4.1.1.77.1.5.4" });
			dataset.AddOrUpdate(DicomTag.SOPInstanceUID, new string[1] { sopInstanceUid });
			HeyexDicomCommon.AddPatient(dataset, series.Patient);
			HeyexDicomCommon.AddStudy(dataset, ctx, series, examClinic);
			HeyexDicomCommon.AddSeries(dataset, ctx, "OPT", 1, series.Eye, "OCT ART Volume", examClinic);
			HeyexDicomCommon.AddEquipment(dataset, series, options);
			HeyexDicomCommon.AddProcessingEquipment(dataset, "HEYEX uf16 B-scans mapped to 8-bit grey with the fixed log display curve");
			TopconDicomCommon.AddFrameOfReference(dataset, new TopconStudyContext
			{
				FrameOfReferenceUid = ctx.FrameOfReferenceUid
			});
			TopconDicomCommon.AddSynchronization(dataset);
			HeyexDicomCommon.AddContentTiming(dataset, examClinic, HeyexDicomCommon.OffsetTag(exam, options));
			dataset.AddOrUpdate(DicomTag.InstanceNumber, new string[1] { "1" });
			dataset.AddOrUpdate(DicomTag.AcquisitionNumber, new string[1] { "1" });
			if (series.Eye != null)
			{
				dataset.AddOrUpdate(DicomTag.ImageLaterality, new string[1] { series.Eye });
			}
			dataset.AddOrUpdate(DicomTag.SamplesPerPixel, new ushort[1] { 1 });
			dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, new string[1] { "MONOCHROME2" });
			// The casts to ushort would wrap any dimension above 65535.
			dataset.AddOrUpdate(DicomTag.Rows, new ushort[1] { (ushort)height });
			dataset.AddOrUpdate(DicomTag.Columns, new ushort[1] { (ushort)width });
			dataset.AddOrUpdate(DicomTag.BitsAllocated, new ushort[1] { 8 });
			dataset.AddOrUpdate(DicomTag.BitsStored, new ushort[1] { 8 });
			dataset.AddOrUpdate(DicomTag.HighBit, new ushort[1] { 7 });
			// A single zero element marks the pixels as unsigned.
			dataset.AddOrUpdate(DicomTag.PixelRepresentation, new ushort[1]);
			dataset.AddOrUpdate(DicomTag.BurnedInAnnotation, new string[1] { "NO" });
			dataset.AddOrUpdate(DicomTag.PresentationLUTShape, new string[1] { "IDENTITY" });
			dataset.AddOrUpdate(DicomTag.LossyImageCompression, new string[1] { "00" });
			dataset.AddOrUpdate(DicomTag.WindowCenter, new string[1] { TopconDicomCommon.Ds(127.5) });
			dataset.AddOrUpdate(DicomTag.WindowWidth, new string[1] { TopconDicomCommon.Ds(256.0) });
			TopconDicomCommon.AddCode(dataset, DicomTag.AcquisitionDeviceTypeCodeSequence, "A-00FBE", "SRT", "Optical Coherence Tomography Scanner");
			dataset.AddOrUpdate(new DicomSequence(DicomTag.LightPathFilterTypeStackCodeSequence, Array.Empty<DicomDataset>()));
			dataset.AddOrUpdate(DicomTag.DetectorType, new string[1] { string.Empty });
			// This second fresh UID is shared by the organization item and both index items, which
			// is what links them together.
			string dimensionOrganizationUid = HeyexDicomUids.NewSopInstanceUid();
			DicomDataset dimensionOrganization = new DicomDataset();
			dimensionOrganization.AddOrUpdate(DicomTag.DimensionOrganizationUID, new string[1] { dimensionOrganizationUid });
			dataset.AddOrUpdate(new DicomSequence(DicomTag.DimensionOrganizationSequence, new DicomDataset[1] { dimensionOrganization }));
			DicomDataset stackDimension = new DicomDataset();
			stackDimension.AddOrUpdate(DicomTag.DimensionOrganizationUID, new string[1] { dimensionOrganizationUid });
			// There are two dimensions, stack first and in-stack position second.
			// DimensionIndexValues for each frame must list its values in this order.
			stackDimension.AddOrUpdate(DicomTag.DimensionIndexPointer, new DicomTag[1] { DicomTag.StackID });
			stackDimension.AddOrUpdate(DicomTag.FunctionalGroupPointer, new DicomTag[1] { DicomTag.FrameContentSequence });
			DicomDataset positionDimension = new DicomDataset();
			positionDimension.AddOrUpdate(DicomTag.DimensionOrganizationUID, new string[1] { dimensionOrganizationUid });
			positionDimension.AddOrUpdate(DicomTag.DimensionIndexPointer, new DicomTag[1] { DicomTag.InStackPositionNumber });
			positionDimension.AddOrUpdate(DicomTag.FunctionalGroupPointer, new DicomTag[1] { DicomTag.FrameContentSequence });
			dataset.AddOrUpdate(new DicomSequence(DicomTag.DimensionIndexSequence, new DicomDataset[2] { stackDimension, positionDimension }));
			DicomDataset pixelMeasures = new DicomDataset();
			// PixelSpacing is written as row spacing (Y) then column spacing (X). It is left out
			// if either value is not positive, for example when Geometry found no column count.
			if (scaleXMm > 0.0 && scaleYMm > 0.0)
			{
				pixelMeasures.AddOrUpdate(DicomTag.PixelSpacing, new string[2]
				{
					TopconDicomCommon.Ds(scaleYMm),
					TopconDicomCommon.Ds(scaleXMm)
				});
			}
			// A single B-scan gives a spacing of 0, so SliceThickness is omitted.
			if (sliceSpacingMm > 0.0)
			{
				pixelMeasures.AddOrUpdate(DicomTag.SliceThickness, new string[1] { TopconDicomCommon.Ds(sliceSpacingMm) });
			}
			DicomDataset frameAnatomy = new DicomDataset();
			// ImageLaterality is skipped when the eye is unknown, but FrameLaterality falls back
			// to "U".
			frameAnatomy.AddOrUpdate(DicomTag.FrameLaterality, new string[1] { series.Eye ?? "U" });
			TopconDicomCommon.AddCode(frameAnatomy, DicomTag.AnatomicRegionSequence, "T-AA610", "SRT", "Retina");
			DicomDataset planeOrientation = new DicomDataset();
			// All frames use the same fixed orientation: rows run along x and columns along y.
			planeOrientation.AddOrUpdate(DicomTag.ImageOrientationPatient, new string[6] { "1", "0", "0", "0", "1", "0" });
			DicomDataset sharedGroups = new DicomDataset();
			sharedGroups.AddOrUpdate(new DicomSequence(DicomTag.PixelMeasuresSequence, new DicomDataset[1] { pixelMeasures }));
			sharedGroups.AddOrUpdate(new DicomSequence(DicomTag.FrameAnatomySequence, new DicomDataset[1] { frameAnatomy }));
			sharedGroups.AddOrUpdate(new DicomSequence(DicomTag.PlaneOrientationSequence, new DicomDataset[1] { planeOrientation }));
			dataset.AddOrUpdate(new DicomSequence(DicomTag.SharedFunctionalGroupsSequence, new DicomDataset[1] { sharedGroups }));
			// The helper is called after pixelMeasures is filled, so it sees the spacing values,
			// if any were set.
			TopconDicomCommon.AddTopLevelPixelSpacing(dataset, pixelMeasures);
			TopconDicomCommon.AddOptRequiredModules(dataset);
			DicomDataset[] perFrameGroups = new DicomDataset[frameCount];
			for (int j = 0; j < frameCount; j++)
			{
				HeyexBscan bscan = frames[j];
				// A B-scan without its own acquisition time uses the exam time. If both are
				// missing, no frame date-times are written.
				DateTime? acquisition = HeyexDicomCommon.ToClinicTime(bscan.Meta.AcquisitionUtc ?? exam, options);
				DicomDataset frameContent = new DicomDataset();
				frameContent.AddOrUpdate(DicomTag.StackID, new string[1] { "1" });
				frameContent.AddOrUpdate(DicomTag.InStackPositionNumber, new uint[1] { (uint)(j + 1) });
				// Values are 1-based, so j = 0 gives stack 1, position 1.
				frameContent.AddOrUpdate(DicomTag.DimensionIndexValues, new uint[2] { 1u, (uint)(j + 1) });
				if (acquisition.HasValue)
				{
					frameContent.AddOrUpdate(DicomTag.FrameAcquisitionDateTime, new string[1] { TopconDicomCommon.Dt(acquisition.Value) });
					frameContent.AddOrUpdate(DicomTag.FrameReferenceDateTime, new string[1] { TopconDicomCommon.Dt(acquisition.Value) });
				}
				DicomDataset planePosition = new DicomDataset();
				// The z position grows in steps of the slice spacing. With 0.12 mm, j = 3 is
				// placed at 0.36. With a spacing of 0, every frame sits at 0.
				planePosition.AddOrUpdate(DicomTag.ImagePositionPatient, new string[3]
				{
					"0",
					"0",
					TopconDicomCommon.Ds(j * sliceSpacingMm)
				});
				DicomDataset frameGroups = new DicomDataset();
				frameGroups.AddOrUpdate(new DicomSequence(DicomTag.FrameContentSequence, new DicomDataset[1] { frameContent }));
				frameGroups.AddOrUpdate(new DicomSequence(DicomTag.PlanePositionSequence, new DicomDataset[1] { planePosition }));
				perFrameGroups[j] = frameGroups;
			}
			dataset.AddOrUpdate(new DicomSequence(DicomTag.PerFrameFunctionalGroupsSequence, perFrameGroups));
			// Pixel frames are appended in the same j order used for perFrameGroups above.
			DicomPixelData pixelData = DicomPixelData.Create(dataset, true);
			for (int k = 0; k < frameCount; k++)
			{
				pixelData.AddFrame(new MemoryByteBuffer(pixels[k]));
			}
			// NumberOfFrames is set only after all frames are added, so it matches the pixel data.
			dataset.AddOrUpdate(DicomTag.NumberOfFrames, new string[1] { frameCount.ToString(CultureInfo.InvariantCulture) });
			// WindowLow and WindowHigh are the 0 to 255 range that the fixed window covers.
			stats = new WriteStats
			{
				FrameCount = frameCount,
				Width = width,
				Height = height,
				ScaleXMm = scaleXMm,
				ScaleYMm = scaleYMm,
				SliceSpacingMm = sliceSpacingMm,
				WindowLow = 0,
				WindowHigh = 255
			};
			return new DicomFile(dataset);
		}

		/// <summary>
		/// Converts the first B-scan's degree values to millimetres using options.DegreesToMm. Each
		/// output stays 0 when it cannot be derived, for example when the series has no B-scans.
		/// </summary>
		public static void Geometry(HeyexSeries series, HeyexExportOptions options, out double scaleXMm, out double scaleYMm, out double sliceSpacingMm)
		{
			if (series == null)
			{
				throw new ArgumentNullException("series");
			}
			if (options == null)
			{
				options = HeyexExportOptions.Default;
			}
			scaleXMm = 0.0;
			scaleYMm = 0.0;
			sliceSpacingMm = 0.0;
			if (series.Bscans.Count == 0)
			{
				return;
			}
			HeyexBscanMeta meta = series.Bscans[0].Meta;
			// The column count prefers ImageSizeWidth, then SizeX, then 0. For example, 30 degrees
			// times a factor of 0.3, divided by 768 columns, gives about 0.0117 mm per column.
			double columns = ((meta.ImageSizeWidth > 0) ? meta.ImageSizeWidth : ((meta.SizeX > 0) ? meta.SizeX : 0u));
			if (columns > 0.0)
			{
				scaleXMm = meta.WidthDegrees * options.DegreesToMm / columns;
			}
			// ScaleY is used as stored, with no conversion.
			scaleYMm = meta.ScaleY;
			if (series.Bscans.Count > 1)
			{
				HeyexBscanMeta lastMeta = series.Bscans[series.Bscans.Count - 1].Meta;
				// The first-to-last start offset is divided by the number of gaps between scans.
				// If StartY goes from 0 to 6 over 49 scans with a factor of 0.3, the spacing is 6
				// × 0.3 / 48 = 0.0375 mm.
				double dx = (double)lastMeta.StartX - (double)meta.StartX;
				double dy = (double)lastMeta.StartY - (double)meta.StartY;
				sliceSpacingMm = Math.Sqrt(dx * dx + dy * dy) * options.DegreesToMm / (series.Bscans.Count - 1);
			}
		}

		/// <summary>
		/// Summary returned by Write: the same frame count, size and spacings that went into the
		/// dataset.
		/// </summary>
		public struct WriteStats
		{
			public int FrameCount;

			public int Width;

			public int Height;

			public double ScaleXMm;

			public double ScaleYMm;

			public double SliceSpacingMm;

			public int WindowLow;

			public int WindowHigh;
		}
	}
}
