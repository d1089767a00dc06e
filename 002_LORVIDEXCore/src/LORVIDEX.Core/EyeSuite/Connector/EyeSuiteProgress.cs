using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite.Connector
{
  // The load being cleared: how much of it is sent, and what the last
  // stretch says about when it ends. TimeLeft is +null+ until
  // a reliable stretch exists; Stalled means no progress for a while, so
  // no estimate pretends to know.
  public sealed class EyeSuiteProgress
  {
    public EyeSuiteProgress(int done, int remaining,
        TimeSpan? timeLeft, bool stalled, TimeSpan stalledFor)
    {
      Done = Math.Max(0, done);
      Remaining = Math.Max(0, remaining);
      TimeLeft = timeLeft;
      Stalled = stalled;
      StalledFor = stalledFor < TimeSpan.Zero
          ? TimeSpan.Zero : stalledFor;
    }

    public int Done { get; }
    public int Remaining { get; }
    public int Total { get { return Done + Remaining; } }
    public double Fraction
    {
      get { return Total == 0 ? 1.0 : (double)Done / Total; }
    }
    public TimeSpan? TimeLeft { get; }
    public bool Stalled { get; }
    public TimeSpan StalledFor { get; }
  }

  // Observes the clearing and estimates when it ends, from observations
  // only: Done only rises, so a drop means a new push.
  public sealed class EyeSuiteProgressTracker
  {
    // The longest stretch the rate is judged over.
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    // A judged stretch at least this long; shorter is too noisy.
    public static readonly TimeSpan MinimumSpan = TimeSpan.FromMinutes(1);

    // Unchanged counts are remembered at most this often.
    public static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(5);

    // No progress for this long means a stall.
    public static readonly TimeSpan StallAfter =
        TimeSpan.FromMinutes(5);

    private readonly List<KeyValuePair<long, int>> mSamples =
        new List<KeyValuePair<long, int>>();

    private int mRemaining;
    private long mLastChangeUtcTicks;

    public void Reset()
    {
      mSamples.Clear();
      mRemaining = 0;
      mLastChangeUtcTicks = 0L;
    }

    // One observed state. A count that drops or a clock that goes
    // back starts over.
    public void Observe(long nowUtcTicks, int done, int remaining)
    {
      done = Math.Max(0, done);
      if (mSamples.Count > 0)
      {
        KeyValuePair<long, int> last = mSamples[mSamples.Count - 1];
        if (done < last.Value || nowUtcTicks < last.Key)
        {
          Reset();
        }
        else if (done == last.Value)
        {
          mRemaining = Math.Max(0, remaining);
          if (nowUtcTicks - last.Key < SampleEvery.Ticks)
          {
            return;
          }
        }
        else
        {
          mLastChangeUtcTicks = nowUtcTicks;
        }
      }

      if (mSamples.Count == 0)
      {
        mLastChangeUtcTicks = nowUtcTicks;
      }

      mRemaining = Math.Max(0, remaining);
      mSamples.Add(new KeyValuePair<long, int>(nowUtcTicks, done));

      long oldest = nowUtcTicks - Window.Ticks;
      while (mSamples.Count > 2 && mSamples[1].Key <= oldest)
      {
        mSamples.RemoveAt(0);
      }
    }

    public EyeSuiteProgress Current(long nowUtcTicks)
    {
      if (mSamples.Count == 0)
      {
        return new EyeSuiteProgress(0, mRemaining, null, false,
            TimeSpan.Zero);
      }

      KeyValuePair<long, int> first = mSamples[0];
      KeyValuePair<long, int> last = mSamples[mSamples.Count - 1];
      int done = last.Value;
      if (mRemaining == 0)
      {
        return new EyeSuiteProgress(done, 0, TimeSpan.Zero, false,
            TimeSpan.Zero);
      }

      TimeSpan unchanged = TimeSpan.FromTicks(
          Math.Max(0L, nowUtcTicks - mLastChangeUtcTicks));
      bool stalled = unchanged >= StallAfter;
      long ticks = last.Key - first.Key;
      int moved = last.Value - first.Value;
      if (stalled || ticks < MinimumSpan.Ticks || moved <= 0)
      {
        return new EyeSuiteProgress(done, mRemaining, null,
            stalled, stalled ? unchanged : TimeSpan.Zero);
      }

      double rate = (double)moved / ticks;
      double seconds = mRemaining / rate;
      TimeSpan left = seconds >= TimeSpan.MaxValue.Ticks
          ? TimeSpan.MaxValue
          : TimeSpan.FromTicks((long)seconds);
      return new EyeSuiteProgress(done, mRemaining, left, false,
          TimeSpan.Zero);
    }
  }
}
