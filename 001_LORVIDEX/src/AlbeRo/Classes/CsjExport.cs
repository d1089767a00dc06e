using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>File steps of the capture exports: a quiet delete, and unpacking a zipped payload into the import folder.</summary>
    public static class CsjExport
    {
        /// <summary>Deletes the file when it is still there; a file already gone or locked is left without a throw.</summary>
        public static async Task DeleteIfExistsQuietlyAsync(StorageFile file)
        {
            if (file == null)
            {
                return;
            }
            try
            {
                await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unpacks the first file of <paramref name="zipFile"/> into the zip's own folder (the import folder) under a
        /// unique name and deletes the zip; null when the zip holds no file or cannot be read.
        /// </summary>
        public static async Task<StorageFile> ExtractZipToImportFolder(StorageFile zipFile)
        {
            if (zipFile == null)
            {
                return null;
            }

            StorageFolder folder = await zipFile.GetParentAsync();
            StorageFile extracted = null;
            try
            {
                using (Stream zipStream = await zipFile.OpenStreamForReadAsync())
                using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry entry = archive.Entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.Name));
                    if (entry != null && folder != null)
                    {
                        extracted = await folder.CreateFileAsync(entry.Name, CreationCollisionOption.GenerateUniqueName);
                        using (Stream source = entry.Open())
                        using (Stream target = await extracted.OpenStreamForWriteAsync())
                        {
                            await source.CopyToAsync(target);
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                await DeleteIfExistsQuietlyAsync(extracted);
                extracted = null;
            }

            await DeleteIfExistsQuietlyAsync(zipFile);
            return extracted;
        }
    }

    /// <summary>Names of the temporary files the capture pipeline writes.</summary>
    public static class FilesNaming
    {
        /// <summary>A new empty temporary file ("~capture-{id}{extension}") in <paramref name="folder"/>.</summary>
        public static StorageFile TempExportFile(StorageFolder folder, string extension)
        {
            string name = "~capture-" + Guid.NewGuid().ToString("N") + (extension ?? string.Empty);
            return folder.CreateFileAsync(name, CreationCollisionOption.GenerateUniqueName).AsTask().GetAwaiter().GetResult();
        }
    }

    /// <summary>Write access to a file the capture pipeline is about to overwrite.</summary>
    public static class FileSecurityService
    {
        /// <summary>Clears the read-only mark a copied-in file may carry, so the pipeline can write it; a missing file is left alone.</summary>
        public static void Grant(StorageFile file)
        {
            if (file == null || string.IsNullOrEmpty(file.Path) || !File.Exists(file.Path))
            {
                return;
            }
            try
            {
                System.IO.FileAttributes attributes = File.GetAttributes(file.Path);
                if ((attributes & System.IO.FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(file.Path, attributes & ~System.IO.FileAttributes.ReadOnly);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
