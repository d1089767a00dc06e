using System;
using System.Data.SqlClient;
using System.Data.Common;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
// A single OptosAdvance index connection profile: the server and
// database of the index and the SQL login. The password is not stored
// here; it is passed in when the connection string is built.
public sealed partial class OptosAdvanceIndexConnectionSettings
{
	public const string DefaultServer = ".\\SQLEXPRESS";
	public const string DefaultDatabase = "NILDB";
	public const string AuthModeWindows = "windows";
	public const string AuthModeSql = "sql";

	public OptosAdvanceIndexConnectionSettings(string server, string database)
		: this(server, database, null, null)
	{
	}

	public OptosAdvanceIndexConnectionSettings(string server, string database, string login, string authMode)
	{
		Server = string.IsNullOrWhiteSpace(server) ? DefaultServer : server.Trim();
		Database = string.IsNullOrWhiteSpace(database) ? DefaultDatabase : database.Trim();
		Login = (login ?? string.Empty).Trim();
		AuthMode = OptosAdvanceIndexServer.NormalizeAuthMode(authMode);
	}

	// The currently configured profile, loaded from App.aOptosAdvanceIndex*.
	public static OptosAdvanceIndexConnectionSettings FromApp()
	{
		return new OptosAdvanceIndexConnectionSettings(
			App.aOptosAdvanceIndexServer,
			App.aOptosAdvanceIndexDatabase,
			App.aOptosAdvanceIndexLogin,
			App.aOptosAdvanceIndexAuthMode);
	}

	public string Server { get; private set; }
	public string Database { get; private set; }
	public string Login { get; private set; }
	public string AuthMode { get; private set; }

	public bool UsesWindowsAuth
	{
		get { return string.Equals(AuthMode, AuthModeWindows, StringComparison.Ordinal); }
	}

	// The host part of Server.
	public string Host
	{
		get { return OptosAdvanceIndexServer.HostOf(Server); }
	}

	public bool IsRemote
	{
		get { return !SqlServerDiscovery.IsThisMachine(Host); }
	}

	// "SERVER / DATABASE", for logs and error messages.
	public string TargetLabel
	{
		get { return Server + " / " + Database; }
	}

	public OptosAdvanceIndexConnectionSettings WithDatabase(string database)
	{
		return new OptosAdvanceIndexConnectionSettings(Server, database, Login, AuthMode);
	}

	// Build the ADO.NET connection string. The password (if any) comes from
	// where the caller got it — OptosAdvanceCredentials, or a prompt.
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
		builder.ConnectTimeout = 10;
		builder.ApplicationIntent = ApplicationIntent.ReadOnly;
		builder.Encrypt = true;
		builder.TrustServerCertificate = !IsRemote;
		builder.ApplicationName = "DradeZa OptosAdvance connector";
		builder.Pooling = false;
		return builder.ConnectionString;
	}
}
}
