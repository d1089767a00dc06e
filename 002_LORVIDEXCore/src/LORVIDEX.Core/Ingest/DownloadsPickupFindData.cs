using System;
using LORVIDEX.Core.Heidelberg;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Pure decode for the Downloads pickup's Win32 find-data block, reusing the Heyex pool listing's
    /// decode. The file size layout is WIN32_FIND_DATAW's: FileSizeHigh then FileSizeLow at offsets
    /// 28 and 32, attributes at offset 0.
    /// </summary>
    public static class DownloadsPickupFindData
    {
        const int SizeHighOffset = 28;
        const int SizeLowOffset = 32;
        const uint AttributeHidden = 2;

        public static bool TryDecode(byte[] findData,
            out string name, out bool directory, out bool hidden, out long bytes, out long stampUtcTicks)
        {
            bytes = 0;
            hidden = false;
            if (!HeyexPoolDirectListPolicy.TryDecode(findData,
                out name, out directory, out stampUtcTicks)) return false;
            uint high = BitConverter.ToUInt32(findData, SizeHighOffset);
            uint low = BitConverter.ToUInt32(findData, SizeLowOffset);
            bytes = ((long)high << 32) | low;
            hidden = (BitConverter.ToUInt32(findData, 0) & AttributeHidden) != 0;
            return true;
        }
    }
}
