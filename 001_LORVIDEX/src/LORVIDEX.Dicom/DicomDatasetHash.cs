/*
 * Fingerprints a DICOM dataset with SHA-256 by streaming fo-dicom's serialization of it into the
 * hash. The path variant loads the whole file, hashes only its dataset and turns any failure into
 * null.
 */
using FellowOakDicom;
using FellowOakDicom.IO.Writer;
using System;
using System.IO;
using System.Security.Cryptography;

namespace LORVIDEX.Dicom
{
    public static class DicomDatasetHash
    {
        public static string ComputeSha256(DicomDataset dataset)
        {
            if (dataset == null)
            {
                throw new ArgumentNullException(nameof(dataset));
            }

            // Written bytes pass through the hash and are discarded into Stream.Null. The encoding
            // follows the dataset's own transfer syntax, so the same elements in another syntax
            // give a different hash.
            using (var sha = SHA256.Create())
            using (var cryptoStream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            {
                var target = new FellowOakDicom.IO.StreamByteTarget(cryptoStream);
                var writer = new DicomWriter(dataset.InternalTransferSyntax, DicomWriteOptions.Default, target);
                var walker = new DicomDatasetWalker(dataset);
                walker.Walk(writer);
                // sha.Hash is final only after this flush. The result is 64 uppercase hex digits
                // with the dashes removed.
                cryptoStream.FlushFinalBlock();
                return BitConverter.ToString(sha.Hash).Replace("-", string.Empty);
            }
        }

        public static string TryComputeSha256(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }

            try
            {
                return ComputeSha256(DicomFile.Open(filePath, FileReadOption.ReadAll).Dataset);
            }
            catch
            {
                return null;
            }
        }
    }
}
