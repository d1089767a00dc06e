using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Hosting
{
	/// <summary>
	/// The supervision exception's shared state on a new install, kept in one
	/// place because "have we decided?" must give the same answer on every query.
	/// </summary>
	public sealed class ClientSupervisionNewInstallDefaultCheck
	{
		bool mSettled;
		int mEvaluations;
		readonly object mLock = new object ();

		public ClientSupervisionNewInstallDefaultCheck (string localStateEvidence, DateTimeOffset firstStartUtc)
		{
			LocalStateEvidence = localStateEvidence;
			FirstStartUtc = firstStartUtc;
		}

		/// <summary>
		/// Classify the local state once and anchor it to the first start.
		/// </summary>
		public static ClientSupervisionNewInstallDefaultCheck Capture (bool overrideFileExists,
			bool clientStatusFileExists, IEnumerable<string> localSettingKeys, DateTimeOffset firstStartUtc)
		{
			return new ClientSupervisionNewInstallDefaultCheck (
				ClientSupervisionNewInstallDefault.ClassifyLocalState (overrideFileExists,
					clientStatusFileExists, localSettingKeys),
				firstStartUtc);
		}

		public string LocalStateEvidence { get; private set; }

		/// <summary>
		/// the instant the evidence comparison is anchored to.
		/// </summary>
		public DateTimeOffset FirstStartUtc { get; private set; }

		public bool IsSettled {
			get { lock (mLock) { return mSettled; } }
		}

		/// <summary>whether a caller has anything to ask for. Settled means "nothing here will change any more".</summary>
		public bool NeedsAgentFacts {
			get { return !IsSettled &&
				string.Equals (LocalStateEvidence, ClientSupervisionNewInstallDefault.FreshLocalState,
					StringComparison.Ordinal); }
		}

		/// <summary>
		/// Ask; once settled it always answers null. Thread-safe.
		/// </summary>
		public ClientSupervisionNewInstallDecision Evaluate (DateTimeOffset nowUtc, bool overrideFileExistsNow,
			ClientSupervisionAgentFacts agent)
		{
			lock (mLock) {
				if (mSettled) { return null; }
				ClientSupervisionNewInstallDecision decision = ClientSupervisionNewInstallDefault.Decide (
					LocalStateEvidence, overrideFileExistsNow, FirstStartUtc, nowUtc, agent);
				mEvaluations++;
				// only a wait stays open.
				bool settled = decision.Outcome != ClientSupervisionNewInstallOutcome.Wait;
				if (settled) { mSettled = true; }
				decision.ShouldReport = settled || mEvaluations == 1;
				return decision;
			}
		}

		/// <summary>
		/// Settle without a decision, so later evaluations answer null.
		/// </summary>
		public void Abandon()
		{
			lock (mLock) { mSettled = true; }
		}
	}
}
