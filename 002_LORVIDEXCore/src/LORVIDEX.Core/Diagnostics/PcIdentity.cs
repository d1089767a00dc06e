using System;
using System.Globalization;

namespace LORVIDEX.Core.Diagnostics
{
	/// <summary>
	/// Owners know PCs by their TeamViewer number, which is wanted on every record — but
	/// TeamViewer is optional on every PC, so absence is data, never an error.
	/// </summary>
	public static class PcIdentity
	{
		/// <summary>The TeamViewer registry tree: 64-bit builds own SOFTWARE\TeamViewer,
		/// 32-bit builds on 64-bit Windows own the redirected
		/// SOFTWARE\WOW6432Node\TeamViewer.</summary>
		public const string TeamViewerKey = @"SOFTWARE\TeamViewer";
		public const string TeamViewerKey32 = @"SOFTWARE\WOW6432Node\TeamViewer";
		public const string TeamViewerClientIdValue = "ClientID";

		/// <summary>The Windows installation GUID (SOFTWARE\Microsoft\Cryptography::MachineGuid):
		/// created once per OS install and surviving renames, driver updates and hardware
		/// changes. This file holds only the key constants the registry read shares.</summary>
		public const string MachineGuidKey = @"SOFTWARE\Microsoft\Cryptography";
		public const string MachineGuidValue = "MachineGuid";

		/// <summary>
		/// Renders a TeamViewer ClientID the way its own screens do: a DWORD value written
		/// signed (negative int) is read back as its unsigned 32-bit value, a long as is,
		/// and a string trimmed. Returns "" when the value carries nothing usable, so
		/// callers can simply omit the property.
		/// </summary>
		public static string FormatTeamViewerClientId(object registryValue)
		{
			if (registryValue is int)
			{
				int clientId = (int)registryValue;
				return clientId == 0 ? "" : unchecked((uint)clientId).ToString(CultureInfo.InvariantCulture);
			}
			if (registryValue is long)
			{
				long longId = (long)registryValue;
				return longId == 0 ? "" : longId.ToString(CultureInfo.InvariantCulture);
			}
			return (registryValue as string ?? "").Trim();
		}
	}
}
