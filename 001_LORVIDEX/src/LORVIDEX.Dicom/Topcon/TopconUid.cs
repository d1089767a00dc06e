using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using FellowOakDicom;
using LORVIDEX.Core.Topcon;

namespace LORVIDEX.Dicom.Topcon
{
    /// <summary>
    /// DICOM UIDs for objects converted from one .fda volume. Study, frame of reference and
    /// series UIDs are derived from a hash of the export seed under a fixed root, so converting
    /// the same volume again yields the same UIDs; SOP instance UIDs are fresh each time.
    /// </summary>
    public static class TopconDicomUids
    {
        public const string Root = "1.2.826.0.1.3680043.10.1523";
        public const int KindStudy = 1;
        public const int KindFrameOfReference = 2;
        public const int KindOptSeries = 3;
        public const int KindOpSeries = 4;

        private const int HashBytesUsed = 12;

        /// <summary>
        /// The export seed: device serial, capture session and capture time. No patient field --
        /// two converters agree on a study only if de-identification cannot move it.
        /// </summary>
        public static string Seed(FdaFile fda, string sourceDatasetIdent)
        {
            if (fda == null) throw new ArgumentNullException("fda");
            string serial = fda.Hardware == null ? string.Empty : (fda.Hardware.SerialNumber ?? string.Empty).Trim();
            uint session = fda.Capture == null ? 0u : fda.Capture.SessionId;
            long ticks = fda.Capture == null || !fda.Capture.CaptureLocal.HasValue
                ? 0L : fda.Capture.CaptureLocal.Value.Ticks;
            return "LORVIDEX-TOPCON-FDA|" + serial + "|"
                + session.ToString(CultureInfo.InvariantCulture) + "|"
                + ticks.ToString(CultureInfo.InvariantCulture) + "|"
                + (sourceDatasetIdent ?? string.Empty).Trim();
        }

        public static string StudyInstanceUid(FdaFile fda, string sourceDatasetIdent)
        {
            return Derive(KindStudy, Seed(fda, sourceDatasetIdent));
        }

        public static string FrameOfReferenceUid(FdaFile fda, string sourceDatasetIdent)
        {
            return Derive(KindFrameOfReference, Seed(fda, sourceDatasetIdent));
        }

        public static string OptSeriesInstanceUid(FdaFile fda, string sourceDatasetIdent)
        {
            return Derive(KindOptSeries, Seed(fda, sourceDatasetIdent));
        }

        /// <summary>
        /// The slab-image series' own UID -- Kind 4, so it never collides with the OPT series UID.
        /// </summary>
        public static string OpSeriesInstanceUid(FdaFile fda, string sourceDatasetIdent)
        {
            return Derive(KindOpSeries, Seed(fda, sourceDatasetIdent));
        }

        /// <summary>Fresh per writing, never hashed.</summary>
        public static string NewSopInstanceUid()
        {
            return DicomUIDGenerator.GenerateDerivedFromUUID().UID;
        }

        /// <summary>
        /// SHA-1(seed + "|" + kind), first 12 bytes read as an unsigned big-endian number, decimal.
        /// </summary>
        public static string Derive(int kind, string seed)
        {
            if (kind <= 0) throw new ArgumentOutOfRangeException("kind", kind, "Kind must be positive.");
            if (seed == null) throw new ArgumentNullException("seed");
            byte[] hash;
            using (var sha = SHA1.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed + "|" + kind.ToString(CultureInfo.InvariantCulture)));
            // A trailing zero byte keeps the little-endian BigInteger value unsigned.
            var magnitude = new byte[HashBytesUsed + 1];
            for (int i = 0; i < HashBytesUsed; i++)
                magnitude[i] = hash[HashBytesUsed - 1 - i];
            string digits = new BigInteger(magnitude).ToString(CultureInfo.InvariantCulture);
            string uid = Root + "." + kind.ToString(CultureInfo.InvariantCulture) + "." + digits;
            if (uid.Length > 64)
                throw new InvalidOperationException("Derived UID exceeds 64 characters: " + uid);
            return uid;
        }
    }
}
