using System;

namespace LORVIDEX.Core.DeviceMeasurements
{
	public static partial class DeviceMeasurementsJson
	{
		/// <summary>
		/// True when the cloud refused a numbers block because it has no scan-date column yet (the server is older than
		/// the block): the refusal names the scan date and a column.
		/// </summary>
		public static bool IsScanDateColumnRefusal(string refusalDetail)
		{
			if (string.IsNullOrEmpty(refusalDetail))
			{
				return false;
			}
			string text = refusalDetail.Replace("_", string.Empty).Replace(" ", string.Empty);
			return text.IndexOf("scandate", StringComparison.OrdinalIgnoreCase) >= 0
				&& text.IndexOf("column", StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}
}
