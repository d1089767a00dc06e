using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>Immutable components parsed from a Vantage exam filename.
    /// Eye is 'L' or 'R'; Tier is 'S' (secondary, jpg) or 'P' (primary, tif).</summary>
    public sealed class VantageParsedName
    {
        internal VantageParsedName(string prefixRefCode, DateTime sessionDateTime, char eye, int serial, char tier)
        {
            PrefixRefCode = prefixRefCode;
            SessionDateTime = sessionDateTime;
            Eye = eye;
            Serial = serial;
            Tier = tier;
        }

        public string PrefixRefCode { get; }
        public DateTime SessionDateTime { get; }
        public char Eye { get; }
        public int Serial { get; }
        public char Tier { get; }
    }

    /// <summary>Parser and constructor for Vantage exam filenames. The
    /// grammar is a RefCode prefix, the session date and time joined by "@",
    /// one of L or R followed by a decimal serial, and the tier/extension.
    /// Names containing path separators or drive syntax are rejected; this
    /// class performs no filesystem access.</summary>
    public static class VantageFileNames
    {
        private static readonly Regex FileNamePattern = new Regex(
            "^(?<prefix>.+)-(?<date>[0-9]{8})@(?<time>[0-9]{6})-" +
            "(?<eye>[LR])(?<serial>[0-9]+)-(?<tier>[PS])\\.(?<extension>tif|jpg)$",
            RegexOptions.CultureInvariant);

        public static bool TryParseSecondary(string fileName, out VantageParsedName parsed)
        {
            return TryParse(fileName, 'S', "jpg", out parsed);
        }

        public static bool TryParsePrimary(string fileName, out VantageParsedName parsed)
        {
            return TryParse(fileName, 'P', "tif", out parsed);
        }

        public static string PrimaryFileNameFor(VantageParsedName parsed) { return FileNameFor(parsed, 'P', "tif"); }
        public static string SecondaryFileNameFor(VantageParsedName parsed) { return FileNameFor(parsed, 'S', "jpg"); }

        private static bool TryParse(
            string fileName,
            char expectedTier,
            string expectedExtension,
            out VantageParsedName parsed)
        {
            parsed = null;
            if (string.IsNullOrEmpty(fileName)) return false;
            // The grammar defines a leaf name. Rejecting separators and drive
            // syntax here proves the property without trusting callers.
            if (fileName.IndexOf('/') >= 0 || fileName.IndexOf('\\') >= 0 || fileName.IndexOf(':') >= 0)
                return false;
            Match match = FileNamePattern.Match(fileName);
            if (!match.Success || match.Groups["tier"].Value[0] != expectedTier ||
                !string.Equals(match.Groups["extension"].Value, expectedExtension, StringComparison.Ordinal))
                return false;

            DateTime captured;
            if (!DateTime.TryParseExact(
                    match.Groups["date"].Value + match.Groups["time"].Value,
                    "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out captured))
            {
                return false;
            }
            int serial;
            if (!int.TryParse(match.Groups["serial"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out serial))
                return false;

            parsed = new VantageParsedName(
                match.Groups["prefix"].Value,
                DateTime.SpecifyKind(captured, DateTimeKind.Unspecified),
                match.Groups["eye"].Value[0],
                serial,
                expectedTier);
            return true;
        }

        private static string FileNameFor(VantageParsedName parsed, char tier, string extension)
        {
            if (parsed == null) throw new ArgumentNullException("parsed");
            return parsed.PrefixRefCode +
                "-" +
                parsed.SessionDateTime.ToString("yyyyMMdd@HHmmss", CultureInfo.InvariantCulture) +
                "-" +
                parsed.Eye +
                parsed.Serial.ToString(CultureInfo.InvariantCulture) +
                "-" +
                tier +
                "." +
                extension;
        }
    }
}
