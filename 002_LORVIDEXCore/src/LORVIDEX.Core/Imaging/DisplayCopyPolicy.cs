namespace LORVIDEX.Core.Imaging
{
    /// <summary>
    /// What a display copy (the ".PNG" the app keeps beside an original, which may hold PNG, JPEG or JPEG 2000 data)
    /// really is, from its first bytes: its format name and the Content-Type it is uploaded with.
    /// </summary>
    public static class DisplayCopyPolicy
    {
        /// <summary>"png", "jpeg", "jp2", "tiff" or "pdf"; null when the bytes are none of these.</summary>
        public static string FormatOf(byte[] header)
        {
            if (header == null || header.Length < 2) return null;
            if (header.Length >= 4 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47) return "png";
            if (header[0] == 0xFF && header[1] == 0xD8) return "jpeg";
            if (header.Length >= 4 && header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x00 && header[3] == 0x0C) return "jp2";   // JP2 signature box
            if (header.Length >= 4 && header[0] == 0xFF && header[1] == 0x4F && header[2] == 0xFF && header[3] == 0x51) return "jp2";   // raw J2K codestream
            if (header.Length >= 4 && ((header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00)
                || (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A))) return "tiff";
            if (header.Length >= 4 && header[0] == 0x25 && header[1] == 0x50 && header[2] == 0x44 && header[3] == 0x46) return "pdf";
            return null;
        }

        /// <summary>The Content-Type for the bytes' format; image/png when unknown (the copy's name says PNG).</summary>
        public static string ContentTypeOf(byte[] header)
        {
            switch (FormatOf(header))
            {
                case "jpeg": return "image/jpeg";
                case "jp2": return "image/jp2";
                case "tiff": return "image/tiff";
                case "pdf": return "application/pdf";
                default: return "image/png";
            }
        }
    }
}
