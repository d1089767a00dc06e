using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Connectors
{
	/// <summary>
	/// The facts the "what is each connector doing" functions read, gathered into one object so
	/// a page fills it in once. Nothing here knows how the facts are found out.
	/// </summary>
	public sealed class ConnectorListFacts
	{
		/// <summary>
		/// True when any of the connector's switch settings is on.
		/// </summary>
		public bool IsOn { get; set; }

		/// <summary>
		/// True when a connector that reads a folder, a database or a server has been given it.
		/// </summary>
		public bool IsSetUp { get; set; }

		/// <summary>
		/// True when the connector's software was found on this PC.
		/// </summary>
		public bool IsFound { get; set; }

		/// <summary>
		/// True while the connector's receiver or watcher is running, false when it is not, null
		/// when unknown.
		/// </summary>
		public bool? IsRunning { get; set; }

		/// <summary>
		/// True only for a connector still in development, and only while the setting that makes it
		/// visible is on: with it off the connector is hidden outright unless its switch is on.
		/// </summary>
		public bool InDevelopmentShown { get; set; }

		/// <summary>
		/// Where the connector is reading while it is in use, or null.
		/// </summary>
		public string Where { get; set; }

		/// <summary>
		/// Where a connector whose software is already on this PC was found. Null reads as none at
		/// all.
		/// </summary>
		public string FoundWhere { get; set; }
	}

	/// <summary>
	/// One connector's row on the Connectors page, computed rather than drawn. docs/connectors-spec.md.
	/// </summary>
	public sealed class ConnectorRow
	{
		internal ConnectorRow(
			ConnectorCatalogEntry entry,
			ConnectorGroup group,
			string state,
			string where,
			bool hasSwitch,
			bool canTurnOn,
			bool isOn,
			bool asksBeforeOff)
		{
			Entry = entry;
			Group = group;
			State = state;
			Where = @where;
			HasSwitch = hasSwitch;
			CanTurnOn = canTurnOn;
			IsOn = isOn;
			AsksBeforeOff = asksBeforeOff;
		}

		public ConnectorCatalogEntry Entry { get; }

		public ConnectorGroup Group { get; }

		/// <summary>
		/// ConnectorList.StateFor.
		/// </summary>
		public string State { get; }

		/// <summary>
		/// ConnectorList.WhereFor.
		/// </summary>
		public string Where { get; }

		/// <summary>
		/// False for an always-on connector, which has no switch.
		/// </summary>
		public bool HasSwitch { get; }

		/// <summary>
		/// False when the connector has no tab or is always on, so there is nothing to turn on.
		/// </summary>
		public bool CanTurnOn { get; }

		/// <summary>
		/// The switch's position.
		/// </summary>
		public bool IsOn { get; }

		/// <summary>
		/// True when the switch is on and the connector is set up, which is the only state that asks
		/// before turning off.
		/// </summary>
		public bool AsksBeforeOff { get; }

		/// <summary>
		/// What the page compares across a rebuild before changing anything, so a refresh that
		/// changed nothing does not redraw either.
		/// </summary>
		public string Signature => Entry.Id + "|" + Group + "|" + State + "|" + Where + "|" + HasSwitch + "|" + CanTurnOn + "|" + IsOn;
	}

	/// <summary>
	/// The three groups the page shows, in the order it shows them.
	/// </summary>
	public sealed class ConnectorListView
	{
		internal ConnectorListView(
			IList<ConnectorRow> inUse,
			IList<ConnectorRow> found,
			IList<ConnectorRow> more,
			bool moreStartsFolded)
		{
			InUse = new List<ConnectorRow>(inUse).AsReadOnly();
			Found = new List<ConnectorRow>(found).AsReadOnly();
			More = new List<ConnectorRow>(more).AsReadOnly();
			MoreStartsFolded = moreStartsFolded;
		}

		/// <summary>
		/// The rows in use, in catalog order.
		/// </summary>
		public IReadOnlyList<ConnectorRow> InUse { get; }

		/// <summary>
		/// The off rows whose software was found on this PC.
		/// </summary>
		public IReadOnlyList<ConnectorRow> Found { get; }

		/// <summary>
		/// The off rows whose software was not found on this PC.
		/// </summary>
		public IReadOnlyList<ConnectorRow> More { get; }

		/// <summary>
		/// True when a connector other than an always-on one is in use, so the rest start folded.
		/// </summary>
		public bool MoreStartsFolded { get; }

		/// <summary>
		/// What the page compares across a rebuild: the three groups, every state, where and switch
		/// position.
		/// </summary>
		public string Signature
		{
			get
			{
				List<string> rows = new List<string>();
				foreach (ConnectorRow row in InUse) rows.Add(row.Signature);
				foreach (ConnectorRow row in Found) rows.Add(row.Signature);
				foreach (ConnectorRow row in More) rows.Add(row.Signature);
				return string.Join(";", rows);
			}
		}
	}

	/// <summary>
	/// The functions the Connectors page computes what it shows from: which group a connector is
	/// in and what it is doing. The page fills in ConnectorListFacts and draws what comes back.
	/// </summary>
	public static partial class ConnectorList
	{
		// The words the page shows, named once so the tests and the spec compare to something.
		public const string InUseLabel = "In use on this PC";
		public const string FoundLabel = "Found on this PC";
		public const string Watching = "Watching";
		public const string Listening = "Listening";
		public const string NotListening = "Not listening";
		public const string Starting = "Starting";
		public const string On = "On";
		public const string Off = "Off";
		public const string NeedsAFolder = "Needs a folder";
		public const string NeedsADatabase = "Needs a database";
		public const string NeedsAServer = "Needs a server";
		public const string NotAvailableYet = "Not available yet";

		/// <summary>
		/// What the page turns a connector on with.
		/// </summary>
		public const string TurnOn = "Turn on";

		/// <summary>
		/// The dimmed line that tells the user that turning the switch off keeps the connector's
		/// settings.
		/// </summary>
		public const string OffDetail = "Its settings stay.";

		/// <summary>
		/// The expander's count line: "More connectors (2)".
		/// </summary>
		public static string MoreLabel(int count)
		{
			return "More connectors (" + count + ")";
		}

		/// <summary>
		/// Which group a connector belongs in on this PC: on or always on is In use, a connector
		/// still in development and not shown is hidden, found software is Found, the rest is More.
		/// </summary>
		public static ConnectorGroup GroupFor(ConnectorCatalogEntry entry, ConnectorListFacts facts)
		{
			if (entry == null) return ConnectorGroup.Hidden;
			facts = facts ?? new ConnectorListFacts();

			if (entry.AlwaysOn || facts.IsOn) return ConnectorGroup.InUse;
			if (!string.IsNullOrEmpty(entry.InDevelopmentKey) && !facts.InDevelopmentShown)
			{
				return ConnectorGroup.Hidden;
			}
			if (!facts.IsFound) return ConnectorGroup.More;
			return ConnectorGroup.Found;
		}

		/// <summary>
		/// True while a switched-on connector that needs a folder, a database or a server has not
		/// been given one yet.
		/// </summary>
		public static bool NeedsSetUp(ConnectorCatalogEntry entry, ConnectorListFacts facts)
		{
			return entry != null && facts != null
				&& !entry.AlwaysOn && facts.IsOn && entry.Need != ConnectorNeed.None && !facts.IsSetUp;
		}

		/// <summary>
		/// What a connector is doing: "On", "Off", what it still needs, a receiving connector's
		/// "Listening" / "Not listening", and a watching connector's "Watching" / "Starting".
		/// </summary>
		public static string StateFor(ConnectorCatalogEntry entry, ConnectorListFacts facts)
		{
			if (entry == null) return string.Empty;
			facts = facts ?? new ConnectorListFacts();

			if (entry.AlwaysOn) return facts.IsRunning == false ? NotListening : Listening;
			if (!entry.HasTab) return NotAvailableYet;
			if (!facts.IsOn) return Off;
			if (NeedsSetUp(entry, facts))
			{
				switch (entry.Need)
				{
					case ConnectorNeed.Database: return NeedsADatabase;
					case ConnectorNeed.Server: return NeedsAServer;
					default: return NeedsAFolder;
				}
			}
			if (!entry.Watches) return On;
			return facts.IsRunning == false ? Starting : Watching;
		}

		/// <summary>
		/// The place a row shows under its title: for "In use" where the connector is reading, unless
		/// it still needs setting up; for "Found" where its software was found on this PC.
		/// </summary>
		public static string WhereFor(ConnectorCatalogEntry entry, ConnectorListFacts facts)
		{
			if (entry == null || facts == null) return null;

			switch (GroupFor(entry, facts))
			{
				case ConnectorGroup.InUse:
					return NeedsSetUp(entry, facts) ? null : facts.Where;
				case ConnectorGroup.Found:
					return facts.FoundWhere;
				default:
					return null;
			}
		}

		/// <summary>
		/// True when the connector has a page and a switch to turn on at all.
		/// </summary>
		public static bool CanTurnOn(ConnectorCatalogEntry entry)
		{
			return entry != null && entry.HasTab && !entry.AlwaysOn;
		}

		/// <summary>
		/// True when the connector's tab belongs in the page's tab row: a tab of a used connector, or
		/// a tab the user has opened this visit.
		/// </summary>
		public static bool ShowsTab(ConnectorCatalogEntry entry, ConnectorListFacts facts, bool openedThisVisit)
		{
			if (entry == null || !entry.HasTab) return false;
			return (entry.AlwaysOn || (facts != null && facts.IsOn)) || openedThisVisit;
		}

		/// <summary>
		/// True when turning the connector off needs asking first: its switch is on and it is set up.
		/// A switch that is on but names nothing asks nothing, and an always-on connector has no
		/// switch at all.
		/// </summary>
		public static bool AsksBeforeOff(ConnectorCatalogEntry entry, ConnectorListFacts facts)
		{
			return entry != null && facts != null && !entry.AlwaysOn
				&& facts.IsOn && !NeedsSetUp(entry, facts);
		}

		/// <summary>
		/// The question the confirm panel asks, by what the connector does: "Turn off clinical
		/// trials?" or "Stop watching EyeSuite?".
		/// </summary>
		public static string OffQuestion(ConnectorCatalogEntry entry)
		{
			return entry == null ? string.Empty : (entry.Watches ? "Stop watching " : "Turn off ") + entry.ShortName + "?";
		}

		/// <summary>
		/// Sorts a catalog into the page's groups. Each connector is filed under exactly one group,
		/// or left out when hidden.
		/// </summary>
		public static ConnectorListView Build(
			IEnumerable<ConnectorCatalogEntry> entries,
			Func<ConnectorCatalogEntry, ConnectorListFacts> factsFor)
		{
			List<ConnectorRow> inUse = new List<ConnectorRow>();
			List<ConnectorRow> found = new List<ConnectorRow>();
			List<ConnectorRow> more = new List<ConnectorRow>();
			bool anyOff = false;

			if (entries != null)
			{
				foreach (ConnectorCatalogEntry entry in entries)
				{
					if (entry == null) continue;
					ConnectorListFacts facts = null;
					if (factsFor != null)
					{
						try { facts = factsFor(entry); }
						catch { facts = null; }
					}
					facts = facts ?? new ConnectorListFacts();

					ConnectorGroup group = GroupFor(entry, facts);
					if (group == ConnectorGroup.Hidden) continue;

					ConnectorRow row = new ConnectorRow(
						entry, group,
						StateFor(entry, facts), WhereFor(entry, facts),
						!entry.AlwaysOn, CanTurnOn(entry),
						entry.AlwaysOn || facts.IsOn, AsksBeforeOff(entry, facts));

					if (group == ConnectorGroup.InUse)
					{
						inUse.Add(row);
						// DICOM never counts: an office with no configured connector still opens
						// expanded, because there is nothing an empty expander could say.
						if (!entry.AlwaysOn) anyOff = true;
					}
					else if (group == ConnectorGroup.Found) found.Add(row);
					else more.Add(row);
				}
			}

			return new ConnectorListView(inUse, found, more, anyOff);
		}
	}
}
