/*
 * Maps the result of a share connection test to a DeviceShareProblem and then to one
 * operator-facing sentence. Classify picks the problem from the open flag, port reachability, name
 * lookup and the Win32 code that Win32CodeOf pulls out of the HRESULT. Sentence takes that problem
 * and the same HRESULT and builds the message, adding a sign-in reason or the raw Windows error
 * where the code supplies one. NameOnlySentence and EmptyThroughGrantSentence cover two cases
 * outside the enum. The methods are pure string and integer work with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Turns the outcome of a share test into the part that failed and one sentence
    /// the operator can act on.
    /// </summary>
    public static class DeviceShareDiagnosis
    {
        /// <summary>
        /// Win32 error codes that Classify and SignInReason switch on; they are compared with the
        /// low 16 bits extracted by Win32CodeOf, never with raw HRESULTs.
        /// </summary>
        public const int ErrorFileNotFound = 2;
        public const int ErrorPathNotFound = 3;
        public const int ErrorAccessDenied = 5;
        public const int ErrorBadNetPath = 53;
        public const int ErrorNetworkAccessDenied = 65;
        public const int ErrorBadNetName = 67;
        public const int ErrorInvalidPassword = 86;
        public const int ErrorInvalidParameter = 87;
        public const int ErrorSessionCredentialConflict = 1219;
        public const int ErrorLogonFailure = 1326;
        public const int ErrorAccountRestriction = 1327;
        public const int ErrorInvalidLogonHours = 1328;
        public const int ErrorInvalidWorkstation = 1329;
        public const int ErrorPasswordExpired = 1330;
        public const int ErrorAccountDisabled = 1331;
        public const int ErrorLogonTypeNotGranted = 1385;
        public const int ErrorPasswordMustChange = 1907;
        public const int ErrorAccountLockedOut = 1909;
        public const int ErrorBadUserName = 2202;

        /// <summary>
        /// The Win32 error carried in a FACILITY_WIN32 HRESULT, or -1 for any other result.
        /// </summary>
        public static int Win32CodeOf(int hresult)
        {
            // The unchecked cast keeps the bit pattern, so a failure HRESULT such as 0x80070005,
            // which is negative as an int, can be masked and compared as an unsigned value.
            uint value = unchecked((uint)hresult);
            // The top 16 bits must be exactly the severity bit plus facility 7: 0x80070005 yields
            // 5 (ErrorAccessDenied), while a success code like 0x00070005 or any other facility
            // yields -1.
            if ((value & 0xFFFF0000u) == 0x80070000u)
            {
                return (int)(value & 0xFFFFu);
            }
            return -1;
        }

        /// <summary>
        /// Order matters: a successful open wins over everything, then an unreachable port decides
        /// between Firewall (the name resolved) and PcNotFound, and only when a port answered is
        /// the HRESULT consulted. For example, opened false, anyPortOpen true and hresult
        /// 0x8007052E give code 1326 and so WrongPassword.
        /// </summary>
        public static DeviceShareProblem Classify(bool opened, bool anyPortOpen, bool nameFound, int hresult, bool accessDenied)
        {
            if (opened)
            {
                return DeviceShareProblem.None;
            }
            if (!anyPortOpen)
            {
                return nameFound ? DeviceShareProblem.Firewall : DeviceShareProblem.PcNotFound;
            }

            switch (Win32CodeOf(hresult))
            {
                case ErrorInvalidPassword:
                case ErrorInvalidParameter:
                case ErrorSessionCredentialConflict:
                case ErrorLogonFailure:
                case ErrorAccountRestriction:
                case ErrorInvalidLogonHours:
                case ErrorInvalidWorkstation:
                case ErrorPasswordExpired:
                case ErrorAccountDisabled:
                case ErrorLogonTypeNotGranted:
                case ErrorPasswordMustChange:
                case ErrorAccountLockedOut:
                case ErrorBadUserName:
                    return DeviceShareProblem.WrongPassword;
                case ErrorAccessDenied:
                case ErrorNetworkAccessDenied:
                    return DeviceShareProblem.NoPermission;
                case ErrorFileNotFound:
                case ErrorPathNotFound:
                case ErrorBadNetName:
                    return DeviceShareProblem.NoShare;
                // Any code without a case, including -1 from a non-Win32 HRESULT, falls back to
                // the accessDenied flag, so a separate access-denied signal still yields
                // NoPermission.
                default:
                    return accessDenied ? DeviceShareProblem.NoPermission : DeviceShareProblem.Other;
            }
        }

        /// <summary>
        /// The problem argument alone selects the sentence; the HRESULT is reduced with Win32CodeOf
        /// only to enrich the wording, so the two need not agree.
        /// </summary>
        public static string Sentence(DeviceShareProblem problem, string deviceLabel, string pc,
            IEnumerable<string> addresses, string share, string account, int hresult)
        {
            string device = string.IsNullOrEmpty(deviceLabel) ? "device" : deviceLabel;
            string pcName = string.IsNullOrEmpty(pc) ? "the " + device + " PC" : pc;
            List<string> otherAddresses = (addresses ?? Enumerable.Empty<string>())
                .Where(a => !string.IsNullOrEmpty(a) && !string.Equals(a, pc, StringComparison.OrdinalIgnoreCase))
                .ToList();
            string tried = otherAddresses.Count == 0
                ? pcName
                : pcName + " or " + string.Join(" or ", otherAddresses);
            string kit = KitHint(device);
            int code = Win32CodeOf(hresult);

            switch (problem)
            {
                case DeviceShareProblem.None:
                    return "Connected to \\\\" + pcName + "\\" + share + ".";
                case DeviceShareProblem.PcNotFound:
                    return "PC not found: nothing answered at " + tried + ". Check the " + device
                        + " PC is on and on the same network as this PC, then press Test connection. If its address changed, or its firewall blocks everything, "
                        + kit + " and paste the new code into Connection code.";
                case DeviceShareProblem.Firewall:
                    // Capital is needed here and in the later cases because the hint starts with a
                    // lower-case verb meant for mid-sentence use.
                    return "Firewall: " + pcName + " is on the network but blocks file sharing (TCP 445) from this PC. "
                        + Capital(kit)
                        + " (it allows file sharing from its own network). This PC on another network? Run it with -AllowFrom and this PC's address.";
                case DeviceShareProblem.WrongPassword:
                    return "Wrong password: " + pcName + " refused the sign-in "
                        + (string.IsNullOrEmpty(account) ? "of the share account" : account)
                        + SignInReason(code, pcName) + ". " + Capital(kit)
                        + " and paste the new code into Connection code.";
                case DeviceShareProblem.NoPermission:
                    return "No permission: " + (string.IsNullOrEmpty(account) ? "the share account" : account)
                        + " signed in to " + pcName + " but may not read " + share + ". " + Capital(kit)
                        + " with the same account (it gives that account read access).";
                case DeviceShareProblem.NoShare:
                    return "No share: " + pcName + " answered but shares no folder named " + share + ". "
                        + Capital(kit) + " and paste the new code into Connection code.";
                default:
                    // code is positive only when the HRESULT carried a nonzero Win32 error, so -1
                    // and a zero code add no number to the message.
                    return "\\\\" + pcName + "\\" + share + " could not be opened"
                        + (code > 0 ? " (Windows error " + code.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty)
                        + ". Press Test connection again; if it stays, " + kit + ".";
            }
        }

        /// <summary>
        /// Used when the PC answers at an address but not by its name; name and address are
        /// inserted as given, with no defaults for empty values.
        /// </summary>
        public static string NameOnlySentence(string deviceLabel, string name, string address)
        {
            string device = string.IsNullOrEmpty(deviceLabel) ? "device" : deviceLabel;
            return "PC not found by its name: " + name + " does not answer from this PC, but the " + device
                + " PC answers at " + address
                + ". Paste the connection code again and press Use code (DradeZa then uses the address), or fix the name lookup on this network.";
        }

        /// <summary>
        /// Covers an open that succeeded but listed nothing, which this text treats as unproven
        /// because a saved sign-in that no longer works can look the same as an empty folder.
        /// </summary>
        public static string EmptyThroughGrantSentence(string deviceLabel, string unc)
        {
            string device = string.IsNullOrEmpty(deviceLabel) ? "device" : deviceLabel;
            return "Not proven: " + unc + " opened but listed nothing. If the " + device
                + " folder is not empty, Windows' saved sign-in no longer works there (its password changed, or the account is locked): "
                + KitHint(device)
                + " and paste the new code into Connection code. With DradeZa's File system permission on (Windows Settings > Privacy & security > File system), Test connection names the part that failed.";
        }

        /// <summary>
        /// Adds a parenthesised cause for the sign-in codes that have one and an empty string
        /// otherwise, so the caller can always append it before the closing period.
        /// </summary>
        private static string SignInReason(int code, string pcName)
        {
            switch (code)
            {
                case ErrorAccountLockedOut:
                    return " (the account is locked)";
                case ErrorAccountDisabled:
                    return " (the account is turned off)";
                case ErrorPasswordExpired:
                case ErrorPasswordMustChange:
                    return " (its password has expired)";
                case ErrorSessionCredentialConflict:
                    return " (this PC already uses another sign-in for " + pcName + ")";
                default:
                    return string.Empty;
            }
        }

        private static string KitHint(string device)
        {
            return "run SHARE-DeviceFolder.cmd on the " + device + " PC again";
        }

        private static string Capital(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            // Only the first character is upper-cased, with the invariant culture; the rest of the
            // string is kept as is.
            return char.ToUpperInvariant(s[0]).ToString() + s.Substring(1);
        }
    }
}
