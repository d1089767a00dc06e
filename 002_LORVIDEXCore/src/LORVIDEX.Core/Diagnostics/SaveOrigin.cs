using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.Ingest;
using Priority = LORVIDEX.Core.Ingest.WorkingFilePriority;

namespace LORVIDEX.Core.Diagnostics
{
	/// <summary>
	/// Decides where an examination file came from: files received over DICOM (or
	/// fetched remotely) are "dicom", files from the inbox are "inbox", files whose name
	/// carries a known connector marker are attributed to that connector, and anything
	/// else is "manual" — or "unknown" when it came from the working folder.
	/// </summary>
	public static class SaveOrigin
	{
		public const string Dicom = "dicom";
		public const string Inbox = "inbox";
		public const string Manual = "manual";
		public const string Unknown = "unknown";

		/// <summary>
		/// File name prefixes that mark an inbox arrival and a remotely fetched DICOM
		/// study. Both are compared ignoring case.
		/// </summary>
		public const string InboxPrefix = "INBOX_";
		public const string RemoteGetPrefix = "REMOTEGET_";

		/// <summary>
		/// One truth for "where did this examination come from", decided once at receipt,
		/// so the <c>source</c> recorded with every session lets an owner separate connector
		/// volume from hand-placed files without a timing heuristic.
		/// </summary>
		public static string Source(string workingFileName, bool fromWorkingFolder, bool receivedByDicom, bool fromInbox)
		{
			string name = workingFileName ?? "";
			if (receivedByDicom || name.StartsWith(RemoteGetPrefix, StringComparison.OrdinalIgnoreCase)) return SaveOrigin.Dicom;
			if (fromInbox || name.StartsWith(InboxPrefix, StringComparison.OrdinalIgnoreCase)) return Inbox;
			string connector = ConnectorOf(name);
			if (connector != null) return connector;
			return fromWorkingFolder ? Unknown : Manual;
		}

		/// <summary>
		/// The route a source took into Working: <c>dicom</c> and <c>manual</c> are their
		/// own routes, the inbox is the watch folder, and anything else is a connector.
		/// </summary>
		public static string Route(string source)
		{
			if (string.IsNullOrEmpty(source) || string.Equals(source, Unknown, StringComparison.Ordinal)) return Unknown;
			if (string.Equals(source, SaveOrigin.Dicom, StringComparison.Ordinal) || string.Equals(source, Manual, StringComparison.Ordinal)) return source;
			if (string.Equals(source, Inbox, StringComparison.Ordinal)) return "watch-folder";
			return "connector:" + source;
		}

		/// <summary>
		/// The stabilized form of a working file name used for comparisons: Turkish dotted
		/// and dotless I folded, then upper-cased invariantly, so one file logged with two
		/// casings is one key. Null for an empty name.
		/// </summary>
		public static string WorkingKey(string workingName)
		{
			return string.IsNullOrWhiteSpace(workingName) ? null : workingName.Replace('İ', 'I').Replace('ı', 'i').ToUpperInvariant();
		}

		/// <summary>
		/// Every marker the clinic connector mappings are known to emit into an image name,
		/// with the connector it names. Matching ignores case. A connector stays unknown
		/// until one of its markers is seen in the name.
		/// </summary>
		public static readonly IList<KeyValuePair<string, string>> ConnectorMarkers = Array.AsReadOnly(new[]
		{
			new KeyValuePair<string, string>("_-optosadv-_", "optos-advance"),
			new KeyValuePair<string, string>("_-optoslocal-_", "optos-local"),
			new KeyValuePair<string, string>("_-imagenet5-_", "imagenet5"),
			new KeyValuePair<string, string>("_-heyex-_", "heyex"),
			new KeyValuePair<string, string>("_-cellchek-native-_", "cellchek"),
			new KeyValuePair<string, string>("_-eyesuite-native-_", "eyesuite"),
			new KeyValuePair<string, string>("_-cirrus-_", "cirrus"),
			new KeyValuePair<string, string>("_-keratograph-native-_", "keratograph"),
		});

		public static string ConnectorOf(string workingFileName)
		{
			if (string.IsNullOrEmpty(workingFileName)) return null;
			// Fold Turkish dotted İ and dotless ı to I and i before the case-insensitive
			// marker comparison.
			string name = workingFileName.Replace('İ', 'I').Replace('ı', 'i');
			foreach (KeyValuePair<string, string> marker in ConnectorMarkers)
				if (name.IndexOf(marker.Key, StringComparison.OrdinalIgnoreCase) >= 0) return marker.Value;
			return null;
		}

		/// <summary>
		/// "Supplied" = the connector's metadata carries a positive capturedate. Supplied
		/// files keep the given capture time; unsupplied ones get 0.
		/// </summary>
		public static long SuppliedCaptureMillis(IDictionary<string, string> extracted, long captureMillis)
		{
			string raw;
			double value;
			if (extracted == null || !extracted.TryGetValue("capturedate", out raw) ||
				string.IsNullOrWhiteSpace(raw) ||
				!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
				value <= 0) return 0;
			return captureMillis;
		}

		/// <summary>
		/// Examination-date tier for observability: "did the connector send today's or
		/// older exams".
		/// </summary>
		public static string Tier(DateTime? examDay, DateTime todayLocal)
		{
			switch (Priority.TierOf(examDay, todayLocal))
			{
				case WorkingFileTier.Today: return "today";
				case WorkingFileTier.History: return "history";
				default: return Unknown;
			}
		}

		/// <summary>
		/// Adds the standard provenance properties to one file's diagnostics event: the
		/// source, the examination day and its tier, and the unified device id.
		/// </summary>
		public static void AddTo(IDictionary<string, string> properties, string source, long captureMillis, DateTime todayLocal, Guid unifiedDeviceId)
		{
			if (properties == null) return;
			try
			{
				DateTime? examDay = Priority.ExamDayFromCaptureMillis(captureMillis.ToString(CultureInfo.InvariantCulture));
				properties["source"] = string.IsNullOrEmpty(source) ? Unknown : source;
				properties["examDate"] = examDay.HasValue ? examDay.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
				properties["examTier"] = Tier(examDay, todayLocal);
				properties["unifiedDeviceId"] = unifiedDeviceId == Guid.Empty ? "" : unifiedDeviceId.ToString();
			}
			catch
			{
				// Decoration only: never block telemetry.
			}
		}
	}
}
