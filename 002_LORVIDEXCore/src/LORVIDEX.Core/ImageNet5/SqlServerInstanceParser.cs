using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// One SQL Server instance named by the SQL Server Browser: the host that answered,
    /// the instance it serves, and — when the Browser reported one — its version and the
    /// TCP port it listens on.
    /// </summary>
    public sealed class SqlServerInstanceInfo
    {
        public SqlServerInstanceInfo(string host, string instance, string version, int? tcpPort)
        {
            Host = (host ?? string.Empty).Trim();
            Instance = (instance ?? string.Empty).Trim();
            Version = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
            TcpPort = tcpPort;
        }

        /// <summary>The host exactly as the Browser answered it: a NetBIOS name, an FQDN or an IP.</summary>
        public string Host { get; private set; }

        public string Instance { get; private set; }

        public string Version { get; private set; }

        public int? TcpPort { get; private set; }

        /// <summary>"host\INSTANCE".</summary>
        public string DisplayName
        {
            get { return Host + "\\" + Instance; }
        }
    }

    /// <summary>
    /// Reads the answer to a SQL Server Browser enumeration packet: one instance per
    /// ';;'-terminated group of key/value pairs.
    ///
    /// This is a pure function over bytes so that the parsing is unit tested separately
    /// from the UDP socket that fetches the bytes.
    /// </summary>
    public static class SqlBrowserResponseParser
    {
        /// <summary>The only response message an SVR_RESP can be.</summary>
        public const byte ResponseHeader = 0x05;

        /// <summary>1 byte message type + a little-endian UInt16 byte count.</summary>
        public const int HeaderLength = 3;

        /// <summary>
        /// Parses one datagram. Anything that is not a well-formed enumeration answer —
        /// a wrong type byte, a truncated header, an empty body — yields no instances.
        /// The declared length is trusted only up to what the datagram actually holds,
        /// so a sender cannot make the parser read past the buffer.
        /// </summary>
        public static IReadOnlyList<SqlServerInstanceInfo> Parse(byte[] datagram)
        {
            List<SqlServerInstanceInfo> instances = new List<SqlServerInstanceInfo>();
            if (datagram == null || datagram.Length < HeaderLength || datagram[0] != ResponseHeader)
                return instances;

            int declared = datagram[1] | (datagram[2] << 8);
            int available = datagram.Length - HeaderLength;
            int usable = Math.Min(declared, available);
            if (usable <= 0)
                return instances;

            // The Browser answers in ASCII.
            string text;
            try
            {
                text = Encoding.ASCII.GetString(datagram, HeaderLength, usable);
            }
            catch
            {
                return instances;
            }
            return ParseText(text);
        }

        /// <summary>
        /// Parses the payload: <c>ServerName;HOST;InstanceName;NAME;IsClustered;No;Version;11.0.7001.0;tcp;1433;;</c>,
        /// repeated once per instance. Fields pair up as name;value, and an empty name
        /// closes the current instance.
        /// </summary>
        public static IReadOnlyList<SqlServerInstanceInfo> ParseText(string text)
        {
            List<SqlServerInstanceInfo> instances = new List<SqlServerInstanceInfo>();
            if (string.IsNullOrEmpty(text)) return instances;

            string[] fields = text.Split(';');
            Dictionary<string, string> pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            int i = 0;
            while (i < fields.Length)
            {
                string name = fields[i].Trim();
                if (name.Length == 0)
                {
                    Flush(pending, instances);
                    i += 1;
                    continue;
                }

                string value = (i + 1) < fields.Length ? fields[i + 1] : string.Empty;
                if (!pending.ContainsKey(name)) pending[name] = value;
                i += 2;
            }
            Flush(pending, instances);
            return instances;
        }

        private static void Flush(Dictionary<string, string> fields, List<SqlServerInstanceInfo> result)
        {
            if (fields.Count == 0) return;

            string server, instance;
            fields.TryGetValue("ServerName", out server);
            fields.TryGetValue("InstanceName", out instance);
            server = (server ?? string.Empty).Trim();
            instance = (instance ?? string.Empty).Trim();

            if (server.Length > 0 && instance.Length > 0
                && !ContainsControlCharacters(server) && !ContainsControlCharacters(instance))
            {
                string version;
                fields.TryGetValue("Version", out version);

                string tcp;
                int? port = null;
                if (fields.TryGetValue("tcp", out tcp))
                {
                    int parsed;
                    if (int.TryParse((tcp ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out parsed)
                        && parsed > 0 && parsed <= 65535)
                        port = parsed;
                }

                result.Add(new SqlServerInstanceInfo(server, instance, version, port));
            }
            fields.Clear();
        }

        private static bool ContainsControlCharacters(string value)
        {
            foreach (char c in value)
            {
                if (char.IsControl(c)) return true;
            }
            return false;
        }
    }
}
