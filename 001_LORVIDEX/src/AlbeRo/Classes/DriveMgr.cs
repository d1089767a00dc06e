using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;

using LORVIDEX.Core.Ingest;

namespace AlbeRo.Classes
{
    internal static class DriveMgr
    {
        /// <summary>
        /// Writes <paramref name="text"/> as UTF-8 without a byte-order mark into
        /// <paramref name="fileName"/> in <paramref name="outputDir"/> (opening the file if it
        /// already exists) and returns the file.
        /// </summary>
        public static async Task<StorageFile> WriteScriptAsync(StorageFolder outputDir, string fileName, string text)
        {
            if (outputDir == null) throw new ArgumentNullException(nameof(outputDir));
            var file = await outputDir.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
            var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            await FileIO.WriteBytesAsync(file, utf8NoBom.GetBytes(text ?? string.Empty));
            return file;
        }

        /// <summary>
        /// Builds the script that shares the inbox sub-folders by delegating to
        /// <see cref="DeviceShareSetupScript.BuildShareScript"/> and writes it to
        /// share-folders.bat in <paramref name="outputDir"/>. Returns null when there is no inbox tree.
        /// </summary>
        /// <param name="outputDir">Folder the .bat is written into.</param>
        /// <param name="inboxDir">The inbox tree root. Null = return null (nothing to run).</param>
        /// <param name="subfolderNames">The sub-folder names (passed straight through).</param>
        public static Task<StorageFile> GenerateShareSubFoldersScript(StorageFolder outputDir, StorageFolder inboxDir, IEnumerable<string> subfolderNames)
        {
            if (inboxDir == null) return Task.FromResult<StorageFile>(null);
            return WriteScriptAsync(outputDir, "share-folders.bat",
                DeviceShareSetupScript.BuildShareScript(inboxDir.Path, subfolderNames));
        }

    }
}
