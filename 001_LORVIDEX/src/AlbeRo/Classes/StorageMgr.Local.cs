using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>Where an image's HD file is on this PC (the inbox), fetched from its HD URL when asked to.</summary>
    public partial class StorageMgr
    {
        private static readonly HttpClient sHdDownloadClient = new HttpClient();

        /// <summary>
        /// The path of the image's HD file in the inbox: the name its HD URL ends with, or its id with its file type.
        /// When it is not there and <paramref name="downloadIfMissing"/> is set, it is fetched from the HD URL first.
        /// Throws FileNotFoundException when there is no local file and none could be fetched.
        /// </summary>
        public async Task<string> GetLocalHDImgPathAsync(Img img, bool downloadIfMissing = true)
        {
            StorageFolder inbox = App.aImgInboxFolder;
            if (img == null || inbox == null)
            {
                throw new FileNotFoundException("There is no inbox to hold the image's HD file.");
            }

            string preferred = GetPreferredLocalFileName(img, img.HdImgUrl);
            string byId = img.Id.ToString() + (string.IsNullOrWhiteSpace(img.FileType) ? string.Empty : "." + img.FileType);
            foreach (string name in new[] { preferred, byId })
            {
                if (!string.IsNullOrWhiteSpace(name) && await inbox.TryGetItemAsync(name) is StorageFile existing)
                {
                    return existing.Path;
                }
            }

            if (!downloadIfMissing || string.IsNullOrWhiteSpace(img.HdImgUrl))
            {
                throw new FileNotFoundException("The HD file of image " + img.Id + " is not on this PC.", preferred ?? byId);
            }

            byte[] bytes = await sHdDownloadClient.GetByteArrayAsync(img.HdImgUrl).ConfigureAwait(false);
            StorageFile file = await inbox.CreateFileAsync(preferred ?? byId, CreationCollisionOption.ReplaceExisting);
            await FileIO.WriteBytesAsync(file, bytes);
            return file.Path;
        }
    }
}
