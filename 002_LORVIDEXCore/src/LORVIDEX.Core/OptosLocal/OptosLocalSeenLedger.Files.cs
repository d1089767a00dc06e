using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>A seen ledger kept in a file of its own: read whole, written whole through a temporary file beside it.</summary>
    public sealed partial class OptosLocalSeenLedger
    {
        /// <summary>The ledger in <paramref name="path"/>; an empty one when the file is missing or does not read as a ledger.</summary>
        public static OptosLocalSeenLedger Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new OptosLocalSeenLedger();
            OptosLocalSeenLedger ledger;
            return TryDeserialize(File.ReadAllText(path, Encoding.UTF8), out ledger) && ledger != null
                ? ledger
                : new OptosLocalSeenLedger();
        }

        /// <summary>Writes the ledger to <paramref name="path"/>, replacing the file only once the whole text is written.</summary>
        public void Persist(string path)
        {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, Serialize(), new UTF8Encoding(false));
            File.Move(temporary, path, true);
        }

        /// <summary>As <see cref="Persist"/>, flushed through to the disk before the file is replaced.</summary>
        public async Task PersistNowAsync(string path)
        {
            string temporary = path + ".tmp";
            byte[] bytes = new UTF8Encoding(false).GetBytes(Serialize());
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
    }
}
