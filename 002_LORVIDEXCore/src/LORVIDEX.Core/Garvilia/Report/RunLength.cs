/*
 * Encodes and decodes the PDF RunLengthDecode format. A length byte from 0 to 127 is followed by
 * that many plus one literal bytes. A length byte from 129 to 255 is followed by one byte repeated
 * 257 minus length times. The byte 128 ends the data. PdfStrings turns text into a parenthesised
 * PDF literal made only of ASCII characters, for PdfCanvas.Text and the document title.
 */
using System;
using System.IO;
using System.Text;

namespace LORVIDEX.Core.Garvilia.Report
{
    /// <summary>
    /// PDF /RunLengthDecode. A mostly-blank stroke map collapses to almost
    /// nothing with runs of zero bytes.
    /// </summary>
    internal static class RunLength
    {
        /// <summary>
        /// The encoder is greedy: at each position it counts equal bytes, codes two or more as a
        /// run, and otherwise gathers literals. For example, [7,7,7,1,2] encodes as 254,7 then
        /// 1,1,2 then 128.
        /// </summary>
        internal static byte[] Encode(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            int pos = 0;
            while (pos < data.Length)
            {
                int repeat = 1;
                // A run is capped at 128, the longest a length byte can express (257 - 129).
                // Longer runs continue in the next iteration.
                while (pos + repeat < data.Length && repeat < 128 &&
                    data[pos + repeat] == data[pos])
                {
                    repeat++;
                }
                if (repeat >= 2)
                {
                    // 257 minus repeat gives 255 for a run of two and 129 for a run of 128.
                    output.WriteByte((byte)(257 - repeat));
                    output.WriteByte(data[pos]);
                    pos += repeat;
                    continue;
                }
                // Gather literals until a repeat (of two) appears or 128 are held.
                int start = pos;
                int count = 0;
                while (pos < data.Length && count < 128)
                {
                    // A literal stops where the next byte repeats, so that pair starts a run on
                    // the next pass.
                    if (pos + 1 < data.Length && data[pos + 1] == data[pos])
                    {
                        break;
                    }
                    pos++;
                    count++;
                }
                if (count > 0)
                {
                    output.WriteByte((byte)(count - 1));
                    output.Write(data, start, count);
                }
            }
            // 128 marks end of data. Empty input encodes to this single byte.
            output.WriteByte(128);
            return output.ToArray();
        }

        /// <summary>The inverse of Encode.</summary>
        internal static byte[] Decode(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            int pos = 0;
            while (pos < data.Length)
            {
                int length = data[pos++];
                if (length == 128)
                {
                    break;
                }
                // Below 128 means copy length + 1 bytes. Above 128 means repeat the next byte 257
                // - length times.
                if (length < 128)
                {
                    output.Write(data, pos, length + 1);
                    pos += length + 1;
                }
                else
                {
                    byte value = data[pos++];
                    for (int i = 0; i < 257 - length; i++)
                    {
                        output.WriteByte(value);
                    }
                }
            }
            return output.ToArray();
        }
    }

    internal static class PdfStrings
    {
        /// <summary>
        /// Each character is mapped to its WinAnsi code before escaping, and null gives "()".
        /// </summary>
        internal static string Literal(string text)
        {
            StringBuilder sb = new StringBuilder("(");
            string safe = text ?? string.Empty;
            for (int i = 0; i < safe.Length; i++)
            {
                int code = PdfFontMetrics.WinAnsiCode(safe[i]);
                // Parentheses and backslash would end or escape the string, so each gets a
                // backslash in front.
                if (code == 0x28 || code == 0x29 || code == 0x5C)
                {
                    sb.Append('\\').Append((char)code);
                }
                else if (code >= 0x20 && code < 0x7F)
                {
                    sb.Append((char)code);
                }
                else
                {
                    // Every other code becomes a three-digit octal escape. A code of 10 becomes
                    // \012 and 233 becomes \351, so the result is always ASCII.
                    sb.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
                }
            }
            return sb.Append(')').ToString();
        }
    }
}
