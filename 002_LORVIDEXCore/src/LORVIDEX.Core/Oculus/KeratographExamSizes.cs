namespace LORVIDEX.Core.Oculus
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;

	/// <summary>
	///   The size in bytes each Keratograph exam came to when it was finished, so a later copy of an exam can be
	///   compared against it.
	/// </summary>
	public sealed class KeratographExamSizes
	{
		/// <summary>First line of the file - an unknown version is ignored rather than misread.</summary>
		public const string VersionHeader = "# keratograph-exam-sizes v1";

		readonly Dictionary<string, long> mBytes = new Dictionary<string, long>(StringComparer.Ordinal);

		/// <summary>How many exams are sized.</summary>
		public int Count
		{
			get { return mBytes.Count; }
		}

		/// <summary>How big an exam is once finished.</summary>
		public bool TryGet(string examKey, out long bytes)
		{
			bytes = 0;
			return examKey != null && mBytes.TryGetValue(examKey, out bytes);
		}

		/// <summary>Record an exam's finished size. Replaces whatever was there.</summary>
		public void Record(string examKey, long bytes)
		{
			if (bytes < 0 || !IsUsableKey(examKey))
				return;
			mBytes[examKey] = bytes;
		}

		/// <summary>Fold a newer store into this one - the newer store wins for an exam it knows.</summary>
		public void MergeFrom(KeratographExamSizes newer)
		{
			if (newer == null)
				return;
			foreach (var pair in newer.mBytes)
				mBytes[pair.Key] = pair.Value;
		}

		public string Serialize()
		{
			var text = new StringBuilder();
			text.Append(VersionHeader).Append('\n');
			var keys = new List<string>(mBytes.Keys);
			keys.Sort(StringComparer.Ordinal);
			foreach (var key in keys)
				text.Append(key).Append('\t')
				   .Append(mBytes[key].ToString(CultureInfo.InvariantCulture))
				   .Append('\n');
			return text.ToString();
		}

		/// <returns>true when the text is this store's format (blank is a valid empty store); false - store null - when it is not</returns>
		public static bool TryDeserialize(string serialized, out KeratographExamSizes store)
		{
			store = new KeratographExamSizes();
			if (string.IsNullOrWhiteSpace(serialized))
				return true;
			var lines = serialized.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
			if (!string.Equals(lines[0], VersionHeader, StringComparison.Ordinal))
			{
				store = null;
				return false;
			}
			for (var i = 1; i < lines.Length; i++)
			{
				var line = lines[i];
				if (line.Length == 0)
					continue;
				var fields = line.Split('\t');
				if (fields.Length >= 2 && IsUsableKey(fields[0])
				   && long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes)
				   && bytes >= 0)
					store.mBytes[fields[0]] = bytes;
			}
			return true;
		}

		static bool IsUsableKey(string key)
		{
			return key != null
			   && KeratographLedger.IsExamKey(key)
			   && key.IndexOfAny(new[] { '\t', '\r', '\n' }) < 0;
		}
	}
}
