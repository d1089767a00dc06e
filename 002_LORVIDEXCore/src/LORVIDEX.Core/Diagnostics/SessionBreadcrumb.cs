using System;
using System.IO;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Diagnostics
{
	/// <summary>
	/// A tiny, crash-surviving record of the client's most recent moments of life.
	/// The next launch promotes a session that was interrupted before it ended into
	/// <see cref="SessionBreadcrumbStore.PreviousFileName"/> and returns it, so it can be
	/// reported as an abnormal exit.
	/// </summary>
	public sealed class SessionBreadcrumb
	{
		[JsonProperty("sessionId")] public string SessionId { get; set; }
		[JsonProperty("sessionStartedUtc")] public DateTimeOffset SessionStartedUtc { get; set; }
		[JsonProperty("utc")] public DateTimeOffset Utc { get; set; }
		[JsonProperty("section")] public string Section { get; set; }
		[JsonProperty("work")] public string Work { get; set; }
		[JsonProperty("appMemoryMB")] public double AppMemoryMB { get; set; }
		[JsonProperty("ended")] public bool Ended { get; set; }
	}

	public sealed class SessionBreadcrumbStore
	{
		public const string FileName = "client-session-breadcrumb.json";
		public const string PreviousFileName = "client-previous-session-breadcrumb.json";
		readonly string path;
		SessionBreadcrumb current;
		readonly object gate = new object();

		public SessionBreadcrumbStore(string localStatePath) { path = Path.Combine(localStatePath, FileName); }

		/// <summary>
		/// Starts a new session record. A previous record belonging to another session
		/// that was not ended is promoted to the previous-session file and returned;
		/// otherwise null is returned.
		/// </summary>
		public SessionBreadcrumb Start(string sessionId, DateTimeOffset startedUtc, string section, double memoryMB)
		{
			return Start(sessionId, startedUtc, section, memoryMB, null);
		}

		/// <param name="work">What the client was doing right then, so an abnormal exit is
		/// attributable to a phase rather than a point sample.</param>
		public SessionBreadcrumb Start(string sessionId, DateTimeOffset startedUtc, string section, double memoryMB, string work)
		{
			lock (gate)
			{
				SessionBreadcrumb previous = null;
				if (File.Exists(path))
				{
					try
					{
						if (new FileInfo(path).Length <= 16 * 1024)
							previous = JsonConvert.DeserializeObject<SessionBreadcrumb>(File.ReadAllText(path));
					}
					catch (JsonException) { /* An unreadable crash trace must never stop startup. */ }
				}
				bool abnormal = previous != null && !previous.Ended &&
					!string.IsNullOrWhiteSpace(previous.SessionId) && previous.SessionId != sessionId &&
					previous.SessionStartedUtc != default(DateTimeOffset) && previous.Utc >= previous.SessionStartedUtc &&
					previous.Utc <= startedUtc;
				if (abnormal) WriteAtomic(Path.Combine(Path.GetDirectoryName(path), PreviousFileName), previous);
				current = new SessionBreadcrumb { SessionId = sessionId, SessionStartedUtc = startedUtc };
				Write(startedUtc, section, memoryMB, work);
				return abnormal ? previous : null;
			}
		}

		public void Sample(DateTimeOffset utc, string section, double memoryMB, bool? ended = null)
		{
			Sample(utc, section, memoryMB, ended, null);
		}

		public void Sample(DateTimeOffset utc, string section, double memoryMB, bool? ended, string work)
		{
			lock (gate)
			{
				if (current == null) return;
				if (ended.HasValue) current.Ended = ended.Value;
				if (current.Ended && ended != true) return;
				Write(utc, section, memoryMB, work);
			}
		}

		void Write(DateTimeOffset utc, string section, double memoryMB, string work)
		{
			current.Utc = utc;
			current.Section = section ?? string.Empty;
			current.Work = work ?? string.Empty;
			current.AppMemoryMB = double.IsNaN(memoryMB) || double.IsInfinity(memoryMB) ? 0d : Math.Max(0d, memoryMB);
			WriteAtomic(path, current);
		}

		static void WriteAtomic(string path, SessionBreadcrumb record)
		{
			string temporary = path + ".tmp";
			try
			{
				File.WriteAllText(temporary, JsonConvert.SerializeObject(record));
				if (File.Exists(path)) File.Replace(temporary, path, null);
				else File.Move(temporary, path);
			}
			finally { if (File.Exists(temporary)) File.Delete(temporary); }
		}
	}
}
