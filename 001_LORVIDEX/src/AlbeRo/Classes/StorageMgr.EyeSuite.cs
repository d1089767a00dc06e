using System;
using System.Threading.Tasks;
using AlbeRo.Entities;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>What became of a failed EyeSuite photo's parked (Unsaved) copy when Send now asked for it.</summary>
    internal enum ParkedCopyWithdrawal
    {
        Withdrawn,
        NotThere,
        Busy,
        Failed
    }

    public partial class StorageMgr
    {
        /// <summary>
        /// Takes a failed EyeSuite photo's own parked copy off this PC's Unsaved list, so Send now does not leave two
        /// copies of it. A copy an upload is working on right now is left alone (Busy).
        /// </summary>
        internal async Task<ParkedCopyWithdrawal> WithdrawEyeSuitePhotoParkedCopyAsync(Guid imageId, string photoKey)
        {
            if (imageId == Guid.Empty || aUnsavedFolder == null)
                return ParkedCopyWithdrawal.NotThere;
            try
            {
                using (await AcquireLocalQueueMutationLeaseAsync())
                {
                    StorageFile serFile = await TryGetSerializedImageAsync(aUnsavedFolder, imageId);
                    if (serFile == null)
                        return ParkedCopyWithdrawal.NotThere;
                    Img img = await DeserializeImgAsync(serFile);
                    if (img == null)
                        return ParkedCopyWithdrawal.Failed;
                    if (await IsImageBusyAsync(img))
                        return ParkedCopyWithdrawal.Busy;
                    return await DeleteAuthorizedUnsavedImageAsync(img, serFile, "eyesuite-send-now " + photoKey, true)
                        ? ParkedCopyWithdrawal.Withdrawn
                        : ParkedCopyWithdrawal.Failed;
                }
            }
            catch (Exception)
            {
                return ParkedCopyWithdrawal.Failed;
            }
        }
    }
}
