/*
 * Repairs a byte buffer in place when its JPEG lead bytes are damaged but the JFIF length and
 * identifier survive.
 */
namespace LORVIDEX.Core.OptosLocal
{
    public static class OptosSecondaryHeader
    {
        // Restores a missing ff d8 ff e0 lead when bytes 4..9 still read 00 10 'JFIF'.
        public static bool TryRestoreJfifMarker(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 10) return false;
            // A buffer already opening ff d8 ff is left alone, even if byte 3 differs.
            if (bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff) return false;
            if (bytes[4] != 0x00 || bytes[5] != 0x10 || bytes[6] != 0x4a || bytes[7] != 0x46
                || bytes[8] != 0x49 || bytes[9] != 0x46) return false;
            bytes[0] = 0xff;
            bytes[1] = 0xd8;
            bytes[2] = 0xff;
            bytes[3] = 0xe0;
            return true;
        }
    }
}
