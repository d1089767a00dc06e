/*
 * Generates Windows batch scripts as text. BuildDeviceScript produces one that stores an optional
 * sign-in, maps a share to a drive letter with fallbacks and proves write access. BuildShareScript
 * produces one that elevates itself and creates a network share per device folder. Path and letter
 * inputs pass through NormalizeDriveLetter, ServerOf and FindstrPattern before being embedded as
 * batch variables, and every line goes through Line so the output uses CRLF endings. Each call
 * builds a fresh StringBuilder; nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// Writes the batch scripts that connect a device PC to its share and that
    /// share the device folders on this PC.
    /// </summary>
    public static partial class DeviceShareSetupScript
    {
        private const string Crlf = "\r\n";

        /// <summary>
        /// Drive letters tried in this order when the wanted letter is taken; FallbackDriveLetters
        /// removes the wanted letter from it.
        /// </summary>
        public const string DriveLetterOrder = "UVWXYZHIJKLMNOPQRST";
        public const string DefaultDriveLetter = "U";

        public static IReadOnlyList<string> FallbackDriveLetters(string wanted)
        {
            // The wanted letter is normalized first, so "w:" or "W:\" still removes W; an invalid
            // value normalizes to null, matches nothing, and the whole order is returned.
            string skip = NormalizeDriveLetter(wanted);
            return DriveLetterOrder
                .Select(c => c.ToString())
                .Where(letter => letter != skip)
                .ToList();
        }

        public static string FileNameFor(string deviceName)
        {
            return "Setup-" + SafeFileName(deviceName) + ".cmd";
        }

        /// <summary>
        /// Keeps letters, digits, hyphens and underscores, turns spaces and dots into hyphens and
        /// drops everything else, then trims outer hyphens. "Lab PC 2.0" becomes "Lab-PC-2-0", and
        /// input that leaves nothing, such as "...", falls back to "device".
        /// </summary>
        public static string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "device";
            }

            var builder = new StringBuilder();
            foreach (char c in name.Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    builder.Append(c);
                }
                else if (c == ' ' || c == '.')
                {
                    builder.Append('-');
                }
            }

            string safe = builder.ToString().Trim('-');
            return safe.Length == 0 ? "device" : safe;
        }

        public static bool IsValidDriveLetter(string value)
        {
            return NormalizeDriveLetter(value) != null;
        }

        public static string NormalizeDriveLetter(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Trailing colons and backslashes are stripped, so "d", "d:" and " d:\ " all reduce to
            // the single character d, which becomes "D"; "AB" or "1" give null.
            string trimmed = value.Trim().TrimEnd(':', '\\').Trim();
            if (trimmed.Length != 1)
            {
                return null;
            }

            char letter = char.ToUpperInvariant(trimmed[0]);
            if (letter < 'A' || letter > 'Z')
            {
                return null;
            }
            return letter.ToString();
        }

        /// <summary>
        /// The share path is checked for a leading double backslash and a server part, and the
        /// drive letter is normalized, before anything is written. Invalid input throws
        /// ArgumentException rather than producing a script with a broken path or letter.
        /// </summary>
        public static string BuildDeviceScript(string deviceName, string sharePath, string driveLetter, string signInUser)
        {
            if (string.IsNullOrWhiteSpace(sharePath) || !sharePath.StartsWith("\\\\"))
            {
                throw new ArgumentException("The network share path must look like \\\\computer\\folder.", nameof(sharePath));
            }

            string letter = NormalizeDriveLetter(driveLetter);
            if (letter == null)
            {
                throw new ArgumentException("The drive letter must be one letter, A to Z.", nameof(driveLetter));
            }

            string server = ServerOf(sharePath);
            if (string.IsNullOrEmpty(server))
            {
                throw new ArgumentException("The network share path must name the computer.", nameof(sharePath));
            }

            string device = string.IsNullOrWhiteSpace(deviceName) ? "device" : deviceName.Trim();
            string user = (signInUser ?? string.Empty).Trim();
            // An empty user means no cmdkey step; the :failcred label further down is emitted
            // under the same condition, so every goto in the script has a target.
            bool storesSignIn = user.Length > 0;
            string fallbacks = string.Join(" ", FallbackDriveLetters(letter));

            var script = new StringBuilder();
            Line(script, "@echo off");
            Line(script, "setlocal EnableExtensions");
            Line(script, "rem Written by DradeZa for the " + device + " computer. Double-click it there.");
            Line(script, "set \"share=" + sharePath + "\"");
            // sharerx holds the escaped form used by findstr in regular-expression mode, while
            // share keeps the literal path for net use and the messages.
            Line(script, "set \"sharerx=" + FindstrPattern(sharePath) + "\"");
            Line(script, "set \"letter=" + letter + ":\"");
            Line(script, "set \"server=" + server + "\"");
            Line(script, "set \"user=" + user + "\"");
            Line(script, "set \"device=" + device + "\"");
            Line(script, "title DradeZa - connect this computer to %share%");
            Line(script, "echo.");
            Line(script, "echo Connecting this computer, %COMPUTERNAME%, to %share% as drive %letter% for the %device%.");
            Line(script, "echo.");

            if (storesSignIn)
            {
                Line(script, "rem 1. Sign-in for %server%, stored by Windows so the drive reconnects after a restart.");
                Line(script, "echo Type the password for %user% when asked. It is stored on this computer only.");
                Line(script, "cmdkey /add:%server% /user:%user% /pass");
                Line(script, "if errorlevel 1 goto failcred");
            }

            Line(script, "rem 2. Use %letter%. If this computer already uses it for something else, use the share's letter or the next free one.");
            Line(script, "set \"wanted=%letter%\"");
            // net use on a letter fails when the letter is not a network mapping, which sends
            // control to :checklocal. When it is mapped, findstr checks whether the mapping line
            // ends with a space, this share and optional spaces. On a match the old mapping is
            // deleted and remade at :map; otherwise another letter is chosen.
            Line(script, "net use %letter% >nul 2>&1");
            Line(script, "if errorlevel 1 goto checklocal");
            Line(script, "net use %letter% | findstr /i /r /c:\" %sharerx% *$\" >nul");
            Line(script, "if errorlevel 1 goto pickletter");
            Line(script, "net use %letter% /delete /y >nul 2>&1");
            Line(script, "goto map");
            Line(script, ":checklocal");
            // A letter that is neither mapped nor an existing local root is free and used
            // directly; a local disk falls through to :pickletter.
            Line(script, "if not exist %letter%\\ goto map");
            Line(script, ":pickletter");
            Line(script, "set \"letter=\"");
            // Two passes over the fallbacks: the first reuses a letter already mapped to this
            // share, the second takes the first free one. The "if not defined letter" guard stops
            // each loop from calling again once a subroutine has set letter.
            Line(script, "for %%L in (" + fallbacks + ") do if not defined letter call :sameshare %%L");
            Line(script, "for %%L in (" + fallbacks + ") do if not defined letter call :freeletter %%L");
            Line(script, "if not defined letter goto noletter");
            Line(script, "echo Drive %wanted% is already used on this computer for something else, so the %device% uses drive %letter%.");

            Line(script, ":map");
            Line(script, "rem 3. Map it, remembered for every later sign-in on this computer.");
            Line(script, "net use %letter% \"%share%\" /persistent:yes");
            Line(script, "if errorlevel 1 goto failmap");

            Line(script, "rem 4. Prove it: write this computer's check file through the network path. It stays there:");
            Line(script, "rem    the device card in DradeZa shows it.");
            Line(script, "set \"probe=%letter%\\ia-setup-check-%COMPUTERNAME%.txt\"");
            // A failed redirect and a file that is absent afterwards both count as a write
            // failure, so a mapping that cannot be written to ends at :failwrite.
            Line(script, ">\"%probe%\" echo %COMPUTERNAME% %DATE% %TIME% || goto failwrite");
            Line(script, "if not exist \"%probe%\" goto failwrite");
            Line(script, "echo.");
            Line(script, "echo PASS - drive %letter% is %share% and this computer can write to it.");
            Line(script, "echo In the %device% software, set the export folder to %letter%\\ or to %share%");
            Line(script, "goto end");

            Line(script, ":noletter");
            Line(script, "echo FAIL - drive %wanted% and every letter it could use instead (" + fallbacks + ") are already used on this computer.");
            Line(script, "echo Free one of them, or type a free letter on the %device% card in DradeZa and save this script again.");
            Line(script, "goto end");

            if (storesSignIn)
            {
                Line(script, ":failcred");
                Line(script, "echo FAIL - the sign-in for %server% was not stored. Run this script again and type the password.");
                Line(script, "goto end");
            }

            Line(script, ":failmap");
            Line(script, "echo FAIL - this computer could not connect to %share%");
            Line(script, "echo Check: %server% is on and on this network, the folder is shared on it, and the sign-in above is right.");
            Line(script, "goto end");
            Line(script, ":failwrite");
            Line(script, "echo FAIL - connected to %share% but could not write a file there.");
            Line(script, "echo On %server%, give the sign-in used here write permission on that shared folder, then run this again.");
            // The :end block leaves with exit /b, so the :sameshare and :freeletter subroutines
            // after it run only when reached through call.
            Line(script, ":end");
            Line(script, "echo.");
            Line(script, "pause");
            Line(script, "exit /b");

            Line(script, "rem A letter that already points to this share: reuse it (mapped again below).");
            Line(script, ":sameshare");
            // The subroutine argument %1 is a bare letter from the fallback list, hence the added
            // colon; stderr is discarded because net use fails here for unmapped letters.
            Line(script, "net use %1: 2>nul | findstr /i /r /c:\" %sharerx% *$\" >nul");
            Line(script, "if errorlevel 1 exit /b");
            Line(script, "net use %1: /delete /y >nul 2>&1");
            Line(script, "set \"letter=%1:\"");
            Line(script, "exit /b");

            Line(script, "rem A letter that is neither a network drive nor a disk on this computer.");
            Line(script, ":freeletter");
            Line(script, "net use %1: >nul 2>&1");
            // errorlevel 0 means the letter is a network drive, and an existing root means a local
            // disk; either way letter stays undefined and the loop moves on.
            Line(script, "if not errorlevel 1 exit /b");
            Line(script, "if exist %1:\\ exit /b");
            Line(script, "set \"letter=%1:\"");
            Line(script, "exit /b");

            return script.ToString();
        }

        public static string BuildShareScript(string inboxPath, IEnumerable<string> subfolderNames)
        {
            if (string.IsNullOrWhiteSpace(inboxPath))
            {
                throw new ArgumentException("The inbox folder is needed.", nameof(inboxPath));
            }

            // Trailing backslashes are removed so each share path can be built as the inbox, one
            // backslash and the share name.
            string inbox = inboxPath.Trim().TrimEnd('\\');
            // Names pass through InboxSharePath.ShareName and nulls are dropped. Duplicates that
            // differ only in case collapse into one, and sorting gives the script a stable order
            // of shares.
            List<string> shareNames = (subfolderNames ?? Enumerable.Empty<string>())
                .Select(name => InboxSharePath.ShareName(name))
                .Where(name => name != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var script = new StringBuilder();
            Line(script, "@echo off");
            Line(script, "setlocal EnableExtensions");
            Line(script, "title DradeZa - share the device folders on this PC");
            // net session needs administrator rights, so its failure triggers a relaunch of this
            // same script (%~f0 is its full path) elevated through PowerShell, and the unelevated
            // copy then exits.
            Line(script, "net session >nul 2>&1");
            Line(script, "if errorlevel 1 (");
            Line(script, "  echo Windows will ask for permission to create the shares on this PC.");
            Line(script, "  powershell -NoProfile -Command \"Start-Process -FilePath '%~f0' -Verb RunAs\"");
            Line(script, "  exit /b");
            Line(script, ")");
            Line(script, "echo Sharing the device folders under " + inbox + " on %COMPUTERNAME%:");
            Line(script, "echo.");

            if (shareNames.Count == 0)
            {
                Line(script, "echo   No device folders to share yet. Add devices in DradeZa first, then run this again.");
            }
            foreach (string shareName in shareNames)
            {
                Line(script, "call :share \"" + shareName + "\" \"" + inbox + "\\" + shareName + "\"");
            }

            Line(script, "echo.");
            Line(script, "echo Done. Each device card in DradeZa shows its folder as \\\\%COMPUTERNAME%\\^<folder^>");
            Line(script, "pause");
            Line(script, "exit /b");

            Line(script, ":share");
            // The :share subroutine skips a missing folder and a name that is already shared, so
            // running the script again creates only the shares still missing.
            Line(script, "if not exist \"%~2\\\" (echo   skipped %~1: folder %~2 does not exist & exit /b)");
            Line(script, "net share \"%~1\" >nul 2>&1");
            Line(script, "if not errorlevel 1 (echo   already shared: \\\\%COMPUTERNAME%\\%~1 & exit /b)");
            Line(script, "net share \"%~1=%~2\" /GRANT:Everyone,FULL /CACHE:None >nul 2>&1");
            Line(script, "if errorlevel 1 (echo   FAILED %~1 - run as admin: net share \"%~1=%~2\" /GRANT:Everyone,FULL & exit /b)");
            Line(script, "echo   shared: \\\\%COMPUTERNAME%\\%~1");
            Line(script, "exit /b");

            return script.ToString();
        }

        /// <summary>
        /// The share path with findstr's regular-expression characters escaped.
        /// </summary>
        public static string FindstrPattern(string sharePath)
        {
            var pattern = new StringBuilder();
            foreach (char c in sharePath ?? string.Empty)
            {
                // Backslash, dot, dollar, caret, square brackets and star each get a preceding
                // backslash: \\pc\a.b becomes \\\\pc\\a\.b.
                if ("\\.$^[]*".IndexOf(c) >= 0)
                {
                    pattern.Append('\\');
                }
                pattern.Append(c);
            }
            return pattern.ToString();
        }

        public static string ServerOf(string sharePath)
        {
            if (string.IsNullOrWhiteSpace(sharePath) || !sharePath.StartsWith("\\\\"))
            {
                return null;
            }

            // The server is the text after the leading double backslash up to the next backslash:
            // \\pc\share gives pc, \\pc gives pc, and \\\share gives an empty part and so null.
            string rest = sharePath.Substring(2);
            int slash = rest.IndexOf('\\');
            string server = slash < 0 ? rest : rest.Substring(0, slash);
            return string.IsNullOrWhiteSpace(server) ? null : server;
        }

        private static void Line(StringBuilder script, string text)
        {
            // CRLF is appended explicitly so every script line ends in CRLF whatever platform
            // builds it.
            script.Append(text).Append(Crlf);
        }
    }
}
