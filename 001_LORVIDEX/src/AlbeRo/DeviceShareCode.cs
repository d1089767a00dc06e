using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AlbeRo
{
    /// <summary>
    /// The connection code the share kit (SHARE-DeviceFolder.cmd) prints on a device PC:
    /// "IASHARE1." followed by base64url JSON {"kind","pc","addresses":[...],"share","user","password"}.
    /// It names the PC, the addresses it answered on, the share and the sign-in made for it.
    /// </summary>
    public sealed class DeviceShareCode
    {
        public const string Prefix = "IASHARE1.";

        public string Kind { get; private set; }
        public string Pc { get; private set; }
        public List<string> Addresses { get; private set; } = new List<string>();
        public string Share { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }

        /// <summary>The sign-in as Windows wants it for a local account of the device PC: PC\user.</summary>
        public string Account
        {
            get { return string.IsNullOrEmpty(User) || User.Contains("\\") || User.Contains("@") ? User : Pc + "\\" + User; }
        }

        /// <summary>Where to try the share: the addresses first, then the PC name.</summary>
        public IEnumerable<string> Hosts
        {
            get { return Addresses.Concat(new[] { Pc }).Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase); }
        }

        public string UncFor(string host)
        {
            return "\\\\" + host + "\\" + Share;
        }

        public static bool TryParse(string text, out DeviceShareCode code)
        {
            code = null;
            string trimmed = (text ?? string.Empty).Trim();
            if (!trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                string body = trimmed.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
                body = body.PadRight(body.Length + (4 - body.Length % 4) % 4, '=');
                JObject json = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body)));
                DeviceShareCode parsed = new DeviceShareCode
                {
                    Kind = ((string)json["kind"] ?? string.Empty).Trim().ToLowerInvariant(),
                    Pc = ((string)json["pc"] ?? string.Empty).Trim(),
                    Share = ((string)json["share"] ?? string.Empty).Trim(),
                    User = ((string)json["user"] ?? string.Empty).Trim(),
                    Password = (string)json["password"] ?? string.Empty
                };
                foreach (JToken address in (json["addresses"] as JArray) ?? new JArray())
                {
                    string value = ((string)address ?? string.Empty).Trim();
                    if (value.Length > 0 && !parsed.Addresses.Contains(value, StringComparer.OrdinalIgnoreCase))
                        parsed.Addresses.Add(value);
                }
                if (parsed.Pc.Length == 0 || parsed.Share.Length == 0 || parsed.User.Length == 0)
                    return false;
                code = parsed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is Newtonsoft.Json.JsonException || ex is ArgumentException)
            {
                return false;
            }
        }

        public static string KindLabel(string kind)
        {
            switch ((kind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "cirrus": return "CIRRUS";
                case "optos": return "Optos";
                case "eyesuite": return "EyeSuite";
                case "heyex": return "HEYEX";
                case "keratograph": return "Keratograph";
                case "cellchek": return "CellChek";
                case "imagenet": return "IMAGEnet";
                default: return string.IsNullOrWhiteSpace(kind) ? "device" : kind.Trim();
            }
        }

        public static bool IsIPv4(string host)
        {
            IPAddress address;
            return !string.IsNullOrWhiteSpace(host) && host.Count(c => c == '.') == 3
                && IPAddress.TryParse(host.Trim(), out address) && address.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>Splits \\host\share[\more] into host and share.</summary>
        public static bool TryParseUnc(string path, out string host, out string share)
        {
            host = null;
            share = null;
            string text = (path ?? string.Empty).Trim();
            if (!text.StartsWith("\\\\", StringComparison.Ordinal))
                return false;
            string[] parts = text.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return false;
            host = parts[0];
            share = parts[1];
            return true;
        }
    }
}
