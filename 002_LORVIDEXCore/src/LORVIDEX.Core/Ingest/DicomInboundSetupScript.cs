/*
 * Supplies the embedded PowerShell setup script and its .cmd launcher as text, re-reading the
 * assembly's manifest resources on every property access. PowerShellFor can rewrite the script's
 * default PackageFamilyName parameter line with a value from the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Ingest
{
    // Source of the per-user inbound setup. The script is an embedded resource, emitted
    // with CRLF line endings so Windows PowerShell 5.1 accepts it without a UTF-8 BOM.
    public static class DicomInboundSetupScript
    {
        public const string PowerShellFileName = "Enable-DicomInbound.ps1";
        public const string LauncherFileName = "ENABLE-DicomInbound.cmd";
        public const string TaskName = "DradeZaDicomInbound";
        public const string DefaultPackageFamilyName = "FensaRia.DradeZa_ytf96cz97jc64";

        private const string PowerShellResource = "LORVIDEX.Core.Ingest.Enable-DicomInbound.ps1";
        private const string LauncherResource = "LORVIDEX.Core.Ingest.ENABLE-DicomInbound.cmd";
        private const string DefaultParameterLine =
            "[string]$PackageFamilyName = 'FensaRia.DradeZa_ytf96cz97jc64'";

        public static string PowerShellText { get { return Read(PowerShellResource); } }
        public static string LauncherText { get { return Read(LauncherResource); } }

        // Substitutes a well-formed package family name for the script's default.
        public static string PowerShellFor(string packageFamilyName)
        {
            string script = PowerShellText;
            // The script is returned unchanged for a blank name, a name that fails the pattern, or
            // the default name itself.
            if (string.IsNullOrWhiteSpace(packageFamilyName) ||
                !PackageFamilyNamePattern.IsMatch(packageFamilyName) ||
                string.Equals(packageFamilyName, DefaultPackageFamilyName, StringComparison.Ordinal))
                return script;
            // This is a plain text replacement: if the script lacks the exact
            // DefaultParameterLine, nothing changes.
            return script.Replace(DefaultParameterLine,
                "[string]$PackageFamilyName = '" + packageFamilyName + "'");
        }

        /// <summary>
        /// Allows 3 to 128 letters, digits, dots, underscores and hyphens; no quote character can
        /// pass, so the value cannot close the single-quoted literal it is inserted into.
        /// </summary>
        private static readonly Regex PackageFamilyNamePattern =
            new Regex("^[A-Za-z0-9._-]{3,128}$", RegexOptions.CultureInvariant);

        private static string Read(string resourceName)
        {
            using (Stream stream = typeof(DicomInboundSetupScript).GetTypeInfo().Assembly
                .GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("Embedded script missing: " + resourceName);
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
        }
    }
}
