using System.Globalization;

namespace LORVIDEX.Core.Connectors
{
	public static partial class ConnectorList
	{
		/// <summary>
		/// What turning a connector off puts at risk, said under the off question: how many scans came in through it
		/// lately (the count the page read, -1 when it read none). Empty when there is nothing to add.
		/// </summary>
		public static string RiskDetailForOff(ConnectorCatalogEntry entry, int connectedScans)
		{
			if (entry == null || connectedScans <= 0)
			{
				return string.Empty;
			}
			return (connectedScans == 1 ? "1 scan" : connectedScans.ToString(CultureInfo.CurrentCulture) + " scans")
				+ " came in through " + entry.ShortName + " in the last week. While it is off, devices that send to it are not received.";
		}
	}
}
