using System;
using LORVIDEX.Core.Oculus;

namespace LORVIDEX.Core.Connectors
{
	/// <summary>
	/// The checks for whether a connector's software is already on this PC: the file each one
	/// looks at, the folder it lives in, and how to tell from the file that it counts as found.
	/// </summary>
	public static class ConnectorFoundChecks
	{
		public const string KeratographGoXml = "keratograph-goxml";
		public const string CellChekDatabase = "cellchek-db1";

		public const string KeratographGoXmlPath = "C:\\TOPO\\GO.XML";
		public const string KeratographFolder = "C:\\TOPO";
		public const string CellChekDatabasePath = "C:\\CELLCHEK\\db1.mdb";
		public const string CellChekFolder = "C:\\CELLCHEK";

		/// <summary>
		/// The largest GO.XML that is read.
		/// </summary>
		public const long MaxGoXmlBytes = 4194304L;

		/// <summary>
		/// The file the check looks at, or null for an unknown check.
		/// </summary>
		public static string FileFor(string check)
		{
			if (string.Equals(check, KeratographGoXml, StringComparison.Ordinal)) return KeratographGoXmlPath;
			if (string.Equals(check, CellChekDatabase, StringComparison.Ordinal)) return CellChekDatabasePath;
			return null;
		}

		/// <summary>
		/// The folder the check's software lives in, or null for an unknown check.
		/// </summary>
		public static string FolderFor(string check)
		{
			if (string.Equals(check, KeratographGoXml, StringComparison.Ordinal)) return KeratographFolder;
			if (string.Equals(check, CellChekDatabase, StringComparison.Ordinal)) return CellChekFolder;
			return null;
		}

		/// <summary>
		/// True when the check needs the file's text rather than only its presence.
		/// </summary>
		public static bool NeedsText(string check)
		{
			return string.Equals(check, KeratographGoXml, StringComparison.Ordinal);
		}

		/// <summary>
		/// True when the file that was found counts as the connector's software being here.
		/// </summary>
		public static bool IsFound(string check, string text)
		{
			if (string.Equals(check, CellChekDatabase, StringComparison.Ordinal)) return true;
			return string.Equals(check, KeratographGoXml, StringComparison.Ordinal) && GoXmlNamesKeratographEnabled(text);
		}

		/// <summary>
		/// True when GO.XML describes a recognized install without SQL Server and with the
		/// Keratograph device enabled.
		/// </summary>
		public static bool GoXmlNamesKeratographEnabled(string text)
		{
			if (string.IsNullOrWhiteSpace(text)) return false;
			try
			{
				KeratographInstall install = KeratographInstall.Parse(KeratographFolder, text);
				return install.Recognized && !install.UsesSqlServer && install.KeratographDeviceEnabled;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
