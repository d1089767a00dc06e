/*
 * holds the facts read about a PC's automatic sign-in and reduces them to a verdict of on, partial
 * or off, with reasons. Evaluate first makes the sign-in account and the agent account comparable,
 * then checks the registry values, the stored password, the sign-in and start tasks and the guard
 * heartbeat, adding one reason for each problem found. When no trace of the setup exists, the
 * verdict is off with no reasons; otherwise it is on only when no reason was added. Task fields
 * are compared case-insensitively against the task-state constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LORVIDEX.Core.Hosting
{
	/// <summary>the outcome of setting up automatic sign-in.</summary>
	public sealed class AutoSignInSetupResult
	{
		public string Account { get; set; }

		public int Failures { get; set; }

		public int Warnings { get; set; }

		public bool DryRun { get; set; }

		public bool AutoSignIn { get; set; }

		public bool LockAtSignIn { get; set; }

		public bool Guard { get; set; }

		public DateTimeOffset? GeneratedAt { get; set; }

		/// <summary>
		/// starts as an empty list, so it is non-null unless a caller assigns null.
		/// </summary>
		public IReadOnlyList<string> FailedSteps { get; set; } = new List<string> ();
	}

	/// <summary>what was read from this PC about automatic sign-in.</summary>
	public sealed class AutoSignInFacts
	{
		/// <summary>
		/// Evaluate treats sign-in as on only when this trims to exactly "1"; null is reported as
		/// "unset".
		/// </summary>
		public string AutoAdminLogon { get; set; }

		public string ForceAutoLogon { get; set; }

		public string DefaultUserName { get; set; }

		/// <summary>
		/// when blank, Evaluate uses MachineName as the domain.
		/// </summary>
		public string DefaultDomainName { get; set; }

		public bool AutoLogonCountPresent { get; set; }

		/// <summary>
		/// when true, a PasswordSecret of "absent" is not reported as a missing password.
		/// </summary>
		public bool PlainTextPasswordInRegistry { get; set; }

		/// <summary>the stored password's state word, never the password.</summary>
		public string PasswordSecret { get; set; }

		public bool SignInNoticePolicy { get; set; }

		/// <summary>
		/// expected to hold a task-state word; Evaluate counts only enabled or disabled as present.
		/// </summary>
		public string SignInTask { get; set; }

		public string StartTask { get; set; }

		public string GuardTask { get; set; }

		public string ShutdownTask { get; set; }

		/// <summary>
		/// null is read as "the guard never ran"; a value above 25 minutes is reported as stale.
		/// </summary>
		public int? GuardHeartbeatAgeMinutes { get; set; }

		public string GuardLastState { get; set; }

		public bool MarkerPresent { get; set; }

		public string MarkerAccount { get; set; }

		public string MarkerWrittenAt { get; set; }

		public string LastSignInLock { get; set; }

		public bool? LastUserRestartSignInOff { get; set; }

		public int? IdleLockSeconds { get; set; }

		public bool PartOfDomain { get; set; }

		/// <summary>
		/// null gives the plain "local" or "domain" kind.
		/// </summary>
		public bool? AccountIsLocalAdmin { get; set; }

		public string MachineName { get; set; }

		public string AgentUserDomain { get; set; }

		public string AgentUserName { get; set; }

		public string Error { get; set; }

		/// <summary>minutes, 0 for never, -1 when unknown.</summary>
		public int SleepOnMainsMinutes { get; set; } = -1;

		/// <summary>minutes, 0 for never, -1 when unknown.</summary>
		public int HibernateOnMainsMinutes { get; set; } = -1;
	}

	/// <summary>the verdict on automatic sign-in and the reasons behind it.</summary>
	public sealed class AutoSignInVerdict
	{
		/// <summary>
		/// one of On, Partial or Off as set by Evaluate.
		/// </summary>
		public string Verdict { get; internal set; }

		public IReadOnlyList<string> Reasons { get; internal set; }

		public string Account { get; internal set; }

		public string AccountKind { get; internal set; }

		public bool AccountIsAgentUser { get; internal set; }

		/// <summary>
		/// text from DescribeSleep, e.g. "never" or "30 min".
		/// </summary>
		public string SleepOnMains { get; internal set; }
	}

	/// <summary>
	/// Turns the facts read about automatic sign-in into a verdict: on, partial
	/// or off, with the reasons a PC is not fully set up.
	/// </summary>
	public static class AutoSignInStatus
	{
		public const string On = "on";
		public const string Partial = "partial";
		public const string Off = "off";
		public const string Unknown = "unknown";

		public const string TaskEnabled = "enabled";
		public const string TaskDisabled = "disabled";
		public const string TaskAbsent = "absent";
		public const string TaskNotReadable = "not-readable";
		public const string TaskError = "error";

		public const string GuardTaskName = "DradeZaAutoSignInGuard";
		public const string ShutdownTaskName = "DradeZaAutoSignInAtShutdown";
		public const string SignInTaskPrefix = "DradeZaAtSignIn-";
		public const string StartTaskPrefix = "DradeZaStart-";

		/// <summary>age past which the guard's heartbeat counts as stale.</summary>
		public static readonly TimeSpan GuardHeartbeatStale = TimeSpan.FromMinutes (25);

		/// <summary>domain-user, stripped to characters a task name may hold.</summary>
		public static string TaskSafeUser (string domain, string user)
		{
			// null parts become empty, and anything outside letters, digits, dot, underscore and
			// hyphen is dropped: ("PC-1", "Jo Ann") gives "PC-1-JoAnn", and (null, null) gives
			// "-".
			string joined = (domain ?? string.Empty) + "-" + (user ?? string.Empty);
			return Regex.Replace (joined, "[^A-Za-z0-9._-]", string.Empty);
		}

		public static bool IsLocalDomain (string domain, string machineName)
		{
			// a blank machine name makes every other domain non-local.
			if (string.IsNullOrWhiteSpace (domain) || domain == ".") { return true; }
			return !string.IsNullOrWhiteSpace (machineName) &&
				string.Equals (domain, machineName, StringComparison.OrdinalIgnoreCase);
		}

		public static string DescribeSleep (int minutes)
		{
			// -1 gives "unknown", 0 gives "never", 30 gives "30 min".
			if (minutes < 0) { return Unknown; }
			if (minutes == 0) { return "never"; }
			return minutes.ToString (CultureInfo.InvariantCulture) + " min";
		}

		/// <summary>
		/// checks run in order: a blank user is "none" whatever the domain; the two cloud domain
		/// names come next; only then is the split made between local and domain, where false and
		/// null both give "domain".
		/// </summary>
		public static string AccountKind (string domain, string user, string machineName, bool? isLocalAdmin)
		{
			if (string.IsNullOrWhiteSpace (user)) { return "none"; }
			if (string.Equals (domain, "MicrosoftAccount", StringComparison.OrdinalIgnoreCase)) {
				return "microsoft-account";
			}
			if (string.Equals (domain, "AzureAD", StringComparison.OrdinalIgnoreCase)) {
				return "work-account";
			}
			if (IsLocalDomain (domain, machineName)) {
				if (isLocalAdmin == true) { return "local-admin"; }
				return isLocalAdmin == false ? "local-standard" : "local";
			}
			return isLocalAdmin == true ? "domain-admin" : "domain";
		}

		public static AutoSignInVerdict Evaluate (AutoSignInFacts facts)
		{
			if (facts == null) { throw new ArgumentNullException (nameof (facts)); }

			// any other value, such as "0" or null, counts as off.
			bool autoLogonOn = facts.AutoAdminLogon != null && facts.AutoAdminLogon.Trim () == "1";
			bool hasUser = !string.IsNullOrWhiteSpace (facts.DefaultUserName);
			// the fallback means a blank domain yields an account like "PC1\jo".
			string domain = !string.IsNullOrWhiteSpace (facts.DefaultDomainName)
				? facts.DefaultDomainName.Trim ()
				: facts.MachineName ?? string.Empty;
			string user = hasUser ? facts.DefaultUserName.Trim () : string.Empty;
			string account = hasUser ? domain + "\\" + user : string.Empty;

			// local accounts compare by machine name on both sides.
			string agentDomain = IsLocalDomain (facts.AgentUserDomain, facts.MachineName)
				? facts.MachineName ?? string.Empty
				: facts.AgentUserDomain ?? string.Empty;
			// mapping both sides means ".\jo" for the agent and a blank sign-in domain on PC1 both
			// become "PC1" and match.
			string signInDomain = IsLocalDomain (domain, facts.MachineName)
				? facts.MachineName ?? string.Empty
				: domain;
			bool isAgentUser = hasUser
				&& string.Equals (user, facts.AgentUserName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
				&& string.Equals (signInDomain, agentDomain, StringComparison.OrdinalIgnoreCase);
			// used only in the mismatch reason; with no agent domain there is no backslash.
			string agentAccount = (string.IsNullOrWhiteSpace (agentDomain) ? string.Empty : agentDomain + "\\")
				+ (facts.AgentUserName ?? string.Empty);

			// absent, error or not-readable tasks do not count as traces of the setup.
			bool anyTask = IsPresent (facts.SignInTask) || IsPresent (facts.StartTask)
				|| IsPresent (facts.GuardTask) || IsPresent (facts.ShutdownTask);
			bool anyTrace = autoLogonOn || facts.MarkerPresent || anyTask
				|| facts.GuardHeartbeatAgeMinutes.HasValue;

			var reasons = new List<string> ();
			// a read error comes first in the list, but it cannot turn a traceless PC into partial
			// because the list is cleared below.
			if (!string.IsNullOrWhiteSpace (facts.Error)) {
				reasons.Add ("could not read everything: " + facts.Error.Trim ());
			}
			// a missing user is reported only when sign-in is on, since an off state already
			// explains the problem.
			if (!autoLogonOn) {
				reasons.Add ("Windows automatic sign-in is off (AutoAdminLogon=" + (facts.AutoAdminLogon ?? "unset") + ")");
			} else if (!hasUser) {
				reasons.Add ("no sign-in account set (DefaultUserName is empty)");
			}
			if (facts.ForceAutoLogon != null && facts.ForceAutoLogon.Trim () == "1") {
				reasons.Add ("ForceAutoLogon=1: Windows ignores the screen lock (run ENABLE-AutoSignIn.cmd again)");
			}
			if (facts.AutoLogonCountPresent) {
				reasons.Add ("AutoLogonCount is set: the automatic sign-in ends after that many starts");
			}
			if (facts.SignInNoticePolicy) {
				reasons.Add ("a sign-in notice is set by policy: Windows stops at it after every restart (site IT must remove it for this PC)");
			}
			// a password stored in plain text still lets Windows sign in, so "absent" alone is not
			// enough.
			if (string.Equals (facts.PasswordSecret, TaskAbsent, StringComparison.OrdinalIgnoreCase)
				&& !facts.PlainTextPasswordInRegistry) {
				reasons.Add ("no stored password: Windows cannot sign in by itself");
			}
			// when sign-in goes to another account, the task checks are skipped; when sign-in is
			// off but a user is set, they still run.
			if (autoLogonOn && hasUser && !isAgentUser) {
				reasons.Add ("signs in as " + account + " but DradeZa runs as " + agentAccount);
			} else if (hasUser) {
				// each reason names the expected task from its prefix and TaskSafeUser, e.g. a
				// prefix followed by "PC1-jo".
				string taskUser = TaskSafeUser (domain, user);
				AddTaskReason (reasons, facts.SignInTask, "start-and-lock task " + SignInTaskPrefix + taskUser);
				AddTaskReason (reasons, facts.StartTask, "start task " + StartTaskPrefix + taskUser);
			}
			// the chain gives at most one guard reason, and disabled is checked only when the
			// heartbeat is fresh: 40 minutes is stale, while exactly 25 is not.
			if (!facts.GuardHeartbeatAgeMinutes.HasValue) {
				reasons.Add ("guard " + GuardTaskName + " never ran here (no guard-state.txt)");
			} else if (facts.GuardHeartbeatAgeMinutes.Value > GuardHeartbeatStale.TotalMinutes) {
				reasons.Add ("guard " + GuardTaskName + " last ran "
					+ facts.GuardHeartbeatAgeMinutes.Value.ToString (CultureInfo.InvariantCulture)
					+ " min ago (every 10 min when alive)");
			} else if (string.Equals (facts.GuardTask, TaskDisabled, StringComparison.OrdinalIgnoreCase)) {
				reasons.Add ("guard " + GuardTaskName + " is disabled");
			}

			// nothing of the setup is present: plainly off, no reasons to list.
			string verdict;
			if (!anyTrace) {
				verdict = Off;
				// this also drops an Error reason, so a failed read with no traces still reads
				// off.
				reasons.Clear ();
			} else {
				// any reason at all, a read error included, makes the verdict partial.
				verdict = reasons.Count == 0 ? On : Partial;
			}

			// unless sign-in is on and a user is set, Account is empty and AccountKind is "none";
			// AccountIsAgentUser can still be true when sign-in is off.
			bool signsIn = autoLogonOn && hasUser;
			return new AutoSignInVerdict {
				Verdict = verdict,
				Reasons = reasons,
				Account = signsIn ? account : string.Empty,
				AccountKind = AccountKind (signsIn ? domain : null, signsIn ? user : null,
					facts.MachineName, facts.AccountIsLocalAdmin),
				AccountIsAgentUser = isAgentUser,
				SleepOnMains = DescribeSleep (facts.SleepOnMainsMinutes)
			};
		}

		/// <summary>
		/// null or any other word returns false.
		/// </summary>
		static bool IsPresent (string taskState)
		{
			return string.Equals (taskState, TaskEnabled, StringComparison.OrdinalIgnoreCase)
				|| string.Equals (taskState, TaskDisabled, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// a null or blank state counts as missing; other words such as "error" or "not-readable"
		/// are echoed in the reason.
		/// </summary>
		static void AddTaskReason (List<string> reasons, string state, string what)
		{
			if (string.Equals (state, TaskEnabled, StringComparison.OrdinalIgnoreCase)) { return; }
			if (string.Equals (state, TaskDisabled, StringComparison.OrdinalIgnoreCase)) {
				reasons.Add (what + " is disabled");
				return;
			}
			if (string.Equals (state, TaskAbsent, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace (state)) {
				reasons.Add (what + " is missing");
				return;
			}
			reasons.Add (what + " could not be read (" + state + ")");
		}
	}
}
