using CSJ2K;
using CSJ2K.j2k.image.input;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography;
using Windows.Storage;
using LORVIDEX.Core;
using LORVIDEX.Core.Oculus;

namespace AlbeRo.Classes
{
    public sealed partial class KeratographConnectorService
    {
        /// <summary>
        /// Reads a file from <paramref name="root"/> as UTF-8 text. Returns null when
        /// the item is not a file or is larger than 1 MB.
        /// </summary>
        private static async Task<string> ReadFileTextLimitedAsync(StorageFolder root, string name)
        {
            var item = await root.TryGetItemAsync(name);
            if (!(item is StorageFile file)) return null;
            var props = await file.GetBasicPropertiesAsync();
            if (props.Size > 1_048_576UL) return null;
            var buf = await FileIO.ReadBufferAsync(file);
            CryptographicBuffer.CopyToByteArray(buf, out var bytes);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Sends one exam item and records whether a send is still owed for its key.
        /// </summary>
        private async Task<SendOutcome> TrySendExamAsync(KeratographTransferItem item, KeratographPassContext pass)
        {
            var outcome = await SendExamAsync(item, pass).ConfigureAwait(false);
            NoteOwedSend(item.Key, outcome);
            return outcome;
        }
    }
}
