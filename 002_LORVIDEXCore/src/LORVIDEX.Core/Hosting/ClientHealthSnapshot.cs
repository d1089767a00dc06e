using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.Hosting
{
	/// <summary>
	/// a bounded snapshot of the client's health.
	/// </summary>
	public sealed class ClientHealthSnapshot
	{
		public const string CurrentSchemaVersion = "1";

		public string SchemaVersion { get; set; } = CurrentSchemaVersion;

		public DateTimeOffset CapturedAtUtc { get; set; }

		public int ProcessId { get; set; }

		/// <summary>the package's version string, never contents.</summary>
		public string PackageVersion { get; set; }

		public ClientActivationSource ActivationSource { get; set; }

		public ClientLifecycleState LifecycleState { get; set; }

		public ClientAuthState AuthState { get; set; }

		public ClientRuntimeState RuntimeState { get; set; }

		public ClientNetworkState NetworkState { get; set; }

		public ClientWatchFolderState WatchFolderState { get; set; }

		/// <summary>bounded queue facts only; never paths, file names or secrets.</summary>
		public int PendingTrialSubjectCount { get; set; }

		public int PendingTrialImageCount { get; set; }

		public DateTimeOffset? LastPendingTrialDrainUtc { get; set; }

		/// <summary>short, stable status code words only.</summary>
		public ClientStatusCode StatusCode { get; set; }

		/// <summary>Exact first schema only.</summary>
		public bool HasSupportedSchema ()
		{
			return SchemaVersion == CurrentSchemaVersion;
		}

		/// <summary>Bounded-value check. A file whose enum word was edited outside the enum still parses.</summary>
		public bool HasValidBoundedValues ()
		{
			Version ignored;
			return Enum.IsDefined(typeof(ClientActivationSource), ActivationSource)
				&& Enum.IsDefined(typeof(ClientLifecycleState), LifecycleState)
				&& Enum.IsDefined(typeof(ClientAuthState), AuthState)
				&& Enum.IsDefined(typeof(ClientRuntimeState), RuntimeState)
				&& Enum.IsDefined(typeof(ClientNetworkState), NetworkState)
				&& Enum.IsDefined(typeof(ClientWatchFolderState), WatchFolderState)
				&& Enum.IsDefined(typeof(ClientStatusCode), StatusCode)
				&& PendingTrialSubjectCount >= 0
				&& PendingTrialImageCount >= 0
				&& (string.IsNullOrWhiteSpace(PackageVersion) || Version.TryParse(PackageVersion, out ignored));
		}

		/// <summary>the complete field dictionary by construction: exactly these fourteen keys.</summary>
		public static readonly IReadOnlyList<string> AllowedSerializedKeys = new[] {
			"SchemaVersion",
			"CapturedAtUtc",
			"ProcessId",
			"PackageVersion",
			"ActivationSource",
			"LifecycleState",
			"AuthState",
			"RuntimeState",
			"NetworkState",
			"WatchFolderState",
			"PendingTrialSubjectCount",
			"PendingTrialImageCount",
			"LastPendingTrialDrainUtc",
			"StatusCode"
		};
	}
}
