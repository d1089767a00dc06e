using System;
using System.Collections.Generic;
using System.Net;

namespace LORVIDEX.Core.Ingest
{
    // Pure classifier for who is on the other end of a DICOM association. Kept out
    // of the listener so the rule can be unit-tested: it tells this PC's own processes
    // apart from a device on the network.
    public static class DicomCallerAddress
    {
        public const string Loopback = "loopback";
        public const string ThisPc = "this-pc";
        public const string OtherPc = "other-pc";
        public const string Unknown = "unknown";

        // localAddresses: this PC's own IPv4/IPv6 addresses. Null or empty is allowed
        // and only means "every non-loopback caller is other-pc".
        public static string Classify(string remoteHost, IEnumerable<string> localAddresses)
        {
            IPAddress remote;
            if (!TryParse(remoteHost, out remote)) return Unknown;
            if (IPAddress.IsLoopback(remote)) return Loopback;
            if (localAddresses != null)
                foreach (string local in localAddresses)
                {
                    IPAddress parsed;
                    if (TryParse(local, out parsed) && parsed.Equals(remote)) return ThisPc;
                }
            return OtherPc;
        }

        private static bool TryParse(string text, out IPAddress address)
        {
            address = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            string t = text.Trim().Trim('[', ']');
            int zone = t.IndexOf('%');                 // fe80::1%12 scope suffix
            if (zone > 0) t = t.Substring(0, zone);

            IPAddress parsed;
            if (!IPAddress.TryParse(t, out parsed)) return false;
            if (parsed.IsIPv4MappedToIPv6) parsed = parsed.MapToIPv4();
            address = parsed;
            return true;
        }
    }
}
