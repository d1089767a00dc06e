/*
 * Writes a snapshot file so that the destination is only ever swapped for a copy that has been
 * written, flushed to disk and validated. Commit resolves and checks the three paths, writes the
 * temporary file through the caller's writer, reopens it for the caller's validator, and then
 * promotes it with File.Replace or File.Move. Any failure before promotion deletes the temporary
 * file and rethrows, leaving the destination as it was.
 */
using System;
using System.IO;

namespace LORVIDEX.Core.Queueing
{
    /// <summary>
    /// Shared transaction for single-file authoritative snapshots. The caller owns synchronized
    /// read-modify-write semantics; this type guarantees that the destination is either its prior
    /// valid file or its complete newly-persisted replacement.
    /// </summary>
    public static class ValidatedAtomicFile
    {
        /// <summary>
        /// Serializes to a temporary file, revalidates it from disk, and atomically promotes
        /// it. The temporary file and optional backup must resolve to paths distinct both from
        /// each other and from the destination, in the destination's directory. A rejected or
        /// failed serialization cannot replace the destination.
        /// </summary>
        public static void Commit(
            string destinationPath,
            string temporaryPath,
            string backupPath,
            Action<Stream> writer,
            Func<Stream, bool> validator)
        {
            if (String.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException("A destination path is required.", nameof(destinationPath));
            if (String.IsNullOrWhiteSpace(temporaryPath))
                throw new ArgumentException("A temporary path is required.", nameof(temporaryPath));
            // Null means no backup is kept; an empty or whitespace-only backup path is rejected
            // instead of being treated as null.
            if (backupPath != null && String.IsNullOrWhiteSpace(backupPath))
                throw new ArgumentException("A backup path must be null or non-empty.", nameof(backupPath));
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (validator == null)
                throw new ArgumentNullException(nameof(validator));

            // Relative inputs resolve against the current directory, so the layout checks compare
            // absolute forms; "a.json" and ".\a.json" count as the same file.
            string finalDestinationPath = Path.GetFullPath(destinationPath);
            string finalTemporaryPath = Path.GetFullPath(temporaryPath);
            string finalBackupPath = backupPath == null ? null : Path.GetFullPath(backupPath);
            ValidatePathLayout(finalDestinationPath, finalTemporaryPath, finalBackupPath);

            bool promoted = false;

            try
            {
                // FileMode.Create truncates any temporary file left behind, and FileShare.None
                // keeps other openers out while the writer runs.
                using (FileStream temporaryStream = new FileStream(
                    finalTemporaryPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    writer(temporaryStream);
                    // Flush(true) forces the bytes to disk, so validation reads what was actually
                    // persisted.
                    temporaryStream.Flush(true);
                }

                using (FileStream validationStream = new FileStream(
                    finalTemporaryPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    // A false result becomes an InvalidDataException, which the catch below
                    // handles by deleting the temporary file before rethrowing.
                    if (!validator(validationStream))
                        throw new InvalidDataException("The temporary file failed validation.");
                }

                // Set before promotion, so a failure inside Replace or Move leaves the temporary
                // file on disk rather than deleting it.
                promoted = true;

                // File.Replace swaps in the validated file when the destination already exists.
                if (File.Exists(finalDestinationPath))
                {
                    // With a null backup path, File.Replace keeps no copy of the previous
                    // destination.
                    File.Replace(finalTemporaryPath, finalDestinationPath, finalBackupPath);
                }
                else
                {
                    File.Move(finalTemporaryPath, finalDestinationPath);
                }
            }
            catch
            {
                // Only unpromoted temporary files are removed, and the original exception is
                // rethrown unchanged.
                if (!promoted && File.Exists(finalTemporaryPath))
                    File.Delete(finalTemporaryPath);

                throw;
            }
        }

        private static void ValidatePathLayout(
            string destinationPath,
            string temporaryPath,
            string backupPath)
        {
            if (PathsEqual(destinationPath, temporaryPath))
                throw new ArgumentException(
                    "The destination and temporary paths must be different.");

            if (backupPath != null &&
                (PathsEqual(destinationPath, backupPath) || PathsEqual(temporaryPath, backupPath)))
            {
                throw new ArgumentException(
                    "The backup path must be different from the destination and temporary paths.");
            }

            string destinationDirectory = Path.GetDirectoryName(destinationPath);
            string temporaryDirectory = Path.GetDirectoryName(temporaryPath);
            string backupDirectory = backupPath == null
                ? null
                : Path.GetDirectoryName(backupPath);

            // File.Replace and File.Move within one directory avoid a copy across volumes.
            if (!PathsEqual(destinationDirectory, temporaryDirectory) ||
                (backupDirectory != null && !PathsEqual(destinationDirectory, backupDirectory)))
            {
                throw new ArgumentException(
                    "Destination, temporary, and backup files must share one directory.");
            }
        }

        /// <summary>
        /// The comparison ignores case, so "C:\Data\A.json" and "c:\data\a.json" count as the same
        /// path.
        /// </summary>
        private static bool PathsEqual(string first, string second)
        {
            return String.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }
}
