using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Connectors
{
	/// <summary>
	/// One listener the Connectors page offers: where it looks, the switch settings and the tab
	/// behind it. docs/connectors-spec.md.
	/// </summary>
	public sealed class ConnectorCatalogEntry
	{
		internal ConnectorCatalogEntry(
			string id,
			string name,
			string shortName,
			string bringsIn,
			string tab,
			string[] settingKeys,
			string foundCheck,
			string[] routes,
			ConnectorNeed need,
			bool alwaysOn,
			bool watches,
			string inDevelopmentKey,
			string glyph)
		{
			Id = id;
			Name = name;
			ShortName = shortName;
			BringsIn = bringsIn;
			Tab = tab;
			SettingKeys = Array.AsReadOnly(settingKeys ?? new string[0]);
			FoundCheck = foundCheck;
			Routes = Array.AsReadOnly(routes ?? new string[0]);
			Need = need;
			AlwaysOn = alwaysOn;
			Watches = watches;
			InDevelopmentKey = inDevelopmentKey;
			Glyph = glyph;
		}

		public string Id { get; }

		/// <summary>
		/// The full name the page lists it under.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// The name the questions and lines use, such as "Turn off OptosAdvance?".
		/// </summary>
		public string ShortName { get; }

		/// <summary>
		/// A short noun for what the connector reads, for the line that names it.
		/// </summary>
		public string BringsIn { get; }

		/// <summary>
		/// The page shown with the connector. Two connectors may share one page.
		/// </summary>
		public string Tab { get; }

		/// <summary>
		/// True when the connector has a page to go to.
		/// </summary>
		public bool HasTab => !string.IsNullOrEmpty(Tab);

		/// <summary>
		/// The settings that turn on everything the connector does.
		/// </summary>
		public IReadOnlyList<string> SettingKeys { get; }

		/// <summary>
		/// The check for whether the connector's software is already on the PC, or null when it has
		/// none. ConnectorFoundChecks.
		/// </summary>
		public string FoundCheck { get; }

		/// <summary>
		/// Every route name that leads to this connector: the connector id itself, and every other
		/// short name that routes to it, so an existing shortcut or action keeps working.
		/// </summary>
		public IReadOnlyList<string> Routes { get; }

		/// <summary>
		/// What the connector has to be pointed at before it can run: a folder, a database or a
		/// server, or nothing.
		/// </summary>
		public ConnectorNeed Need { get; }

		/// <summary>
		/// True for a receiver that runs whenever the app does and has no switch: DICOM.
		/// </summary>
		public bool AlwaysOn { get; }

		/// <summary>
		/// True for a connector that watches on its own once it is on. It reads "Watching" rather
		/// than "On".
		/// </summary>
		public bool Watches { get; }

		/// <summary>
		/// The settings key that makes a connector still in development show on the page at all, or
		/// null for every other connector.
		/// </summary>
		public string InDevelopmentKey { get; }

		/// <summary>
		/// The Segoe MDL2 Assets glyph that stands for the connector.
		/// </summary>
		public string Glyph { get; }
	}

	/// <summary>
	/// Every connector the app can hold, named in one place, so every caller speaks the same ids.
	/// docs/connectors-spec.md.
	/// </summary>
	public static class ConnectorCatalog
	{
		/// <summary>
		/// The id of the DICOM connector.
		/// </summary>
		public const string Dicom = "dicom";

		/// <summary>
		/// The id of the local Optos connector.
		/// </summary>
		public const string OptosLocal = "optoslocal";

		/// <summary>
		/// The id of the OptosAdvance connector.
		/// </summary>
		public const string OptosAdvance = "optosadvance";

		/// <summary>
		/// The id of the Topcon IMAGEnet connector.
		/// </summary>
		public const string ImageNet5 = "imagenet5";

		/// <summary>
		/// The id of the Heidelberg HEYEX connector.
		/// </summary>
		public const string Heyex = "heyex";

		/// <summary>
		/// The id of the Zenlelio OCT connector.
		/// </summary>
		public const string Cirrus = "cirrus";

		/// <summary>
		/// The id of the Haag-Streit EyeSuite connector.
		/// </summary>
		public const string EyeSuite = "eyesuite";

		/// <summary>
		/// The id of the Garvilia CellChek connector.
		/// </summary>
		public const string CellChek = "cellchek";

		/// <summary>
		/// The id of the Oculus Keratograph connector.
		/// </summary>
		public const string Keratograph = "keratograph";

		/// <summary>
		/// The id of the clinical trials connector.
		/// </summary>
		public const string ClinicalTrials = "clinicaltrials";

		/// <summary>
		/// The page of the DICOM connector.
		/// </summary>
		public const string DicomTab = "dicom";

		/// <summary>
		/// The page shared by the local Optos connector and OptosAdvance.
		/// </summary>
		public const string OptosTab = "optos";

		/// <summary>
		/// The page of the IMAGEnet connector.
		/// </summary>
		public const string ImageNet5Tab = "imagenet5";

		/// <summary>
		/// The page of the HEYEX connector.
		/// </summary>
		public const string HeyexTab = "heyex";

		/// <summary>
		/// The page of the OCT connector.
		/// </summary>
		public const string CirrusTab = "cirrus";

		/// <summary>
		/// The page of the EyeSuite connector.
		/// </summary>
		public const string EyeSuiteTab = "eyesuite";

		/// <summary>
		/// The page of the CellChek connector.
		/// </summary>
		public const string CellChekTab = "cellchek";

		/// <summary>
		/// The page of the Keratograph connector.
		/// </summary>
		public const string KeratographTab = "keratograph";

		/// <summary>
		/// The page of the clinical trials connector.
		/// </summary>
		public const string ClinicalTrialsTab = "clinicaltrials";

		// Segoe MDL2 Assets glyphs for the rows.
		private const string GlyphNetwork = "\uE968";
		private const string GlyphEye = "\uE7B3";
		private const string GlyphView = "\uE890";
		private const string GlyphLibrary = "\uE8F1";

		/// <summary>
		/// The connector with the id, whichever way it is spelled, or null.
		/// </summary>
		public static ConnectorCatalogEntry Find(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			foreach (ConnectorCatalogEntry entry in All)
			{
				if (string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)) return entry;
			}
			return null;
		}

		/// <summary>
		/// The connectors a routed shortcut or action can name, by route: "optos" names both Optos
		/// connectors.
		/// </summary>
		public static IReadOnlyList<ConnectorCatalogEntry> ForRoute(string route)
		{
			List<ConnectorCatalogEntry> kept = new List<ConnectorCatalogEntry>();
			if (string.IsNullOrWhiteSpace(route)) return kept.AsReadOnly();

			string wanted = route.Trim();
			foreach (ConnectorCatalogEntry entry in All)
			{
				foreach (string entryRoute in entry.Routes)
				{
					if (string.Equals(entryRoute, wanted, StringComparison.OrdinalIgnoreCase))
					{
						kept.Add(entry);
						break;
					}
				}
			}
			return kept.AsReadOnly();
		}

		/// <summary>
		/// The connectors that open the named tab.
		/// </summary>
		public static IReadOnlyList<ConnectorCatalogEntry> ForTab(string tab)
		{
			List<ConnectorCatalogEntry> kept = new List<ConnectorCatalogEntry>();
			if (string.IsNullOrEmpty(tab)) return kept.AsReadOnly();

			foreach (ConnectorCatalogEntry entry in All)
			{
				if (string.Equals(entry.Tab, tab, StringComparison.OrdinalIgnoreCase)) kept.Add(entry);
			}
			return kept.AsReadOnly();
		}

		/// <summary>
		/// True when any of the connector's settings is turned on, reading them through the function
		/// a page already has. docs/connectors-spec.md.
		/// </summary>
		public static bool IsOnFromSettings(ConnectorCatalogEntry entry, Func<string, object> readSetting)
		{
			if (entry == null || readSetting == null) return false;
			foreach (string key in entry.SettingKeys)
			{
				try
				{
					object value = readSetting(key);
					if (value != null && value.ToString() == "true") return true;
				}
				catch
				{
					// A setting that cannot be read names no connector.
				}
			}
			return false;
		}

		/// <summary>
		/// Every connector the Connectors page can list, in the order the page shows it.
		/// </summary>
		public static readonly IReadOnlyList<ConnectorCatalogEntry> All = Array.AsReadOnly(new[]
		{
			new ConnectorCatalogEntry(
				Dicom, "DICOM", "DICOM", "Devices that send studies", DicomTab,
				new string[0], null, new[] { Dicom },
				ConnectorNeed.None, true, false, null, GlyphNetwork),
			new ConnectorCatalogEntry(
				OptosLocal, "Optos camera folder", "Optos", "Optos photos", OptosTab,
				new[] { "optoslocalconnectorenabled" },
				null, new[] { OptosLocal, "optos" },
				ConnectorNeed.Folder, false, true, null, GlyphEye),
			new ConnectorCatalogEntry(
				OptosAdvance, "OptosAdvance", "OptosAdvance", "Optos photos", OptosTab,
				new[] { "optosadvanceconnectorenabled" },
				null, new[] { OptosAdvance, OptosLocal, "optos" },
				ConnectorNeed.Folder, false, true, null, GlyphEye),
			new ConnectorCatalogEntry(
				ImageNet5, "Topcon IMAGEnet 5", "IMAGEnet", "Photos and OCT", ImageNet5Tab,
				new[] { "imagenet5connectorenabled", "imagenet5octenabled" },
				null, new[] { ImageNet5, "imagenet" },
				ConnectorNeed.Database, false, true, null, GlyphEye),
			new ConnectorCatalogEntry(
				Heyex, "Heidelberg HEYEX", "HEYEX", "Spectralis OCT and photos", HeyexTab,
				new[] { "heyexconnectorenabled" },
				null, new[] { Heyex },
				ConnectorNeed.Folder, false, true, null, GlyphEye),
			new ConnectorCatalogEntry(
				Cirrus, "Zenlelio CIRRUS", "CIRRUS", "CIRRUS OCT", CirrusTab,
				new[] { "cirrusconnectorenabled" },
				null, new[] { Cirrus },
				ConnectorNeed.Folder, false, true, "cirrusconnectorvisible", GlyphEye),
			new ConnectorCatalogEntry(
				EyeSuite, "Haag-Streit EyeSuite", "EyeSuite", "Octopus visual fields", EyeSuiteTab,
				new[] { "eyesuiteconnectorenabled" },
				null, new[] { EyeSuite },
				ConnectorNeed.Server, false, true, null, GlyphEye),
			new ConnectorCatalogEntry(
				CellChek, "Garvilia CellChek", "CellChek", "Cell counts and pictures", CellChekTab,
				new[] { "cellchekconnectorenabled" },
				ConnectorFoundChecks.CellChekDatabase, new[] { CellChek },
				ConnectorNeed.Folder, false, true, null, GlyphEye),
			new ConnectorCatalogEntry(
				Keratograph, "Oculus Keratograph", "Keratograph", "Topography pictures and printouts", KeratographTab,
				new[] { "keratographconnectorenabled" },
				ConnectorFoundChecks.KeratographGoXml, new[] { Keratograph },
				ConnectorNeed.Folder, false, true, null, GlyphView),
			new ConnectorCatalogEntry(
				ClinicalTrials, "Clinical trials", "clinical trials", "Trial uploads", ClinicalTrialsTab,
				new string[0], null, new[] { ClinicalTrials },
				ConnectorNeed.None, false, false, null, GlyphLibrary),
		});
	}
}
