using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
  /// <summary>
  /// Wraps a file probe so that a root already known to be slow, or one whose probe ran out of time during this pass,
  /// is not probed again: its files answer <see cref="RootBackingOffDetail"/> straight away.
  /// </summary>
  public sealed class EyeSuiteRootGuardProbe : IEyeSuiteFileProbe
  {
    public const string TimedOutDetail = "TimedOut";
    public const string RootBackingOffDetail = "RootBackingOff";

    readonly IEyeSuiteFileProbe mInner;
    readonly HashSet<string> mSlow;
    readonly ConcurrentDictionary<string, byte> mTimedOut = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

    public EyeSuiteRootGuardProbe(IEyeSuiteFileProbe inner, IEnumerable<string> slowRoots)
    {
      mInner = inner ?? throw new ArgumentNullException("inner");
      mSlow = new HashSet<string>(slowRoots ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The roots whose probe ran out of time during this pass.</summary>
    public IReadOnlyCollection<string> TimedOutRoots
    {
      get { return mTimedOut.Keys.ToList(); }
    }

    public IEyeSuiteFileProbe Inner
    {
      get { return mInner; }
    }

    /// <summary>True when <paramref name="path"/>'s root is slow or ran out of time during this pass.</summary>
    public bool IsSkipped(string path)
    {
      var root = EyeSuiteImagePath.RootOf(path);
      return root != null && (mSlow.Contains(root) || mTimedOut.ContainsKey(root));
    }

    public EyeSuiteFileProbeResult ProbeFile(string path)
    {
      if (IsSkipped(path)) return new EyeSuiteFileProbeResult(EyeSuiteFileState.Error, null, RootBackingOffDetail);
      EyeSuiteFileProbeResult result;
      try { result = mInner.ProbeFile(path); }
      catch (Exception e) { result = new EyeSuiteFileProbeResult(EyeSuiteFileState.Error, null, e.GetType().Name); }
      if (result.State == EyeSuiteFileState.Error && string.Equals(result.Detail, TimedOutDetail, StringComparison.Ordinal)) NoteTimedOut(path);
      return result;
    }

    public bool DirectoryExists(string path)
    {
      if (IsSkipped(path)) return false;
      try
      {
        var timed = mInner as IEyeSuiteTimedDirectoryProbe;
        if (timed == null) return mInner.DirectoryExists(path);
        bool timedOut;
        var exists = timed.DirectoryExists(path, out timedOut);
        if (timedOut) NoteTimedOut(path);
        return exists;
      }
      catch (Exception)
      {
        return false;
      }
    }

    void NoteTimedOut(string path)
    {
      var root = EyeSuiteImagePath.RootOf(path);
      if (root != null) mTimedOut[root] = 0;
    }

    /// <summary>
    /// The file problem a set of misses amounts to: a missing file wins, then a timeout or a skipped slow root, and
    /// otherwise an unreachable folder. <paramref name="onlyBackingOff"/> is true when every miss that counts was a
    /// skipped slow root.
    /// </summary>
    public static EyeSuiteImageFileProblem ProblemOf(IReadOnlyList<EyeSuiteImageMiss> misses, out bool onlyBackingOff)
    {
      var known = (misses ?? new EyeSuiteImageMiss[0]).Where(miss => miss != null).ToList();
      var backingOff = known.Any(miss => string.Equals(miss.Detail, RootBackingOffDetail, StringComparison.Ordinal));
      var otherMiss = known.Any(miss => miss.State != EyeSuiteFileState.Skipped && !string.Equals(miss.Detail, RootBackingOffDetail, StringComparison.Ordinal));
      onlyBackingOff = backingOff && !otherMiss;
      if (known.Any(miss => miss.State == EyeSuiteFileState.FileMissing)) return EyeSuiteImageFileProblem.FileMissing;
      if (backingOff || known.Any(miss => miss.State == EyeSuiteFileState.Error && string.Equals(miss.Detail, TimedOutDetail, StringComparison.Ordinal)))
        return EyeSuiteImageFileProblem.TimedOut;
      return EyeSuiteImageFileProblem.FolderUnreachable;
    }
  }
}
