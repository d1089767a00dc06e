namespace LORVIDEX.Core.Hosting
{
	/// <summary>one access rule on a file: who, allow or deny, and which rights.</summary>
	public sealed class FileAccessEntry
	{
		public FileAccessEntry (string sid, bool allow, int rights)
		{
			Sid = sid;
			Allow = allow;
			Rights = rights;
		}

		public string Sid { get; private set; }

		public bool Allow { get; private set; }

		public int Rights { get; private set; }
	}
}
