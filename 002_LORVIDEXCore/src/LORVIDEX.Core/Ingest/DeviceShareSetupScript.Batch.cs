using System;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The instrument setup batch script of the settings page's device card (Save Device Setup Script): it maps the device's
    /// shared folder on the instrument as a drive letter with the share sign-in, and keeps that sign-in for the PC.
    /// The password is written into the script; the page says so before it is saved.
    /// </summary>
    public static partial class DeviceShareSetupScript
    {
        /// <summary>The share sign-in the script uses.</summary>
        public sealed class Credential
        {
            public string User { get; set; }
            public string Password { get; set; }
        }

        /// <summary>The network path of a device's folder on this PC (\\PC\folder) that the instrument maps as its drive letter.</summary>
        public static string FormatSharedPath(string driveLetter, string folderName)
        {
            return "\\\\" + Environment.MachineName + "\\" + (folderName ?? string.Empty).Trim().Trim('\\');
        }

        /// <summary>The file name the save dialog suggests (without its extension).</summary>
        public static string SuggestedFileName(string deviceName)
        {
            return "Setup-" + SafeFileName(deviceName);
        }

        /// <summary>
        /// The batch script: it checks it runs for this PC, maps \\PC\device as the drive letter with the sign-in, writes
        /// a test file there and keeps the sign-in with cmdkey once that worked.
        /// </summary>
        public static string BuildSetupScript(string deviceName, string driveLetter, string user, string password,
            string localFolderPath, string machineName, DateTime generatedAt)
        {
            if (string.IsNullOrWhiteSpace(user) || user.IndexOf('"') >= 0)
            {
                throw new ArgumentException("The share sign-in must be a name without quotes.", nameof(user));
            }

            if (string.IsNullOrEmpty(password) || password.IndexOf('"') >= 0 || password.IndexOf('%') >= 0)
            {
                throw new ArgumentException("This password cannot go into a batch script (it has a quote or a percent sign).", nameof(password));
            }

            string machine = (machineName ?? string.Empty).Trim();
            string share = SafeFileName(deviceName);
            string letter = NormalizeDriveLetter(driveLetter) ?? DefaultDriveLetter;
            string path = "\\\\" + machine + "\\" + share;
            string account = user.Contains("\\") ? user : machine + "\\" + user;
            var script = new StringBuilder();
            script.AppendLine("@echo off");
            script.AppendLine("rem Instrument setup for " + (deviceName ?? "device") + ", made "
                + generatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " on " + machine + " for " + localFolderPath);
            script.AppendLine("ping -n 1 " + machine + " >nul 2>&1 || (echo FAIL: " + machine + " cannot be reached from %COMPUTERNAME%. & pause & exit /b 1)");
            script.AppendLine("net use " + letter + ": /delete /y >nul 2>&1");
            script.AppendLine("net use " + letter + ": \"" + path + "\" \"/user:" + account + "\" \"" + password + "\" /persistent:yes || (echo FAIL: " + path + " could not be mapped as " + letter + ":. & pause & exit /b 1)");
            script.AppendLine("echo %COMPUTERNAME% %DATE% %TIME%> \"" + letter + ":\\setup-check-%COMPUTERNAME%.txt\" || (echo FAIL: " + letter + ": cannot be written to. & pause & exit /b 1)");
            script.AppendLine("cmdkey \"/add:" + machine + "\" \"/user:" + account + "\" \"/pass:" + password + "\" >nul");
            script.AppendLine("echo PASS: " + letter + ": is " + path + ". In the device software, save to " + letter + ":\\");
            script.AppendLine("pause");
            // Only a script with non-ASCII text switches cmd.exe to UTF-8; a plain one stays as it was.
            string text = script.ToString();
            return Ascii.IsValid(text) ? text : text.Insert(text.IndexOf('\n') + 1, "chcp 65001 >nul" + Environment.NewLine);
        }

        /// <summary>The script's bytes as cmd.exe reads them: UTF-8 text without a byte order mark, with CRLF line ends.</summary>
        public static byte[] EncodeForWriting(string content)
        {
            string text = (content ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
            return new UTF8Encoding(false).GetBytes(text);
        }
    }
}
