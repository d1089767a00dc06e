using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlbeRo.Classes
{
    /// <summary>One sign-in handshake file a device computer wrote into its import folder.</summary>
    public sealed class DeviceCheckFile
    {
        public string FolderPath { get; set; }
        public string Computer { get; set; }
        public DateTimeOffset WrittenUtc { get; set; }
        /// <summary>The file's text when it was small enough to read, else null.</summary>
        public string Content { get; set; }
    }

    /// <summary>Reading the handshake files the device setup writes.</summary>
    public static class DeviceSetupCheckFiles
    {
        /// <summary>The file's text: UTF-16 or UTF-8 (with or without a byte-order mark), trimmed; null when empty.</summary>
        public static string ContentFromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return null;
            string text;
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
            else if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                text = Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
            else if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            else
                text = Encoding.UTF8.GetString(bytes);
            text = text.Replace("\0", string.Empty).Trim();
            return text.Length == 0 ? null : text;
        }

        /// <summary>The most recently written handshake, or null.</summary>
        public static DeviceCheckFile Newest(IEnumerable<DeviceCheckFile> files)
        {
            return files == null ? null : files.Where(f => f != null).OrderByDescending(f => f.WrittenUtc).FirstOrDefault();
        }
    }
}
