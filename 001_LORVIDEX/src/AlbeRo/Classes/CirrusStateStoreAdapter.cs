using System;
using System.IO;
using System.Text;
using LORVIDEX.Core.Queueing;
using LORVIDEX.Core.Zenlelio;
using Windows.Storage;

namespace AlbeRo.Classes
{
    // Durable backing for the CIRRUS state documents. One UTF-8 file per document under the app's
    // local-data folder; Replace writes atomically (temp + verify + replace, ValidatedAtomicFile).
    // Serialised in-process behind a lock.
    internal sealed class CirrusStateStoreAdapter : ICirrusStateStore
    {
        public const string FolderName = "cirrus";
        private const string Extension = ".tsv";
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        private readonly string mFolderPath;
        private readonly object mLock = new object();

        public CirrusStateStoreAdapter()
            : this(Path.Combine(ApplicationData.Current.LocalFolder.Path, FolderName))
        {
        }

        // The path-taking form lets a caller choose the folder.
        internal CirrusStateStoreAdapter(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) throw new ArgumentException("A folder path is required.", nameof(folderPath));
            mFolderPath = folderPath;
        }

        // The folder the files live in.
        public string FolderPath { get { return mFolderPath; } }

        public string Read(string name)
        {
            string path = PathOf(name);
            lock (mLock)
            {
                // Never a soft failure: a read error propagates rather than reading as a missing document.
                if (!File.Exists(path)) return null;
                return File.ReadAllText(path, Encoding.UTF8);
            }
        }

        public void Replace(string name, string content)
        {
            string path = PathOf(name);
            string text = content ?? string.Empty;
            byte[] bytes = Utf8NoBom.GetBytes(text);
            lock (mLock)
            {
                Directory.CreateDirectory(mFolderPath);
                ValidatedAtomicFile.Commit(
                    path,
                    path + ".tmp",
                    null,
                    stream => stream.Write(bytes, 0, bytes.Length),
                    stream =>
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
                        {
                            return string.Equals(reader.ReadToEnd(), text, StringComparison.Ordinal);
                        }
                    });
            }
        }

        public void Append(string name, string content)
        {
            if (string.IsNullOrEmpty(content)) return;
            string path = PathOf(name);
            byte[] bytes = Utf8NoBom.GetBytes(content);
            lock (mLock)
            {
                Directory.CreateDirectory(mFolderPath);
                // Append and flush through to disk.
                using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            }
        }

        // The total bytes of the state files in the folder; -1 when the folder cannot be measured.
        public long TotalBytes()
        {
            try
            {
                lock (mLock)
                {
                    if (!Directory.Exists(mFolderPath)) return 0;
                    long total = 0;
                    foreach (string file in Directory.GetFiles(mFolderPath, "*" + Extension))
                        total += new FileInfo(file).Length;
                    return total;
                }
            }
            catch
            {
                return -1;
            }
        }

        // Guards the data folder against a document name that could escape it.
        private string PathOf(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A document name is required.", nameof(name));
            foreach (char c in name)
            {
                bool safe = char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.';
                if (!safe) throw new ArgumentException("Unexpected character in a CIRRUS state document name.", nameof(name));
            }
            if (name.Contains("..")) throw new ArgumentException("Unexpected CIRRUS state document name.", nameof(name));
            return Path.Combine(mFolderPath, name + Extension);
        }
    }
}
