/*
 * Turns a failure from a connection attempt or a read into one EyeSuiteConnectionProblem value,
 * then turns that value into either short state words or a full sentence. Classify runs an ordered
 * chain of checks, and the first check that matches wins, so moving a check changes which problem
 * is reported. The chain goes: null, exceptions this code raises itself, the server-version gate,
 * timeouts, MySQL server error codes, transport details, and then plain socket or IO errors.
 * StateOf and Sentence are separate lookups on the same enum, so a caller classifies once and can
 * ask for either text. Sentence fills its wording from an EyeSuiteConnectionSettings instance, and
 * FindSocketError digs a SocketException out of a nested failure.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using LORVIDEX.Core.EyeSuite;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>Classifies a failure and words it in the one plain sentence the product uses. No raw
    /// exception message, SQL or server reply is put into the words.</summary>
    public static class EyeSuiteConnectionAdvice
    {
        /// <summary>MySQL error 1044: the user is valid but has no right on the database
        /// (ER_DBACCESS_DENIED_ERROR).</summary>
        public const int DatabaseAccessDeniedErrorCode = 1044;

        /// <summary>MySQL error 1045: the user or password is wrong (ER_ACCESS_DENIED_ERROR).</summary>
        public const int AccessDeniedErrorCode = 1045;

        /// <summary>MySQL error 1049: there is no such database (ER_BAD_DB_ERROR).</summary>
        public const int UnknownDatabaseErrorCode = 1049;

        /// <summary>MySQL error 1130: the server does not allow this PC to connect
        /// (ER_HOST_NOT_PRIVILEGED).</summary>
        public const int HostNotPrivilegedErrorCode = 1130;

        /// <summary>MySQL error 1146: a table named in the query is not there (ER_NO_SUCH_TABLE).</summary>
        public const int NoSuchTableErrorCode = 1146;

        /// <summary>The sentence shown while nothing is set up on the card.</summary>
        public const string NotSetUpSentence =
            "Choose the EyeSuite PC: This PC, or type the other PC's name or IP address. " +
            "Then press Test connection.";

        /// <summary>
        /// What went wrong, told apart so the right sentence can be given. <paramref name="connecting"/>
        /// is true while the question is whether a connection can be made at all, and false once a
        /// connection was made and a read is being reported.
        /// </summary>
        public static EyeSuiteConnectionProblem Classify(Exception ex, bool connecting)
        {
            // A null exception means nothing failed. Callers can pass a caught exception or null
            // through the same call.
            if (ex == null) return EyeSuiteConnectionProblem.None;

            // The not-recognized exception comes from the table check in
            // EyeSuiteExamList.RequireEyeSuiteTables. Derived types such as ArgumentNullException
            // also land on InvalidSetting on the next line, because they are ArgumentExceptions.
            if (ex is EyeSuiteDatabaseNotRecognizedException) return EyeSuiteConnectionProblem.NotEyeSuite;
            if (ex is ArgumentException) return EyeSuiteConnectionProblem.InvalidSetting;

            // This gate runs before the timeout and error-code checks. A server that announced
            // "8.0.36" is therefore reported as NotEyeSuiteMySql even if the failure itself was a
            // timeout or an access error. When no version is known, the gate is skipped.
            var version = MySqlWireClient.FailureServerVersion(ex);
            if (version != null && !IsEyeSuiteServerVersion(version))
            {
                return EyeSuiteConnectionProblem.NotEyeSuiteMySql;
            }

            // The same timeout means different things by phase. While connecting it reads as
            // unreachable; after a connection it reads as a database that stopped answering.
            if (ex is TimeoutException)
            {
                return connecting
                    ? EyeSuiteConnectionProblem.CannotReach
                    : EyeSuiteConnectionProblem.NotAnswering;
            }

            if (ex is MySqlException server)
            {
                // Only errors the server itself returned carry a meaningful error code. Any code
                // not listed below falls to ReadFailed, whatever the value of connecting.
                if (server.IsServerError)
                {
                    switch (server.ErrorCode)
                    {
                        case DatabaseAccessDeniedErrorCode:
                        case AccessDeniedErrorCode:
                            return EyeSuiteConnectionProblem.AccessDenied;
                        case HostNotPrivilegedErrorCode:
                            return EyeSuiteConnectionProblem.PcNotAllowed;
                        case 1129: // ER_HOST_IS_BLOCKED
                            return EyeSuiteConnectionProblem.PcBlocked;
                        case UnknownDatabaseErrorCode:
                            return EyeSuiteConnectionProblem.DatabaseMissing;
                        // A missing table means the same thing as the table check failing, so both
                        // give NotEyeSuite.
                        case NoSuchTableErrorCode:
                            return EyeSuiteConnectionProblem.NotEyeSuite;
                        default:
                            return EyeSuiteConnectionProblem.ReadFailed;
                    }
                }

                // Transport failures carry the socket that failed: the name could not be looked up...
                var socket = FindSocketError(server);
                // These three socket codes come from a failed name lookup. The socket may sit
                // anywhere in the inner-exception chain, not only at the top.
                if (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound
                                       || socket.SocketErrorCode == SocketError.NoData
                                       || socket.SocketErrorCode == SocketError.TryAgain))
                {
                    return EyeSuiteConnectionProblem.PcNotFound;
                }

                // ...the connect did not happen, or the reply was not MySQL at all.
                var message = server.Message ?? string.Empty;
                // This is an ordinal, case-sensitive prefix test, so the message has to start with
                // exactly this text.
                if (message.StartsWith("Cannot find the MySQL server", StringComparison.Ordinal))
                {
                    return EyeSuiteConnectionProblem.PcNotFound;
                }

                // This is a case-insensitive substring test. A message such as "Unsupported
                // authentication method" gives ServerNotSupported. It runs only after the
                // name-lookup checks found nothing.
                if (message.IndexOf("protocol", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return EyeSuiteConnectionProblem.ServerNotSupported;
                }

                // This is the fallback for transport failures. Any failure while connecting, any
                // failure with a socket in its chain, or a message starting "Could not connect"
                // counts as unreachable. Only a later failure with none of these becomes
                // ReadFailed.
                return connecting || socket != null
                       || message.StartsWith("Could not connect", StringComparison.Ordinal)
                    ? EyeSuiteConnectionProblem.CannotReach
                    : EyeSuiteConnectionProblem.ReadFailed;
            }

            // These are socket or IO errors that reached this point without a MySqlException
            // around them, split by phase the same way as timeouts.
            if (ex is SocketException || ex is System.IO.IOException)
            {
                return connecting ? EyeSuiteConnectionProblem.CannotReach : EyeSuiteConnectionProblem.ReadFailed;
            }

            // Every other exception type counts as a failed read. StateOf and Sentence word it
            // through their default branches.
            return EyeSuiteConnectionProblem.ReadFailed;
        }

        /// <summary>The short state words shown for a problem: "watching" when nothing is wrong,
        /// otherwise the cause in a few words.</summary>
        public static string StateOf(EyeSuiteConnectionProblem problem)
        {
            // The default branch covers ReadFailed and any enum value not listed here, giving
            // "database unreadable".
            switch (problem)
            {
                case EyeSuiteConnectionProblem.None:
                    return "watching";
                case EyeSuiteConnectionProblem.NotSetUp:
                    return "not set up";
                case EyeSuiteConnectionProblem.InvalidSetting:
                    return "setting not usable";
                case EyeSuiteConnectionProblem.PcNotFound:
                    return "pc not found";
                case EyeSuiteConnectionProblem.CannotReach:
                    return "cannot connect";
                case EyeSuiteConnectionProblem.AccessDenied:
                    return "access denied";
                case EyeSuiteConnectionProblem.PcNotAllowed:
                    return "pc not allowed";
                case EyeSuiteConnectionProblem.PcBlocked:
                    return "pc blocked";
                case EyeSuiteConnectionProblem.DatabaseMissing:
                    return "database missing";
                case EyeSuiteConnectionProblem.NotEyeSuite:
                    return "not an eyesuite database";
                case EyeSuiteConnectionProblem.NotAnswering:
                    return "database not answering";
                case EyeSuiteConnectionProblem.ServerNotSupported:
                    return "server not supported";
                case EyeSuiteConnectionProblem.NotEyeSuiteMySql:
                    return "not eyesuite mysql";
                default:
                    return "database unreadable";
            }
        }

        /// <summary>True when a reported server version is 5.x, the only MySQL DradeZa signs in to.</summary>
        public static bool IsEyeSuiteServerVersion(string serverVersion)
        {
            // The value is trimmed, then tested for an ordinal "5." prefix. " 5.7.44-log" gives
            // true, while "8.0.36" and "50.1" give false because the dot must follow the 5
            // directly. Null gives false.
            return serverVersion != null && serverVersion.Trim().StartsWith("5.", StringComparison.Ordinal);
        }

        /// <summary>
        /// The plain sentence for a problem, named from the settings being tried. The port and the
        /// PC's name turn up inside it on purpose: saying which of them is wrong is the point.
        /// </summary>
        public static string Sentence(EyeSuiteConnectionProblem problem, EyeSuiteConnectionSettings settings)
        {
            // No version or sign-in method is known on this path, so NotEyeSuiteMySql uses its
            // general wording.
            return Sentence(problem, settings, null, null);
        }

        /// <summary>As above, also naming the server version and sign-in method the server announced,
        /// when they are known.</summary>
        public static string Sentence(EyeSuiteConnectionProblem problem, EyeSuiteConnectionSettings settings,
            string serverVersion, string authPlugin)
        {
            // Null settings become all-default settings, with an empty Host and Port 3306, so
            // every sentence still builds. An empty host then shows as ''.
            settings = settings ?? new EyeSuiteConnectionSettings(null, null, null, null);
            // A parsed port prints as a number. An unparsable entry has Port -1, and a typed "0"
            // has Port 0; both show the text as typed instead. For example, "33o6" prints as
            // "33o6", not "-1".
            var portText = settings.Port > 0
                ? settings.Port.ToString(CultureInfo.InvariantCulture)
                : settings.PortText;
            switch (problem)
            {
                case EyeSuiteConnectionProblem.None:
                    return "Connected to EyeSuite's database.";

                case EyeSuiteConnectionProblem.NotSetUp:
                    return NotSetUpSentence;

                // The settings' own Problem sentence is preferred because it names the field to
                // change. InvalidSetting can also come from an ArgumentException while the
                // settings are fine, and then the general sentence is used.
                case EyeSuiteConnectionProblem.InvalidSetting:
                    return settings.Problem ?? "A setting on this card is not usable. "
                                               + "Check EyeSuite PC, Port, Database and User.";

                case EyeSuiteConnectionProblem.PcNotFound:
                    return "There is no PC named '" + settings.Host + "' on this network. Check "
                           + "'EyeSuite PC' on this card (its name or IP address).";

                case EyeSuiteConnectionProblem.CannotReach:
                    // IsThisPc asks MySqlWireClient.IsThisComputer about the host on every use. It
                    // decides between local advice about the service and remote advice about
                    // reaching the other PC.
                    return settings.IsThisPc
                        ? "DradeZa could not reach EyeSuite's database on this PC (port " + portText
                          + "). Check that EyeSuite's MySQL service is running and Port on this card. "
                          + "If both are right, Windows is keeping DradeZa out: an administrator "
                          + "runs Enable-EyeSuiteAccess on this PC once (it adds DradeZa's loopback exemption)."
                        : "DradeZa could not reach EyeSuite's database at " + settings.Host + ":"
                          + portText + ". Check the EyeSuite PC is on, and 'EyeSuite PC' and Port on this "
                          + "card. EyeSuite only accepts connections from its own PC: run "
                          + "Enable-EyeSuiteAccess on the EyeSuite PC (it lets this PC in on port "
                          + portText + ").";

                case EyeSuiteConnectionProblem.AccessDenied:
                    // The user name is named here, while the password never is. The extra hint
                    // about connections from other PCs is added only when the host is not this PC.
                    return "EyeSuite's database refused the user '" + settings.User
                           + "'. Check User and Password on this card."
                           + (settings.IsThisPc ? string.Empty
                                                : " If they are right, EyeSuite only accepts connections "
                                                  + "from its own PC: run Enable-EyeSuiteAccess on the EyeSuite PC.");

                case EyeSuiteConnectionProblem.PcNotAllowed:
                    return "EyeSuite only accepts connections from its own PC: run "
                           + "Enable-EyeSuiteAccess on the EyeSuite PC (it adds a read-only user for "
                           + "this PC), then press Test connection.";

                case EyeSuiteConnectionProblem.PcBlocked:
                    return "EyeSuite's MySQL has blocked this PC after too many broken connections. On "
                           + "the EyeSuite PC run 'mysqladmin flush-hosts' (or restart its MySQL "
                           + "service), then press Test connection.";

                case EyeSuiteConnectionProblem.DatabaseMissing:
                    return "There is no database named '" + settings.Database + "' on that MySQL. "
                           + "EyeSuite's is usually " + EyeSuiteConnectionSettings.DefaultDatabase
                           + ". Check Database on this card.";

                case EyeSuiteConnectionProblem.NotEyeSuite:
                    return "The database '" + settings.Database + "' is not EyeSuite's (it has no "
                           + "patient and visual-field tables). Check Database on this card (usually "
                           + EyeSuiteConnectionSettings.DefaultDatabase + ").";

                case EyeSuiteConnectionProblem.NotAnswering:
                    return "EyeSuite's database did not answer in time (the EyeSuite PC may be busy or "
                           + "asleep). DradeZa keeps trying; nothing is lost.";

                case EyeSuiteConnectionProblem.ServerNotSupported:
                    return "That MySQL server asks for a sign-in DradeZa does not support yet. "
                           + "Check 'EyeSuite PC' and Port on this card point at EyeSuite's own MySQL; "
                           + "if they do, send support log.";

                case EyeSuiteConnectionProblem.NotEyeSuiteMySql:
                {
                    // A blank version gives the words "not a MySQL 5.x". A known one is trimmed
                    // into the sentence, so "8.0.36 " becomes "MySQL 8.0.36".
                    var what = string.IsNullOrWhiteSpace(serverVersion)
                        ? "not a MySQL 5.x"
                        : "MySQL " + serverVersion.Trim();
                    return "The MySQL server at " + settings.Host + ":" + portText + " is " + what
                           + ", not EyeSuite's own MySQL 5.x, and DradeZa does not sign in to it"
                           + (string.IsNullOrWhiteSpace(authPlugin)
                               ? string.Empty
                               : " (its sign-in method " + authPlugin.Trim() + " is not supported)")
                           + ". The user name is not the problem. Check Port on this card: when this PC "
                           + "runs another MySQL on " + portText + ", EyeSuite's own listens on another port. "
                           + "Also check 'EyeSuite PC'.";
                }

                // ReadFailed and any other value share this sentence, which matches the "database
                // unreadable" state words.
                default:
                    return "EyeSuite's database could not be read just now. DradeZa keeps trying; "
                           + "nothing is lost. If this stays, send support log.";
            }
        }

        /// <summary>
        /// Starts with the exception itself and follows InnerException links until one is a
        /// SocketException. It returns the first one found, or null at the end of the chain.
        /// </summary>
        private static SocketException FindSocketError(Exception ex)
        {
            for (var inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is SocketException socket) return socket;
            }
            return null;
        }
    }
}
