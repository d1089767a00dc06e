using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Where EyeSuite's database is, as the user sees it on the connection card: a PC name or IP
    /// address, a TCP port, a database name and a user. Checked when the settings are built: the
    /// usable values, and the plain reason when one is off.
    /// </summary>
    public sealed partial class EyeSuiteConnectionSettings
    {
        /// <summary>Where EyeSuite's database is on the same PC.</summary>
        public const string ThisPcHost = "127.0.0.1";

        /// <summary>The port EyeSuite's bundled MySQL listens on by default.</summary>
        public const int DefaultPort = 3306;

        public const string DefaultDatabase = "octosoft";
        public const string DefaultUser = "root";

        public EyeSuiteConnectionSettings(string host, string port, string database, string user)
        {
            Host = (host ?? string.Empty).Trim();
            var portText = (port ?? string.Empty).Trim();
            PortText = portText;
            int parsedPort;
            Port = portText.Length == 0
                ? DefaultPort
                : int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out parsedPort)
                    ? parsedPort
                    : -1;
            Database = string.IsNullOrWhiteSpace(database) ? DefaultDatabase : database.Trim();
            User = string.IsNullOrWhiteSpace(user) ? DefaultUser : user.Trim();
            Problem = FindProblem();
        }

        /// <summary>Where EyeSuite's database is: a PC's name on the network or an IP address, or
        /// <see cref="ThisPcHost"/>.</summary>
        public string Host { get; }

        /// <summary>The TCP port; <see cref="DefaultPort"/> when nothing was typed, -1 when
        /// <see cref="PortText"/> is not a whole number.</summary>
        public int Port { get; }

        /// <summary>The port exactly as typed (trimmed); empty means <see cref="DefaultPort"/>.</summary>
        public string PortText { get; }

        public string Database { get; }
        public string User { get; }

        public bool HasHost => Host.Length > 0;

        /// <summary>True when <see cref="Host"/> is this PC.</summary>
        public bool IsThisPc => HasHost && MySqlWireClient.IsThisComputer(Host);

        /// <summary>Why these settings cannot be used, as a plain sentence naming what to change; null
        /// when they can.</summary>
        public string Problem { get; }

        public bool IsUsable => Problem == null;

        /// <summary>user@host:port/database, for a diagnostics line; no password is inside it.</summary>
        public string Describe()
        {
            return User + "@" + Host + ":" + Port.ToString(CultureInfo.InvariantCulture) + "/" + Database;
        }

        /// <summary>The connection the wire client is to make. Only usable settings make one.</summary>
        public MySqlConnectionOptions ToOptions(string password, TimeSpan connectTimeout,
            TimeSpan readTimeout, TimeSpan queryTimeout)
        {
            if (!IsUsable) throw new InvalidOperationException(Problem);
            return new MySqlConnectionOptions
            {
                Host = Host,
                Port = Port,
                User = User,
                Password = string.IsNullOrEmpty(password) ? null : password,
                Database = Database,
                ConnectTimeout = connectTimeout,
                ReadTimeout = readTimeout,
                QueryTimeout = queryTimeout
            };
        }

        private string FindProblem()
        {
            if (!HasHost)
            {
                return "Choose the EyeSuite PC: This PC, or type the other PC's name or IP address. " +
                       "Then press Test connection.";
            }

            IPAddress literal;
            if (!MySqlWireClient.TryParseAddressLiteral(Host, out literal)
                && (!SafeHostName.IsMatch(Host) || IsDigitsAndDots(Host) || Host.IndexOf(':') >= 0))
            {
                // Not an IP address: a name must not look like a broken address either.
                return "'" + Host + "' is not a computer name or a full IP address (like 192.168.1.20). " +
                       "Check 'EyeSuite PC' on this card.";
            }

            if (Port < 1 || Port > 65535)
            {
                return "The port must be a number from 1 to 65535 (EyeSuite's MySQL normally uses " +
                       DefaultPort.ToString(CultureInfo.InvariantCulture) + "). Check Port on this card.";
            }

            if (!SafeDatabaseName.IsMatch(Database))
            {
                return "'" + Database + "' is not a database name (EyeSuite's is usually " +
                       DefaultDatabase + "). Check Database on this card.";
            }

            if (User.Length > 80 || User.IndexOf('\0') >= 0)
            {
                return "That is not a MySQL user name (EyeSuite's is usually " + DefaultUser +
                       "). Check User on this card.";
            }

            return null;
        }

        private static bool IsDigitsAndDots(string text)
        {
            foreach (var c in text)
            {
                if ((c < '0' || c > '9') && c != '.') return false;
            }
            return text.Length > 0;
        }

        private static readonly Regex SafeDatabaseName = new Regex(
            @"\A[A-Za-z0-9_$]{1,64}\z", RegexOptions.CultureInvariant);

        private static readonly Regex SafeHostName = new Regex(
            @"\A[A-Za-z0-9_.:\[\]-]{1,253}\z", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The database signed in and answered, but it is not EyeSuite's: the tables EyeSuite's data is
    /// read from are missing.
    /// </summary>
    public sealed class EyeSuiteDatabaseNotRecognizedException : Exception
    {
        public EyeSuiteDatabaseNotRecognizedException(string message) : base(message)
        {
        }
    }
}
