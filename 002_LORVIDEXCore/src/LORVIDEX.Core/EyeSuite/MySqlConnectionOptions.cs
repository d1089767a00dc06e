/*
 * Holds the settings for reaching a MySQL server, each with a default, and gives a text form that
 * shows the target without the password.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// Where and how to connect to a MySQL server. The password is never serialised.
    /// </summary>
    public sealed class MySqlConnectionOptions
    {
        public const int DefaultPort = 3306;

        public string Host { get; set; } = "127.0.0.1";

        public int Port { get; set; } = DefaultPort;

        public string User { get; set; } = "root";

        /// <summary>
        /// Each attribute hides the password from a different serializer: Json.NET, XmlSerializer
        /// and data-contract serialisation.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        [IgnoreDataMember]
        public string Password { get; set; }

        public string Database { get; set; }

        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

        public TimeSpan LoginTimeout { get; set; } = TimeSpan.FromSeconds(45);

        public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(60);

        public TimeSpan QueryTimeout { get; set; } = TimeSpan.FromMinutes(5);

        public int MaxPacketBytes { get; set; } = 16777216;

        public long MaxResultBytes { get; set; } = 1073741824L;

        public override string ToString() =>
            User + "@" + Host + ":" + Port.ToString(CultureInfo.InvariantCulture) +
            (string.IsNullOrEmpty(Database) ? "" : "/" + Database);
    }
}
