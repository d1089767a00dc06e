using System;

namespace LORVIDEX.Core.Ingest
{
    // MD4 (RFC 1320), which the NT password hash needs: MD4 over the UTF-16LE
    // password.
    public static class Md4
    {
        public static byte[] Hash(byte[] input)
        {
            input = input ?? new byte[0];

            // RFC 1320 padding: a 1-bit, zeros to 56 mod 64, then the bit-length little-endian
            ulong bits = (ulong)input.Length * 8UL;
            int length = ((input.Length + 8) / 64 + 1) * 64;
            var message = new byte[length];
            Array.Copy(input, message, input.Length);
            message[input.Length] = 0x80;
            for (int i = 0; i < 8; i++)
            {
                message[length - 8 + i] = (byte)(bits >> (8 * i));
            }

            uint a = 0x67452301, b = 0xefcdab89, c = 0x98badcfe, d = 0x10325476;
            var x = new uint[16];
            for (int offset = 0; offset < length; offset += 64)
            {
                for (int i = 0; i < 16; i++)
                {
                    x[i] = (uint)(message[offset + i * 4]
                        | (message[offset + i * 4 + 1] << 8)
                        | (message[offset + i * 4 + 2] << 16)
                        | (message[offset + i * 4 + 3] << 24));
                }

                uint aa = a, bb = b, cc = c, dd = d;

                // Round 1: F(b,c,d) = (b AND c) OR ((NOT b) AND d), no constant
                var s1 = new[] { 3, 7, 11, 19 };
                for (int i = 0; i < 16; i++)
                {
                    uint f = (b & c) | (~b & d);
                    uint t = a + f + x[i];
                    a = d; d = c; c = b; b = Rotl(t, s1[i % 4]);
                }

                // Round 2: G(b,c,d) = (b AND c) OR (b AND d) OR (c AND d), 0x5A827999
                var s2 = new[] { 3, 5, 9, 13 };
                var o2 = new[] { 0, 4, 8, 12, 1, 5, 9, 13, 2, 6, 10, 14, 3, 7, 11, 15 };
                for (int i = 0; i < 16; i++)
                {
                    uint g = (b & c) | (b & d) | (c & d);
                    uint t = a + g + x[o2[i]] + 0x5A827999;
                    a = d; d = c; c = b; b = Rotl(t, s2[i % 4]);
                }

                // Round 3: H(b,c,d) = b XOR c XOR d, 0x6ED9EBA1
                var s3 = new[] { 3, 9, 11, 15 };
                var o3 = new[] { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
                for (int i = 0; i < 16; i++)
                {
                    uint h = b ^ c ^ d;
                    uint t = a + h + x[o3[i]] + 0x6ED9EBA1;
                    a = d; d = c; c = b; b = Rotl(t, s3[i % 4]);
                }

                a += aa; b += bb; c += cc; d += dd;
            }

            var digest = new byte[16];
            var words = new[] { a, b, c, d };
            for (int w = 0; w < 4; w++)
            {
                for (int i = 0; i < 4; i++)
                {
                    digest[w * 4 + i] = (byte)(words[w] >> (8 * i));
                }
            }
            return digest;
        }

        private static uint Rotl(uint v, int s) { return (v << s) | (v >> (32 - s)); }
    }
}
