namespace LORVIDEX.Core.Connectors
{
	/// <summary>
	/// One item a connector still owes: what it is, the lane it goes through, why it is owed and
	/// when it is next tried.
	/// </summary>
	public sealed class ConnectorOwedEntry
	{
		internal ConnectorOwedEntry(
			string key,
			string lane,
			string reason,
			bool slow,
			long firstOwedUtcTicks,
			int attempts,
			long nextAttemptUtcTicks,
			long capturedLocalTicks)
		{
			Key = key;
			Lane = lane;
			Reason = reason;
			Slow = slow;
			FirstOwedUtcTicks = firstOwedUtcTicks;
			Attempts = attempts;
			NextAttemptUtcTicks = nextAttemptUtcTicks;
			CapturedLocalTicks = capturedLocalTicks;
		}

		public string Key { get; }

		public string Lane { get; }

		public string Reason { get; internal set; }

		public bool Slow { get; internal set; }

		public long FirstOwedUtcTicks { get; }

		public int Attempts { get; internal set; }

		public long NextAttemptUtcTicks { get; internal set; }

		public long CapturedLocalTicks { get; }
	}
}
