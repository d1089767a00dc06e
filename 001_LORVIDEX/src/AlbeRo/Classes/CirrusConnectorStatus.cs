using System;
using LORVIDEX.Core.Zenlelio;

namespace AlbeRo.Classes
{
	/// <summary>
	/// View-model snapshot of the CIRRUS connector for the dashboard —
	/// plain-language sentence + health state, so the UI stays free of logic.
	/// </summary>
	public sealed class CirrusConnectorStatus
	{
		/// <summary>Health chip word: "ok" | "warning" | "error" | "stopped".</summary>
		public string HealthState { get; internal set; }

		/// <summary>Plain-language status sentence.</summary>
		public string Sentence { get; internal set; }

		/// <summary>Calm explanation of the last hold / failure.</summary>
		public string Reason { get; internal set; }
		public string ArchivePath { get; internal set; }
		public DateTimeOffset LastTickUtc { get; internal set; }

		/// <summary>
		/// Live progress from the most recent import scan.
		/// </summary>
		public CirrusProgress Progress { get; internal set; }

		/// <summary>True while a run is active.</summary>
		public bool Running { get; internal set; }

		/// <summary>True when the worker recorded a failure this pass.</summary>
		public bool IsFailure { get; internal set; }

		/// <summary>Total acquisitions handed off to the patient file this
		/// session.</summary>
		public long AcquisitionsHanded { get; internal set; }

		/// <summary>Total TIFFs that became a PNG this session.</summary>
		public long FilesStaged { get; internal set; }

		/// <summary>Files deliberately NOT converted - a known non-image type.</summary>
		public long FilesNotConverted { get; internal set; }

		/// <summary>Total acquisitions whose belongings step failed this session.</summary>
		public long AcquisitionsFailed { get; internal set; }

		/// <summary>Initial state for any fresh view model — used when the
		/// dashboard has never observed a run yet.</summary>
		public static readonly CirrusConnectorStatus Initial = new CirrusConnectorStatus
		{
			HealthState = "stopped",
			Sentence = string.Empty,
			Reason = string.Empty,
			ArchivePath = string.Empty,
			LastTickUtc = DateTimeOffset.MinValue,
		};
	}
}
