using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;

namespace AlbeRo.Classes
{
// Where the connection's photos are read from, and the TCP side of the connection.
public sealed partial class OptosAdvanceIndexConnectionSettings
{
	public const int DefaultPort = 1433;

	// The OptosAdvance folder this PC was given (the grant the connector watches), when it has been read.
	public string FolderRootPath
	{
		get { return OptosAdvanceConnectorService.Instance.StorePath; }
	}

	// The Database folder inside that grant, or the grant itself while its layout is not known.
	public string StorePath
	{
		get { return OptosAdvanceConnectorService.Instance.StoreDatabaseFolderPath ?? FolderRootPath; }
	}

	// Whether the photos can be read as files of a folder on or through this PC.
	public OptosAdvanceStoreLocation Store
	{
		get { return new OptosAdvanceStoreLocation(FolderRootPath, StorePath); }
	}

	// A server on another PC is reached with its certificate checked (see BuildConnectionString).
	public bool UsesTransportEncryption
	{
		get { return IsRemote; }
	}

	// The TCP port: the one given as HOST,PORT, else SQL Server's default.
	public int EffectivePort
	{
		get { return OptosAdvanceIndexServer.PortOf(Server) ?? DefaultPort; }
	}
}

// The OptosAdvance photo store as a folder: where it is and whether it was found.
public sealed class OptosAdvanceStoreLocation
{
	public OptosAdvanceStoreLocation(string folderRootPath, string storeDatabasePath)
	{
		FolderRootPath = folderRootPath;
		StoreDatabasePath = storeDatabasePath;
	}

	public string FolderRootPath { get; private set; }

	public string StoreDatabasePath { get; private set; }

	public bool IsFolder
	{
		get { return !string.IsNullOrWhiteSpace(FolderRootPath); }
	}
}

// The parts of an OptosAdvance SQL Server name (HOST, HOST\INSTANCE, HOST,PORT, tcp:HOST,PORT).
public static class OptosAdvanceIndexServer
{
	private static readonly object sCheckedLock = new object();
	private static readonly HashSet<string> sPermissionChecked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	// "windows" or "sql"; anything else is SQL login.
	public static string NormalizeAuthMode(string authMode)
	{
		return string.Equals((authMode ?? string.Empty).Trim(), OptosAdvanceIndexConnectionSettings.AuthModeWindows, StringComparison.OrdinalIgnoreCase)
			? OptosAdvanceIndexConnectionSettings.AuthModeWindows
			: OptosAdvanceIndexConnectionSettings.AuthModeSql;
	}

	public static string TrimServer(string server)
	{
		string text = (server ?? string.Empty).Trim();
		return text.Length == 0 ? OptosAdvanceIndexConnectionSettings.DefaultServer : text;
	}

	public static string TrimDatabase(string database)
	{
		string text = (database ?? string.Empty).Trim();
		return text.Length == 0 ? OptosAdvanceIndexConnectionSettings.DefaultDatabase : text;
	}

	// The host of a server name: no protocol, instance or port.
	public static string HostOf(string server)
	{
		string text = TrimServer(server);
		if (text.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
			text = text.Substring(4);
		int cut = text.IndexOfAny(new[] { '\\', ',' });
		return (cut < 0 ? text : text.Substring(0, cut)).Trim();
	}

	// The port of HOST,PORT; null when none is given.
	public static int? PortOf(string server)
	{
		string text = TrimServer(server);
		int comma = text.LastIndexOf(',');
		int port;
		if (comma < 0 || !int.TryParse(text.Substring(comma + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port <= 0 || port > 65535)
			return null;
		return port;
	}

	// The server as the settings card names it.
	public static string Describe(string server)
	{
		string text = TrimServer(server);
		string host = HostOf(text);
		return SqlServerDiscovery.IsThisMachine(host) ? text + " (this PC)" : text;
	}

	// Remembers that the sign-in was found able to open the catalog, so the check is not flagged again this session.
	public static void MarkPermissionChecked(string server, string authMode, string catalog)
	{
		lock (sCheckedLock)
			sPermissionChecked.Add(TrimServer(server) + "|" + NormalizeAuthMode(authMode) + "|" + TrimDatabase(catalog));
	}
}

// The host the reachability probe dials: the configured index server's host.
public static class SqlReadonlyWhitelist
{
	public static string TlsProbeHost
	{
		get { return OptosAdvanceIndexConnectionSettings.FromApp().Host; }
	}
}

// SQL Server instances on this PC and the local network, for the settings card's list.
public static class SqlServerInstanceLocator
{
	public static List<DiscoveredSqlServerInstance> DiscoverInstances()
	{
		SqlServerDiscoveryResult result = SqlServerDiscovery.DiscoverAsync(SqlServerDiscovery.DefaultTimeout).GetAwaiter().GetResult();
		return result == null ? new List<DiscoveredSqlServerInstance>() : result.Instances.ToList();
	}
}
}
