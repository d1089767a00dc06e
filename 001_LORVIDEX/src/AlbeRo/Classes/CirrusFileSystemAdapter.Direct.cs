using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The folder test's direct reads of the archive (by path, through the file system): whether a folder is there,
    /// the bucket folders and what they hold, and one file's attributes and creation time.
    /// </summary>
    internal sealed partial class CirrusFileSystemAdapter
    {
        private readonly string mDriver;

        public CirrusFileSystemAdapter()
        {
        }

        /// <summary>An adapter that reads the chosen CIRRUS folder with the given driver.</summary>
        public CirrusFileSystemAdapter(string driver)
        {
            mDriver = driver;
            mRootPath = ConfigService.GetCirrusArchiveGrantPath();
        }

        /// <summary>How this adapter reads the archive: straight by path while direct reads work, else through the grant.</summary>
        public string Driver
        {
            get
            {
                if (!string.IsNullOrEmpty(mDriver))
                {
                    return mDriver;
                }
                return System.Threading.Volatile.Read(ref mDirectStatDisabled) != 0 ? CirrusArchiveShape.DriverBroker : CirrusArchiveShape.DriverWindows;
            }
        }

        public string Combine(string folder, string name)
        {
            return Path.Combine(folder ?? string.Empty, name ?? string.Empty);
        }

        public bool DirectoryExists(string path, out CirrusIoFailure failure)
        {
            failure = CirrusIoFailure.None;
            if (string.IsNullOrWhiteSpace(path))
            {
                failure = CirrusIoFailure.Of(CirrusIoFailureKind.Gone);
                return false;
            }
            try
            {
                if (Directory.Exists(path))
                {
                    return true;
                }
                // Not there, or not allowed: a listing says which.
                Directory.EnumerateFileSystemEntries(path).Any();
                failure = CirrusIoFailure.Of(CirrusIoFailureKind.Gone);
                return false;
            }
            catch (Exception ex)
            {
                failure = CirrusIoFailure.From(ex);
                return false;
            }
        }

        /// <summary>
        /// The bucket folders of the archive at the root (its DATAFILES folder when the root holds one), each with its
        /// kind, eye and archive files; the layout they make, and the failure of the listing.
        /// </summary>
        public List<string> ListBucketDirectoryNames(out CirrusArchiveLayout layout, out CirrusIoFailure failure)
        {
            layout = null;
            failure = CirrusIoFailure.None;
            List<string> names = new List<string>();
            try
            {
                string folder = DataFilesFolderOf(RootPath);
                List<CirrusUploadBucket> buckets = new List<CirrusUploadBucket>();
                foreach (string directory in Directory.EnumerateDirectories(folder))
                {
                    string name = Path.GetFileName(directory);
                    string eye = CirrusArchiveShape.EyeDirectoryNames.Where(pair => string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).FirstOrDefault();
                    if (eye != null)
                    {
                        foreach (string eyeBucket in Directory.EnumerateDirectories(directory))
                        {
                            names.Add(Path.GetFileName(eyeBucket));
                            buckets.Add(BucketAt(eyeBucket, eye));
                        }
                        continue;
                    }
                    names.Add(name);
                    buckets.Add(BucketAt(directory, null));
                }
                string[] otherKinds = Directory.EnumerateFiles(folder)
                    .Select(file => Path.GetExtension(file).TrimStart('.').ToUpperInvariant())
                    .Where(extension => extension.Length > 0 && extension != "DCM")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                string shape = buckets.Any(b => b.Kind != CirrusBucketKind.Unrecognised) ? CirrusArchiveShape.ShapeBuckets : CirrusArchiveShape.ShapeUnrecognised;
                layout = new CirrusArchiveLayout(shape, buckets, otherKinds);
            }
            catch (Exception ex)
            {
                failure = CirrusIoFailure.From(ex);
            }
            return names;
        }

        public bool GetAttributes(string path, out uint attributes, out CirrusIoFailure failure)
        {
            attributes = 0;
            failure = CirrusIoFailure.None;
            try
            {
                attributes = (uint)File.GetAttributes(path);
                return true;
            }
            catch (Exception ex)
            {
                failure = CirrusIoFailure.From(ex);
                return false;
            }
        }

        public bool GetCreationUtc(string path, out DateTimeOffset? created)
        {
            created = null;
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                created = new DateTimeOffset(File.GetCreationTimeUtc(path), TimeSpan.Zero);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>The folder that holds the bucket folders: the root, its DATAFILES folder, or its Database\DATAFILES folder.</summary>
        private static string DataFilesFolderOf(string root)
        {
            if (string.Equals(Path.GetFileName((root ?? string.Empty).TrimEnd('\\', '/')), CirrusArchiveLayout.DataFilesFolderName, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }
            string inside = Path.Combine(root ?? string.Empty, CirrusArchiveLayout.DataFilesFolderName);
            if (Directory.Exists(inside))
            {
                return inside;
            }
            string below = Path.Combine(root ?? string.Empty, CirrusArchiveLayout.DatabaseFolderName, CirrusArchiveLayout.DataFilesFolderName);
            return Directory.Exists(below) ? below : root;
        }

        private static CirrusUploadBucket BucketAt(string directory, string eye)
        {
            List<string> files;
            try
            {
                files = Directory.EnumerateFiles(directory).Select(Path.GetFileName).Where(CirrusArchiveLayout.IsArchiveFileName).ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                files = new List<string>();
            }
            return new CirrusUploadBucket
            {
                Name = Path.GetFileName(directory),
                Kind = CirrusArchiveLayout.KindOfBucket(Path.GetFileName(directory)),
                Eye = eye,
                Files = files
            };
        }
    }
}
