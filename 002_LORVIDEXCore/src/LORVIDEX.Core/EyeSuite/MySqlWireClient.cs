using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Wire = MySqlConnector;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// EyeSuite's MySQL, read only, over MySqlConnector: one connection per client, every statement
    /// checked by <see cref="MySqlReadOnlyGuard"/> before it is sent, and the rows handed back as the
    /// text the server's values read as.
    /// </summary>
    public sealed class MySqlWireClient : IMySqlQueryExecutor, IDisposable
    {
        private const string ServerVersionKey = "MySqlWireClient.ServerVersion";
        private const string AuthPluginKey = "MySqlWireClient.AuthenticationPlugin";
        private const int Utf8CharacterSet = 33;
        private static readonly Regex AuthMethod = new Regex("Authentication method '([^']+)'");

        private readonly Wire.MySqlConnection mConnection;
        private readonly long mMaxResultBytes;
        private bool mBroken;

        private MySqlWireClient(Wire.MySqlConnection connection, MySqlConnectionOptions options)
        {
            mConnection = connection;
            mMaxResultBytes = options.MaxResultBytes;
            ServerVersion = connection.ServerVersion;
        }

        public string ServerVersion { get; }

        /// <summary>The server's default sign-in method; null when the server does not say (before MySQL 5.6).</summary>
        public string AuthenticationPlugin { get; private set; }

        /// <summary>True once the connection is closed or a read failed other than by a server error.</summary>
        public bool IsBroken => mBroken || mConnection.State != System.Data.ConnectionState.Open;

        public static MySqlWireClient Connect(MySqlConnectionOptions options,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            var builder = new Wire.MySqlConnectionStringBuilder
            {
                Server = options.Host,
                Port = (uint)options.Port,
                UserID = options.User,
                Password = options.Password ?? string.Empty,
                Database = options.Database ?? string.Empty,
                Pooling = false,
                ConnectionTimeout = Seconds(options.ConnectTimeout),
                DefaultCommandTimeout = Seconds(options.QueryTimeout),
                // Values stay as the server keeps them: no Guid or bool columns, zero dates allowed.
                GuidFormat = Wire.MySqlGuidFormat.None,
                TreatTinyAsBoolean = false,
                AllowZeroDateTime = true,
            };
            var connection = new Wire.MySqlConnection(builder.ConnectionString);
            try
            {
                connection.OpenAsync(cancellationToken).GetAwaiter().GetResult();
            }
            catch (Exception error)
            {
                connection.Dispose();
                if (error is OperationCanceledException) throw;
                throw Translate(error, null);
            }
            var client = new MySqlWireClient(connection, options);
            try
            {
                MySqlResultSet plugin = client.Query("SHOW VARIABLES LIKE 'default_authentication_plugin'", cancellationToken);
                client.AuthenticationPlugin = plugin.Rows.Count == 0 ? null : plugin.Rows[0].GetString(1);
            }
            catch (Exception error) when (error is MySqlException || error is TimeoutException)
            {
            }
            return client;
        }

        public MySqlResultSet Query(string sql, CancellationToken cancellationToken)
        {
            MySqlReadOnlyGuard.EnsureReadOnly(sql);
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using (var command = new Wire.MySqlCommand(sql, mConnection))
                using (Wire.MySqlDataReader reader = command.ExecuteReader())
                {
                    var columns = new List<MySqlColumn>();
                    // Only the name and whether the values are bytes are known here; the wire's type codes are not.
                    for (int i = 0; i < reader.FieldCount; i++)
                        columns.Add(new MySqlColumn(null, null, reader.GetName(i), reader.GetName(i),
                            reader.GetFieldType(i) == typeof(byte[]) ? MySqlColumn.BinaryCharacterSet : Utf8CharacterSet,
                            0, 0, 0, 0));
                    var rows = new List<MySqlRow>();
                    long bytes = 0;
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var values = new byte[reader.FieldCount][];
                        for (int i = 0; i < values.Length; i++)
                        {
                            values[i] = TextOf(reader.GetValue(i));
                            bytes += values[i] == null ? 0 : values[i].Length;
                        }
                        if (bytes > mMaxResultBytes)
                            throw new MySqlException("The result is larger than "
                                + mMaxResultBytes.ToString(CultureInfo.InvariantCulture) + " bytes.");
                        rows.Add(new MySqlRow(values));
                    }
                    return new MySqlResultSet(columns, rows);
                }
            }
            catch (Exception error)
            {
                Exception translated = error is OperationCanceledException ? error : Translate(error, ServerVersion);
                if (!(translated is MySqlException server && server.IsServerError))
                    mBroken = true;
                throw translated;
            }
        }

        public void Dispose()
        {
            mConnection.Dispose();
        }

        /// <summary>The server version a failure came from; null when it came before the server said it.</summary>
        public static string FailureServerVersion(Exception error)
        {
            return error == null ? null : error.Data[ServerVersionKey] as string;
        }

        /// <summary>The sign-in method a failed sign-in named; null when it named none.</summary>
        public static string FailureServerAuthPlugin(Exception error)
        {
            return error == null ? null : error.Data[AuthPluginKey] as string;
        }

        /// <summary>Whether a failure got as far as the server; null when that is not known.</summary>
        public static bool? FailureReachedServer(Exception error)
        {
            for (Exception cause = error; cause != null; cause = cause.InnerException)
            {
                if (cause is MySqlException server && server.IsServerError) return true;
                if (cause is SocketException || cause is TimeoutException) return false;
                if (cause is Wire.MySqlException wire && wire.SqlState == null
                    && wire.ErrorCode == Wire.MySqlErrorCode.UnableToConnectToHost) return false;
            }
            return FailureServerVersion(error) != null ? true : null;
        }

        /// <summary>True for this PC's own name, localhost, a loopback address or an address of this PC.</summary>
        public static bool IsThisComputer(string host)
        {
            string text = (host ?? string.Empty).Trim();
            if (string.Equals(text, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return true;
            IPAddress address;
            if (!TryParseAddressLiteral(text, out address)) return false;
            if (IPAddress.IsLoopback(address)) return true;
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                    .Any(unicast => unicast.Address.Equals(address));
            }
            catch (NetworkInformationException)
            {
                return false;
            }
        }

        /// <summary>A whole IP address: four dotted numbers, or IPv6 (in brackets or not). Shorthand like "10.1" is no address.</summary>
        public static bool TryParseAddressLiteral(string host, out IPAddress address)
        {
            address = null;
            string text = (host ?? string.Empty).Trim();
            if (text.Length > 2 && text[0] == '[' && text[text.Length - 1] == ']')
                text = text.Substring(1, text.Length - 2);
            IPAddress parsed;
            if (!IPAddress.TryParse(text, out parsed)
                || (parsed.AddressFamily == AddressFamily.InterNetwork && text.Split('.').Length != 4))
                return false;
            address = parsed;
            return true;
        }

        private static Exception Translate(Exception error, string serverVersion)
        {
            Exception translated = error;
            var wire = error as Wire.MySqlException;
            if (wire != null && wire.ErrorCode == Wire.MySqlErrorCode.CommandTimeoutExpired)
                translated = new TimeoutException(wire.Message, wire);
            else if (wire != null && wire.SqlState != null)
                translated = new MySqlException(wire.Number, wire.SqlState, wire.Message);
            else if (wire != null || error is NotSupportedException)
                translated = new MySqlException(error.Message, error);
            Match plugin = AuthMethod.Match(error.Message ?? string.Empty);
            if (plugin.Success) translated.Data[AuthPluginKey] = plugin.Groups[1].Value;
            if (serverVersion != null) translated.Data[ServerVersionKey] = serverVersion;
            return translated;
        }

        private static uint Seconds(TimeSpan time)
        {
            return (uint)Math.Max(1, Math.Ceiling(time.TotalSeconds));
        }

        /// <summary>A value as the text protocol spells it, UTF-8; bytes stay bytes and NULL stays null.</summary>
        private static byte[] TextOf(object value)
        {
            if (value == null || value is DBNull) return null;
            if (value is byte[] bytes) return bytes;
            string text;
            if (value is Wire.MySqlDateTime date)
                text = string.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}.{6:D6}",
                    date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Microsecond);
            else if (value is DateTime time)
                text = time.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            else if (value is TimeSpan span)
                text = (span < TimeSpan.Zero ? "-" : string.Empty) + string.Format(CultureInfo.InvariantCulture,
                    "{0:D2}:{1:D2}:{2:D2}.{3:D6}", (long)span.Duration().TotalHours, span.Duration().Minutes,
                    span.Duration().Seconds, span.Duration().Ticks % TimeSpan.TicksPerSecond / 10);
            else
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
