using System;
using System.Linq;

namespace AlbeRo.Classes
{
    /// <summary>
    /// What was pasted for the CIRRUS folder: a share kit's connection code (IASHARE1.…), a share root
    /// (\\pc\share), or neither (a folder path, or nothing).
    /// </summary>
    public sealed class CirrusShareCode
    {
        public enum LinkKind
        {
            /// <summary>Not a link to a share: a folder path, or nothing.</summary>
            None,
            /// <summary>The connection code the share kit printed.</summary>
            Code,
            /// <summary>A share root, \\pc\share.</summary>
            Share
        }

        public LinkKind Kind { get; private set; }

        /// <summary>The share to open (\\pc\share), or the text itself when it is not a link.</summary>
        public string UncPath { get; private set; }

        /// <summary>The share's name; null when the text is not a link.</summary>
        public string Name { get; private set; }

        public static CirrusShareCode Parse(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            DeviceShareCode code;
            if (DeviceShareCode.TryParse(trimmed, out code))
            {
                string host = code.Hosts.FirstOrDefault();
                return new CirrusShareCode
                {
                    Kind = LinkKind.Code,
                    UncPath = host == null ? null : code.UncFor(host),
                    Name = code.Share
                };
            }
            string pc;
            string share;
            if (DeviceShareCode.TryParseUnc(trimmed, out pc, out share)
                && trimmed.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length == 2)
            {
                return new CirrusShareCode { Kind = LinkKind.Share, UncPath = "\\\\" + pc + "\\" + share, Name = share };
            }
            return new CirrusShareCode { Kind = LinkKind.None, UncPath = trimmed };
        }
    }
}
