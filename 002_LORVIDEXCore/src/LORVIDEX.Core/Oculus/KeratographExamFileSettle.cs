namespace LORVIDEX.Core.Oculus
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	///   The settle test for a Keratograph exam file. A file is only worth reading once its size and timestamp have
	///   stayed the same across two looks far enough apart, or once it has not been written for a while.
	/// </summary>
	public sealed class KeratographExamFileSettle
	{
		/// <summary>Looks closer together than this do not count as a second look.</summary>
		public static readonly TimeSpan MinPollGap = TimeSpan.FromSeconds(4);

		/// <summary>A file not written for this long is taken as quiet.</summary>
		public static readonly TimeSpan QuietAge = TimeSpan.FromMinutes(2);

		/// <summary>The cap on waiting, counted from the first look.</summary>
		public static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(30);

		/// <summary>A file gone unseen this long is dropped by Prune.</summary>
		static readonly TimeSpan ForgetUnseenAfter = TimeSpan.FromHours(2);

		readonly Dictionary<string, Look> mLooks = new Dictionary<string, Look>(StringComparer.Ordinal);

		/// <summary>Distinct files the settle currently holds a look at.</summary>
		public int Count
		{
			get { return mLooks.Count; }
		}

		/// <summary>One look at a file.</summary>
		public KeratographSettleVerdict Observe(string key, long sizeBytes, long lastWriteUtcTicks, long nowUtcTicks)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			var known = mLooks.TryGetValue(key, out var look);
			if (look == null)
			{
				look = new Look { FirstUtcTicks = nowUtcTicks };
				mLooks.Add(key, look);
			}
			var unchanged = known && look.Size == sizeBytes && look.LastWriteUtcTicks == lastWriteUtcTicks;
			var farEnoughApart = known && (nowUtcTicks - look.SeenUtcTicks) >= MinPollGap.Ticks;
			var quiet = lastWriteUtcTicks > 0 && (nowUtcTicks - lastWriteUtcTicks) >= QuietAge.Ticks;
			// Changed bytes clear an earlier "not whole" mark.
			if (!unchanged)
				look.NotWhole = false;
			look.Size = sizeBytes;
			look.LastWriteUtcTicks = lastWriteUtcTicks;
			// Ready: the same bytes seen again after the poll gap, or a quiet file - first seen or unchanged.
			if (sizeBytes > 0 && !look.NotWhole
				&& ((unchanged && farEnoughApart) || (!known && quiet) || (unchanged && quiet)))
			{
				look.SeenUtcTicks = nowUtcTicks;
				return KeratographSettleVerdict.Ready;
			}
			// A changed file, a first look, or a look past the poll gap restarts the gap.
			if (!unchanged || farEnoughApart || !known)
				look.SeenUtcTicks = nowUtcTicks;
			if (nowUtcTicks - look.FirstUtcTicks >= GiveUpAfter.Ticks)
			{
				mLooks.Remove(key);
				return KeratographSettleVerdict.GaveUp;
			}
			return KeratographSettleVerdict.Wait;
		}

		/// <summary>A look read the file as it stands and it is not a whole C3P yet - so a later look must not be allowed to declare its unchanged bytes ready.</summary>
		public void NotWhole(string key)
		{
			if (key != null && mLooks.TryGetValue(key, out var look))
				look.NotWhole = true;
		}

		/// <summary>The file has been dealt with elsewhere - the look no longer applies.</summary>
		public void Forget(string key)
		{
			if (key != null)
				mLooks.Remove(key);
		}

		/// <summary>Drop every look.</summary>
		public void Clear()
		{
			mLooks.Clear();
		}

		/// <summary>Forget files that have not been looked at for a while, so a later file of the same name is not judged on the old file's record.</summary>
		public void Prune(long nowUtcTicks)
		{
			foreach (var key in mLooks.Where(pair => (nowUtcTicks - pair.Value.SeenUtcTicks) > ForgetUnseenAfter.Ticks)
			   .Select(pair => pair.Key)
			   .ToList())
				mLooks.Remove(key);
		}

		sealed class Look
		{
			internal long Size;
			internal long LastWriteUtcTicks;
			internal long SeenUtcTicks;
			internal long FirstUtcTicks;
			internal bool NotWhole;
		}
	}
}
