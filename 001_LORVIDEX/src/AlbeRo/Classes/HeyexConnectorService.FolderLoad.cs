/*
 * Loads the HEYEX files in a folder into a LoadedFolder, and reads single pool objects. Every file
 * whose name matches the pattern gets a stamp made of its size and its UTC modification ticks.
 * LoadFolderAsync then reads each file whole or, in index-only mode, opens a stream and keeps it
 * in the scope's ranged map. It then calls HeyexFolder.Load with the scope's OpenEntry and
 * EntryLastWrite members, and disposes the streams afterwards. Reads are checked against a second
 * stat so that files changing mid-read are flagged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.Heidelberg;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace AlbeRo.Classes
{
    public sealed partial class HeyexConnectorService
    {
        private sealed partial class FolderLoadScope
        {
            public LoadedFolder result;
            /// <summary>
            /// Streams opened in index-only mode, keyed by name ignoring case. Each stays open
            /// until the finally block of LoadFolderAsync, which runs after HeyexFolder.Load
            /// returns.
            /// </summary>
            public Dictionary<string, IRandomAccessStream> ranged;
        }

        private static async Task<LoadedFolder> LoadFolderAsync(StorageFolder folder, bool withPixels, int sidForPixels, bool indexOnly, CancellationToken ct)
        {
            FolderLoadScope scope = new FolderLoadScope();
            scope.result = new LoadedFolder
            {
                FolderPath = folder.Path
            };
            IReadOnlyList<StorageFile> files = await GuardAsync(folder.GetFilesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "folder listing");
            // One bulk lookup of properties; files missing from it fall back to a per-file stat
            // below.
            Dictionary<string, BasicProperties> knownProperties = await BulkFilePropertiesAsync(folder, ct);
            List<string> names = new List<string>();
            scope.ranged = new Dictionary<string, IRandomAccessStream>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (StorageFile file in files)
                {
                    string name = file.Name;
                    // Non-matching names get no stamp and are not passed to Load.
                    if (!HeyexFolder.FileNamePattern.IsMatch(name))
                    {
                        continue;
                    }
                    BasicProperties properties;
                    if (!knownProperties.TryGetValue(name, out properties))
                    {
                        properties = await GuardAsync(file.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "file stat " + name);
                    }
                    // Every matching file is stamped, including .sdb files whose bytes are never
                    // read.
                    HeyexFileStamp stamp = new HeyexFileStamp(CheckedSize(properties.Size), properties.DateModified.UtcDateTime.Ticks);
                    scope.result.Stamps[name] = stamp;

                    if (name.EndsWith(".sdb", StringComparison.OrdinalIgnoreCase))
                    {
                        // All .sdb names go to Load, whether or not their bytes are read.
                        names.Add(name);
                        int sid;
                        // NumberStyles.None accepts digits only, so "0042.sdb" parses as 42 and is
                        // read when sidForPixels is 42. A name such as " 42.sdb" or "-42.sdb"
                        // fails to parse and is skipped.
                        if (!withPixels || !int.TryParse(Path.GetFileNameWithoutExtension(name), NumberStyles.None, CultureInfo.InvariantCulture, out sid) || sid != sidForPixels)
                        {
                            continue;
                        }
                        // 536870912 bytes is 512 MiB; larger scans abort the whole load instead of
                        // being skipped.
                        if (stamp.SizeBytes > 536870912L)
                        {
                            throw new IOException("The .sdb exceeds the supported size.");
                        }
                        IBuffer scanBuffer = await GuardAsync(FileIO.ReadBufferAsync(file), HeyexSettlePolicy.StoreReadTimeout, ct, "scan read " + name);
                        BasicProperties after = await GuardAsync(file.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "file re-stat " + name);
                        // Size, modification ticks or buffer length differing from the first stat
                        // means the file moved under the read. The bytes are then dropped, leaving
                        // SdbName, SdbSha256 and SdbStamp unset for this load.
                        if (CheckedSize(after.Size) != stamp.SizeBytes
                            || after.DateModified.UtcDateTime.Ticks != stamp.LastWriteUtcTicks
                            || scanBuffer.Length != after.Size)
                        {
                            scope.result.SdbChangedWhileReading = true;
                            continue;
                        }
                        byte[] scanBytes;
                        CryptographicBuffer.CopyToByteArray(scanBuffer, out scanBytes);
                        scope.result.Bytes[name] = scanBytes;
                        // Hashing the same buffer that was copied keeps SdbSha256 consistent with
                        // Bytes.
                        scope.result.SdbSha256 = HashHex(scanBuffer);
                        scope.result.SdbName = name;
                        scope.result.SdbStamp = stamp;
                        continue;
                    }

                    names.Add(name);
                    if (indexOnly)
                    {
                        // Index-only mode keeps an open stream instead of reading the whole file.
                        scope.ranged[name] = await GuardAsync(file.OpenReadAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "file open " + name);
                        continue;
                    }
                    IBuffer buffer = await GuardAsync(FileIO.ReadBufferAsync(file), HeyexSettlePolicy.StoreReadTimeout, ct, "file read " + name);
                    byte[] bytes;
                    CryptographicBuffer.CopyToByteArray(buffer, out bytes);
                    scope.result.Bytes[name] = bytes;
                }

                scope.result.Folder = HeyexFolder.Load(names, scope.OpenEntry, withPixels, scope.EntryLastWrite, indexOnly);
                return scope.result;
            }
            finally
            {
                // Disposal errors are swallowed so that one failing stream neither skips the rest
                // nor replaces the result or exception in flight.
                foreach (IRandomAccessStream stream in scope.ranged.Values)
                {
                    try
                    {
                        stream.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static async Task<PoolObject> ReadPoolObjectAsync(StorageFolder folder, string fileName, CancellationToken ct)
        {
            // A missing item yields null. So does an item that exists but is a folder, because the
            // "as" cast fails.
            StorageFile file = (await GuardAsync(folder.TryGetItemAsync(fileName), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool object " + fileName)) as StorageFile;
            if (file == null)
            {
                return null;
            }
            BasicProperties before = await GuardAsync(file.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool stat " + fileName);
            long size = CheckedSize(before.Size);
            if (size > 536870912L)
            {
                // Integer division truncates, so a 600.7 MiB file reports 600 MB.
                throw new InvalidDataException("The HEYEX 2 object is larger than DradeZa reads (" + (size / 1048576L).ToString(CultureInfo.InvariantCulture) + " MB).");
            }
            IBuffer buffer = await GuardAsync(FileIO.ReadBufferAsync(file), HeyexSettlePolicy.StoreReadTimeout, ct, "pool read " + fileName);
            BasicProperties after = await GuardAsync(file.GetBasicPropertiesAsync(), HeyexSettlePolicy.StoreLookupTimeout, ct, "pool re-stat " + fileName);

            byte[] bytes;
            CryptographicBuffer.CopyToByteArray(buffer, out bytes);
            PoolObject poolObject = new PoolObject
            {
                Name = fileName,
                Bytes = bytes
            };
            // The stamp comes from the second stat, not the first.
            poolObject.Stamp = new HeyexFileStamp(CheckedSize(after.Size), after.DateModified.UtcDateTime.Ticks);
            poolObject.Sha256 = HashHex(buffer);
            // Unlike the .sdb path in LoadFolderAsync, the bytes are kept even when this is true.
            // Callers must check ChangedWhileReading themselves.
            poolObject.ChangedWhileReading = CheckedSize(after.Size) != size
                || after.DateModified.UtcDateTime.Ticks != before.DateModified.UtcDateTime.Ticks
                || buffer.Length != after.Size;
            return poolObject;
        }
    }
}
