/*
 * Holds the result of converting one image-pool object: the DICOM file, the object's kind, flags
 * for private-data removal and transcoding (with any failure text), frame count, input byte count,
 * and the assigned UIDs.
 */
using FellowOakDicom;
using FellowOakDicom.IO;
using FellowOakDicom.IO.Buffer;
using LORVIDEX.Core.Heidelberg;

namespace LORVIDEX.Dicom.Heidelberg
{
	public sealed class HeyexImagePoolConversion
	{
		public DicomFile File { get; set; }

		public HeyexImagePoolObjectKind Kind { get; set; }

		public bool PrivateStripped { get; set; }

		public bool Transcoded { get; set; }

		public string TranscodeFailure { get; set; }

		public int FrameCount { get; set; }

		public long BytesIn { get; set; }

		public string SopInstanceUid { get; set; }

		public string FrameOfReferenceUid { get; set; }

		public HeyexImagePoolConversion()
		{
		}
	}
}
