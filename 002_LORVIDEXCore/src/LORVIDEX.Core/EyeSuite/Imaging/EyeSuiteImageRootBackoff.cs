using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
  /// <summary>
  /// Remembers the roots (mounts) whose file probe ran out of time, so a slow mount is not probed again for every
  /// file it carries until its hold has ended. Within one pass the probe itself never retries a timed-out root
  /// (see <see cref="EyeSuiteRootGuardProbe"/>).
  /// </summary>
  public sealed class EyeSuiteImageRootBackoff
  {
    /// <summary>How long a root whose probe ran out of time is kept from another probe.</summary>
    public static readonly TimeSpan SlowFor = TimeSpan.FromMinutes(10);

    readonly Dictionary<string, long> mUntil = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

    public EyeSuiteImageRootBackoff() { }

    /// <summary>True when a probe of <paramref name="root"/> ran out of time and its hold has not ended yet.</summary>
    public bool IsBackingOff(string root, long nowUtcTicks)
    {
      long until;
      return root != null && mUntil.TryGetValue(root, out until) && nowUtcTicks < until;
    }

    /// <summary>The UTC tick at which <paramref name="root"/>'s hold ends, or 0 when it is not slow right now.</summary>
    public long UntilUtcTicks(string root, long nowUtcTicks)
    {
      long until;
      return root != null && mUntil.TryGetValue(root, out until) && nowUtcTicks < until ? until : 0;
    }

    /// <summary>Records that a probe of <paramref name="root"/> ran out of time at <paramref name="nowUtcTicks"/>.</summary>
    public void NoteTimedOut(string root, long nowUtcTicks)
    {
      if (root != null) mUntil[root] = nowUtcTicks + SlowFor.Ticks;
    }

    /// <summary>The roots still slow at <paramref name="nowUtcTicks"/>, pruning the expired ones as it is asked.</summary>
    public IReadOnlyCollection<string> SlowRoots(long nowUtcTicks)
    {
      foreach (var root in mUntil.Where(pair => nowUtcTicks >= pair.Value).Select(pair => pair.Key).ToList())
        mUntil.Remove(root);
      return mUntil.Keys.ToList();
    }

    public void Clear()
    {
      mUntil.Clear();
    }
  }
}
