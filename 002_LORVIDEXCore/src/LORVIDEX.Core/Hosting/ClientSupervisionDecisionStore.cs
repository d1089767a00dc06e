using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Hosting
{
	/// <summary>
	/// the version-stable record of supervision's launch attempts and of the
	/// grace and circuit windows it has open.
	/// </summary>
	public sealed class ClientSupervisionAttemptState
	{
		/// <summary>
		/// every launch attempt recorded for the installation, as UTC timestamps.
		/// </summary>
		public List<DateTimeOffset> LaunchAttemptsUtc { get; set; } = new List<DateTimeOffset>();

		/// <summary>
		/// when the launch grace for a throttle this observer wrote ends, or none.
		/// </summary>
		public DateTimeOffset? LaunchGraceUntilUtc { get; set; }

		/// <summary>
		/// when the circuit this observer opened will close again, or none.
		/// </summary>
		public DateTimeOffset? CircuitOpenUntilUtc { get; set; }

		/// <summary>
		/// when the grace for an observed update of the product ends, or none.
		/// </summary>
		public DateTimeOffset? UpdateGraceUntilUtc { get; set; }

		/// <summary>
		/// the version the update grace describes, or null while no grace is open.
		/// </summary>
		public string UpdateGraceArmedForVersion { get; set; }

		public ClientSupervisionAttemptState Copy()
		{
			return new ClientSupervisionAttemptState {
				LaunchAttemptsUtc = LaunchAttemptsUtc == null
					? new List<DateTimeOffset>()
					: new List<DateTimeOffset>(LaunchAttemptsUtc),
				LaunchGraceUntilUtc = LaunchGraceUntilUtc,
				CircuitOpenUntilUtc = CircuitOpenUntilUtc,
				UpdateGraceUntilUtc = UpdateGraceUntilUtc,
				UpdateGraceArmedForVersion = UpdateGraceArmedForVersion
			};
		}
	}

	/// <summary>
	/// the new-install exception's decision on one evaluation.
	/// </summary>
	public sealed class ClientSupervisionNewInstallDecision
	{
		public ClientSupervisionNewInstallOutcome Outcome { get; set; }

		/// <summary>
		/// true when the decision is to apply the exception, stated this way so a
		/// reader need not test <see cref="Outcome"/>.
		/// </summary>
		public bool TurnKeepAppOpenOn {
			get { return Outcome == ClientSupervisionNewInstallOutcome.Apply; }
		}

		/// <summary>one of the evidence words, for the status report and the log.</summary>
		public string Evidence { get; set; }

		public string Reason { get; set; }

		/// <summary>
		/// whether this evaluation has something new to say, so a caller asking
		/// repeatedly writes the decision once rather than on every pass.
		/// </summary>
		public bool ShouldReport { get; set; }
	}

	/// <summary>
	/// what the image agent's status file said about this PC's supervision default.
	/// </summary>
	public sealed class ClientSupervisionAgentFacts
	{
		/// <summary>
		/// when the agent's own status file was last written, or none.
		/// </summary>
		public DateTimeOffset? CapturedAtUtc { get; set; }

		/// <summary>true/false when the file states a supervision default; null when it does not.</summary>
		public bool? SupervisionEnabled { get; set; }

		/// <summary>the mode word from the same block, or null.</summary>
		public string SupervisionMode { get; set; }

		/// <summary>
		/// when that block was last observed by the agent on this PC, or none.
		/// null means the file carries no such marker.
		/// </summary>
		public DateTimeOffset? SupervisionObservedAtUtc { get; set; }

		/// <summary>true when the block was present at all, whatever it said.</summary>
		public bool HasSupervisionFacts {
			get { return SupervisionEnabled.HasValue || SupervisionMode != null; }
		}

		public static ClientSupervisionAgentFacts TryParse (string json)
		{
			if (string.IsNullOrWhiteSpace (json)) { return null; }
			try {
				JObject root;
				// dates stay strings: ReadUtc reads only string tokens.
				using (JsonTextReader reader = new JsonTextReader (new StringReader (json))) {
					reader.DateParseHandling = DateParseHandling.None;
					root = JObject.Load (reader);
				}
				var facts = new ClientSupervisionAgentFacts ();
				facts.CapturedAtUtc = ReadUtc (root ["CapturedAtUtc"]);
				var block = root ["ClientSupervision"] as JObject;
				if (block != null) {
					facts.SupervisionObservedAtUtc = ReadUtc (block ["ObservedAtUtc"]);
					var enabled = block ["Enabled"];
					if (enabled != null && enabled.Type == JTokenType.Boolean) {
						facts.SupervisionEnabled = (bool)enabled;
					}
					var mode = block ["Mode"];
					if (mode != null && (mode.Type == JTokenType.String || mode.Type == JTokenType.Integer)) {
						facts.SupervisionMode = Convert.ToString (((JValue)mode).Value, CultureInfo.InvariantCulture);
					}
				}
				return facts;
			} catch {
				return null;
			}
		}

		static DateTimeOffset? ReadUtc (JToken token)
		{
			DateTimeOffset stamp;
			if (token == null || token.Type != JTokenType.String ||
				!DateTimeOffset.TryParse ((string)token, CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal, out stamp)) {
				return null;
			}
			return stamp;
		}
	}

/// <summary>
/// whether supervision's first default on a new install should follow the image
/// agent's status file, kept in one place.
/// </summary>
public static class ClientSupervisionNewInstallDefault
{
	public const string Source = "new-install-default";

	/// <summary>
	/// the evidence word for a fresh install: no stored choice, no client status,
	/// and no local setting beyond those written before the decision.
	/// </summary>
	public const string FreshLocalState = "fresh-local-state";

	/// <summary>the agent's opinion was usable, disabled and in shadow mode; the exception applies.</summary>
	public const string ReasonAppliedAgentDefault = "applied-agent-default";

	/// <summary>
	/// the agent's opinion was usable, enabled and in shadow mode; the exception
	/// does not apply.
	/// </summary>
	public const string ReasonAgentApplianceShadow = "agent-appliance-shadow";

	/// <summary>
	/// the agent's opinion was usable but asked for some other configuration, so
	/// the exception does not apply.
	/// </summary>
	public const string ReasonAgentNonDefault = "agent-nondefault";

	/// <summary>this is not a fresh install, so the exception never applies.</summary>
	public const string ReasonExistingInstall = "existing-install";

	/// <summary>
	/// a stored choice exists, so the exception never applies.
	/// </summary>
	public const string ReasonOverridePresent = "override-present";

	/// <summary>no usable agent status yet, inside the wait window.</summary>
	public const string ReasonNoAgentStatusWaiting = "no-agent-status-waiting";

	/// <summary>no usable agent status by the end of the wait window; the exception does not apply.</summary>
	public const string ReasonNoAgentStatusGaveUp = "no-agent-status-gave-up";

	/// <summary>how long after the first start the exception waits for usable agent status.</summary>
	public static readonly TimeSpan AgentStatusWait = TimeSpan.FromMinutes (30);

	/// <summary>setting keys a fresh install may already hold before the decision.</summary>
	public static readonly IList<string> KeysWrittenBeforeDecision = Array.AsReadOnly (new [] {
		"MobileServices.Installation.config",
		"telemetrydeviceid",
		"lastrunversion"
	});

	/// <summary>Classify the install this machine starts as. Never throws.</summary>
	public static string ClassifyLocalState(bool overrideFileExists, bool clientStatusFileExists,
		IEnumerable<string> localSettingKeys)
	{
		if (overrideFileExists) { return "stored-choice"; }
		if (clientStatusFileExists) { return "client-status"; }
		if (localSettingKeys == null) { return "settings-unreadable"; }
		foreach (string key in localSettingKeys) {
			if (!IsWrittenBeforeDecision (key)) { return "setting:" + key; }
		}
		return FreshLocalState;
	}

	/// <summary>
	/// Decide, every time it is asked. A stored choice, whether classified at the
	/// start or present now, keeps the exception from applying.
	/// </summary>
	public static ClientSupervisionNewInstallDecision Decide(string localStateEvidence,
		bool overrideFileExistsNow, DateTimeOffset firstStartUtc, DateTimeOffset nowUtc,
		ClientSupervisionAgentFacts agent)
	{
		if (string.Equals (localStateEvidence, "stored-choice",
			StringComparison.Ordinal)) {
			return Make (ClientSupervisionNewInstallOutcome.Keep, localStateEvidence, ReasonOverridePresent);
		}
		// the exception owns fresh installs only.
		if (!string.Equals (localStateEvidence, FreshLocalState, StringComparison.Ordinal)) {
			return Make (ClientSupervisionNewInstallOutcome.Keep, localStateEvidence ?? "unknown",
				ReasonExistingInstall);
		}
		if (overrideFileExistsNow) {
			return Make (ClientSupervisionNewInstallOutcome.Keep, localStateEvidence, ReasonOverridePresent);
		}
		bool usable = IsUsable (agent, firstStartUtc, nowUtc);
		if (!usable) {
			if ((nowUtc - firstStartUtc) < AgentStatusWait) {
				return Make (ClientSupervisionNewInstallOutcome.Wait, localStateEvidence,
					ReasonNoAgentStatusWaiting);
			}
			return Make (ClientSupervisionNewInstallOutcome.Keep, localStateEvidence,
				ReasonNoAgentStatusGaveUp);
		}
		bool shadow = string.Equals (agent.SupervisionMode,
			ClientSupervisionMode.Shadow.ToString (), StringComparison.OrdinalIgnoreCase);
		if (agent.SupervisionEnabled == false && shadow) {
			return Make (ClientSupervisionNewInstallOutcome.Apply, localStateEvidence, ReasonAppliedAgentDefault);
		}
		if (agent.SupervisionEnabled == true && shadow) {
			return Make (ClientSupervisionNewInstallOutcome.Keep, localStateEvidence, ReasonAgentApplianceShadow);
		}
		// any other mode or value: the agent asked for something else.
		return Make (ClientSupervisionNewInstallOutcome.Keep, localStateEvidence, ReasonAgentNonDefault);
	}

	/// <summary>
	/// The agent's opinion is usable when there is such an opinion and the status
	/// file is fresh. When the file carries an observed-at marker, that marker must
	/// be fresh as well; without one, the file must have been written no earlier
	/// than this install's first start.
	/// </summary>
	public static bool IsUsable (ClientSupervisionAgentFacts agent, DateTimeOffset firstStartUtc, DateTimeOffset nowUtc)
	{
		if (agent == null || !agent.CapturedAtUtc.HasValue || !agent.HasSupervisionFacts) { return false; }
		DateTimeOffset observed = agent.CapturedAtUtc.Value;
		if (AgentStatusFreshness.Classify (observed, nowUtc) != AgentStatusFreshnessState.Fresh) { return false; }
		if (agent.SupervisionObservedAtUtc.HasValue) {
			return AgentStatusFreshness.Classify (agent.SupervisionObservedAtUtc.Value, nowUtc)
				== AgentStatusFreshnessState.Fresh;
		}
		// no marker: only a file written since this install began counts.
		return observed >= firstStartUtc;
	}

	static bool IsWrittenBeforeDecision (string key)
	{
		foreach (string allowed in KeysWrittenBeforeDecision) {
			if (string.Equals (allowed, key, StringComparison.Ordinal)) { return true; }
		}
		return false;
	}

	static ClientSupervisionNewInstallDecision Make (ClientSupervisionNewInstallOutcome outcome,
		string evidence, string reason)
	{
		return new ClientSupervisionNewInstallDecision {
			Outcome = outcome,
			Evidence = evidence,
			Reason = reason
		};
	}
}
}
