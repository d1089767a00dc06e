/*
 * Stores a SQL login's password in the Windows PasswordVault under one fixed resource, and turns
 * server, database, login and auth-mode settings into a SqlClient connection string. Save clears
 * any vault entry whose user name matches the login case-insensitively before adding the new one,
 * so a login keeps a single entry. TryGet and Remove swallow vault failures and report them as
 * false or nothing. The settings class normalises its inputs once in the constructor, and
 * BuildConnectionString takes the password as an argument, so the password is never held on the
 * settings object.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Windows.Security.Credentials;
using LORVIDEX.Core.Connectors;
using LORVIDEX.Core.Queueing;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Windows Credential Manager storage for the SQL-auth password, keyed to a single resource with the
    /// login as the credential identity.
    /// </summary>
    public static class ImageNet5Credentials
    {
        public const string VaultResource = "DradeZa.ImageNet5";

        /// <summary>
        /// Throws ArgumentException for a null, empty or whitespace login, and stores a null
        /// password as an empty string. The login is trimmed, so " sa " and "sa" map to the same
        /// entry.
        /// </summary>
        public static void Save(string login, string password)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                throw new ArgumentException("A SQL login name is required.", "login");
            }

            PasswordVault vault = new PasswordVault();
            // Removing first prevents a second entry for the same login. Because RemoveExisting
            // compares case-insensitively, saving "SA" replaces a stored "sa".
            RemoveExisting(vault, login);
            vault.Add(new PasswordCredential(VaultResource, login.Trim(), password ?? string.Empty));
        }

        /// <summary>
        /// Returns false without throwing when the login is blank, the credential is absent or the
        /// vault throws. In each of those cases password stays null.
        /// </summary>
        public static bool TryGet(string login, out string password)
        {
            password = null;
            if (string.IsNullOrWhiteSpace(login))
            {
                return false;
            }

            try
            {
                PasswordVault vault = new PasswordVault();
                PasswordCredential credential = vault.Retrieve(VaultResource, login.Trim());
                // Retrieve returns the credential without its password loaded, so RetrievePassword
                // must run before Password is read.
                credential.RetrievePassword();
                password = credential.Password;
                return true;
            }
            catch
            {
                // Not stored, or the vault refused.
                return false;
            }
        }

        public static void Remove(string login)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                return;
            }

            try
            {
                RemoveExisting(new PasswordVault(), login);
            }
            catch
            {
                // Removing a credential that is already gone is not an error worth surfacing.
            }
        }

        /// <summary>
        /// FindAllByResource throws when the resource has no entries, so an empty vault returns
        /// early here with nothing removed.
        /// </summary>
        private static void RemoveExisting(PasswordVault vault, string login)
        {
            IReadOnlyList<PasswordCredential> existing;
            try
            {
                existing = vault.FindAllByResource(VaultResource);
            }
            catch
            {
                return;
            }

            foreach (PasswordCredential credential in existing)
            {
                if (string.Equals(credential.UserName, login.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    vault.Remove(credential);
                }
            }
        }
    }

    /// <summary>
    /// The settings the IMAGEnet connector needs to reach its database, assembled from App settings.
    /// </summary>
    public sealed partial class ImageNet5ConnectionSettings
    {
        public const string AuthModeSql = "sql";
        public const string AuthModeWindows = "windows";

        /// <summary>
        /// Null inputs become empty strings and every value is trimmed. Any auth mode other than
        /// "windows" (case-insensitive), including null or an unknown word, falls back to SQL auth.
        /// </summary>
        public ImageNet5ConnectionSettings(string server, string database, string login, string authMode)
        {
            Server = (server ?? string.Empty).Trim();
            Database = (database ?? string.Empty).Trim();
            Login = (login ?? string.Empty).Trim();
            AuthMode = string.Equals((authMode ?? string.Empty).Trim(), AuthModeWindows, StringComparison.OrdinalIgnoreCase)
                ? AuthModeWindows
                : AuthModeSql;
        }

        public static ImageNet5ConnectionSettings FromApp()
        {
            return new ImageNet5ConnectionSettings(
                App.aImageNet5Server,
                App.aImageNet5Database,
                App.aImageNet5Login,
                App.aImageNet5AuthMode);
        }

        public string Server { get; private set; }

        public string Database { get; private set; }

        public string Login { get; private set; }

        public string AuthMode { get; private set; }

        public bool UsesWindowsAuth
        {
            get
            {
                return string.Equals(AuthMode, AuthModeWindows, StringComparison.Ordinal);
            }
        }

        /// <summary>True once enough is set to attempt a connection.</summary>
        public bool IsConfigured
        {
            get
            {
                // Windows auth needs only a server and a database, while SQL auth also needs a
                // non-empty login. The password is not checked here.
                return Server.Length != 0
                    && Database.Length != 0
                    && (UsesWindowsAuth || Login.Length != 0);
            }
        }

        public string TargetLabel
        {
            get
            {
                return Server + "/" + Database;
            }
        }

        /// <summary>
        /// With Windows auth the password argument is ignored and no user ID is set.
        /// </summary>
        internal string BuildConnectionString(string password)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = Server;
            builder.InitialCatalog = Database;

            if (UsesWindowsAuth)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = Login;
                builder.Password = password ?? string.Empty;
            }

            // Sets a ten-second connect timeout. Encrypt with TrustServerCertificate off means the
            // server's certificate must validate, and Pooling off opens a new physical connection
            // on every open.
            builder.ConnectTimeout = 10;
            // Read-only is the connector's job; the intent makes the boundary explicit server-side.
            builder.ApplicationIntent = ApplicationIntent.ReadOnly;
            builder.Encrypt = true;
            builder.TrustServerCertificate = false;
            builder.ApplicationName = "DradeZa IMAGEnet connector";
            builder.Pooling = false;
            return builder.ConnectionString;
        }
    }
}
