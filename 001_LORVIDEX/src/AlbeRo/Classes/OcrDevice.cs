/*
 * Keeps one shared static list of device names, each written in lowercase.
 */
using System.Collections.Generic;

namespace AlbeRo.Classes
{
	public static class OcrDevice
	{
		#region Lowercase All
		/// <summary>
		/// "fdt" and "fdt 710" are separate entries.
		/// </summary>
		public static List<string> AllLowered = new List<string> { "iprofiler", "octopus", "fdt", "fdt 710", "aladdin", "kr-800" };
		#endregion  // Lowercase all
	}
}
