using System;
using System.Threading.Tasks;

namespace LORVIDEX.Core.Diagnostics
{
	/// <summary>
	/// The Windows suspend deadline is a global hard stop, not a fair share of a dispatcher pass: every
	/// queued section gets telemetry and the final manifest work. This value module turns one absolute
	/// deadline plus the time actually spent into positive IO bounds so no section can starve the rest.
	/// </summary>
	public static class SuspendBudget
	{
		/// <summary>Kept after the longest IO bound and before the deadline, so the last store/flush
		/// has time and is never squeezed to zero by rounded remainders.</summary>
		public static readonly TimeSpan Margin = TimeSpan.FromMilliseconds(500);

		/// <summary>Held back, out of the STEP split only, for optional tail work that gets whatever
		/// remains AFTER the steps — see <see cref="ForSteps"/>.</summary>
		public static readonly TimeSpan TailReserve = TimeSpan.FromMilliseconds(1500);

		/// <summary>The most the steps of one suspend may take together, so a slow first section
		/// can never consume the whole pass.</summary>
		public static readonly TimeSpan MaxSteps = TimeSpan.FromSeconds(15);

		static readonly TimeSpan MaxWait = TimeSpan.FromDays(1);
		static readonly DateTimeOffset Unbounded = DateTimeOffset.MaxValue;

		/// <summary>
		/// Steps get whatever remains before the deadline after the margin and the reserved tail,
		/// capped at <see cref="MaxSteps"/>, so the tail work is never left without time.
		/// </summary>
		public static TimeSpan ForSteps(DateTimeOffset deadline, DateTimeOffset now)
		{
			return Clamp(Until(deadline, now) - Margin - TailReserve, MaxSteps);
		}

		public static TimeSpan ForTail(DateTimeOffset deadline, DateTimeOffset now, TimeSpan max)
		{
			return Clamp(Until(deadline, now) - Margin, max);
		}

		/// <summary>The one elapsed-clock clamp every section's IO bound uses: a bound stays
		/// inside its own nominal budget, and never below zero.</summary>
		public static TimeSpan Left(TimeSpan total, TimeSpan elapsed) { return Clamp(total - elapsed, total < TimeSpan.Zero ? TimeSpan.Zero : total); }

		/// <summary>
		/// Awaits at most <paramref name="bound"/> and observes a late failure instead of turning a
		/// suspend watchdog timeout into an UnobservedTaskException on another thread.
		/// </summary>
		public static async Task<bool> WaitAsync(Task task, TimeSpan bound)
		{
			if (task == null) return true;
			Observe(task);
			if (task.IsCompleted) return true;
			if (bound <= TimeSpan.Zero) return false;
			if (bound > MaxWait) bound = MaxWait;
			using (System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource())
			{
				var completed = await Task.WhenAny(task, Task.Delay(bound, cancel.Token)).ConfigureAwait(false);
				cancel.Cancel();
				return ReferenceEquals(completed, task);
			}
		}

		static void Observe(Task task)
		{
			task.ContinueWith(failed => { var ignored = failed.Exception; }, System.Threading.CancellationToken.None,
				TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
				TaskScheduler.Default);
		}

		static TimeSpan Until(DateTimeOffset deadline, DateTimeOffset now)
		{
			if (deadline == Unbounded) return TimeSpan.MaxValue;
			try { return deadline - now; } catch (ArgumentOutOfRangeException) { return TimeSpan.Zero; }
		}

		static TimeSpan Clamp(TimeSpan value, TimeSpan max)
		{
			if (value < TimeSpan.Zero) return TimeSpan.Zero;
			return value > max ? max : value;
		}
	}
}
