using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite.Connector
{
  // One yes/no question, in sentences the user can read.
  // DatabaseId is the EyeSuite database read at the moment of
  // the question, and ScopeKey the office that would be
  // confirmed. Both are checked again when the answer arrives.
  public sealed class EyeSuiteConfirmPrompt
  {
    public EyeSuiteConfirmPrompt(string title, string detail)
        : this(title, detail, EyeSuitePauseReason.None, null, null)
    {
    }

    public EyeSuiteConfirmPrompt(string title, string detail,
        EyeSuitePauseReason reason, string databaseId, string scopeKey)
    {
      Title = title ?? string.Empty;
      Detail = detail ?? string.Empty;
      Reason = reason;
      DatabaseId = databaseId;
      ScopeKey = scopeKey;
    }

    public string Title { get; }
    public string Detail { get; }
    public EyeSuitePauseReason Reason { get; }
    public string DatabaseId { get; }
    public string ScopeKey { get; }

    // Binds the question to the database and office it was read
    // for, so a later answer can be checked against them.
    public EyeSuiteConfirmPrompt BoundTo(string databaseId,
        string scopeKey)
    {
      return new EyeSuiteConfirmPrompt(Title, Detail, Reason,
          databaseId, scopeKey);
    }
  }

  // Words and numbers for the always-visible Send card.
  // No Windows, no UI: every string and every sum is made here, so a test
  // can rebuild the card's whole story without pixels.
  public static class EyeSuiteCardText
  {
    public static string StateWords(EyeSuiteCardState state)
    {
      switch (state)
      {
        case EyeSuiteCardState.Off: return "Off";
        case EyeSuiteCardState.NotSetUp: return "Not set up";
        case EyeSuiteCardState.Starting: return "Starting";
        case EyeSuiteCardState.Watching: return "Watching";
        case EyeSuiteCardState.Restarting: return "Restarting";
        case EyeSuiteCardState.Stopped: return "Stopped";
        case EyeSuiteCardState.Paused: return "Paused";
        case EyeSuiteCardState.HistoryPaused: return "History paused";
        default: return "Not sending";
      }
    }

    // Turns the facts the states already hold into the card state.
    public static EyeSuiteCardState StateOf(bool enabled, bool hostChosen,
        string healthState, bool isFailureState,
        EyeSuitePauseReason pause)
    {
      if (!enabled)
      {
        return EyeSuiteCardState.Off;
      }

      if (!hostChosen ||
          string.Equals(healthState, "not set up", StringComparison.Ordinal))
      {
        return EyeSuiteCardState.NotSetUp;
      }

      if (isFailureState ||
          string.Equals(healthState, "autosave disabled",
              StringComparison.Ordinal))
      {
        return EyeSuiteCardState.NotSending;
      }

      if (EyeSuiteSendLock.PausesToday(pause))
      {
        return EyeSuiteCardState.Paused;
      }

      if (pause != EyeSuitePauseReason.None)
      {
        return EyeSuiteCardState.HistoryPaused;
      }

      switch (healthState)
      {
        case "watching": return EyeSuiteCardState.Watching;
        case "stalled": return EyeSuiteCardState.Restarting;
        case "stopped": return EyeSuiteCardState.Stopped;
        case "disabled": return EyeSuiteCardState.Stopped;
        default: return EyeSuiteCardState.Starting;
      }
    }

    // "last checked" is a fact, "sent", "held" and "errors" are counts.
    public static string StatusLine(EyeSuiteCardState state,
        DateTime? lastCheckedLocal, long sent, long held, long errors)
    {
      return StatusLine(state, lastCheckedLocal, sent, held, errors,
          CultureInfo.CurrentCulture);
    }

    // The culture form, for tests that pin "7:30 AM" or "1,234".
    public static string StatusLine(EyeSuiteCardState state,
        DateTime? lastCheckedLocal, long sent, long held, long errors,
        CultureInfo culture)
    {
      culture = culture ?? CultureInfo.CurrentCulture;
      string words = StateWords(state);
      if (state == EyeSuiteCardState.Off ||
          state == EyeSuiteCardState.NotSetUp)
      {
        return words;
      }

      List<string> parts = new List<string>();
      parts.Add(words);
      if (lastCheckedLocal.HasValue)
      {
        parts.Add("last checked " +
            lastCheckedLocal.Value.ToString("t", culture));
      }

      parts.Add("sent " + Math.Max(0L, sent).ToString("N0", culture));
      parts.Add("held " + Math.Max(0L, held).ToString("N0", culture));
      parts.Add("errors " + Math.Max(0L, errors).ToString("N0", culture));
      return string.Join(" · ", parts.ToArray());
    }

    // Held back = the files this PC will never send by itself: the
    // history set held back, plus charts that could go to more than
    // one person right now. Negative inputs make no held counts.
    public static int HeldCount(EyeSuitePlanCounts plan, int chartHeldNow)
    {
      return (plan == null ? 0 : plan.HeldBack) + Math.Max(0, chartHeldNow);
    }

    // The Send card's held line: numerals plus why + where to act.
    public static string HeldLinkText(int held)
    {
      return HeldLinkText(held, CultureInfo.CurrentCulture);
    }

    public static string HeldLinkText(int held, CultureInfo culture)
    {
      if (held <= 0)
      {
        return string.Empty;
      }

      return held.ToString("N0",
          culture ?? CultureInfo.CurrentCulture)
          + " held — see why";
    }

    // The one sentence for held printouts that will send by themselves.
    public static string OwedLine(int owed)
    {
      return OwedLine(owed, CultureInfo.CurrentCulture);
    }

    public static string OwedLine(int owed, CultureInfo culture)
    {
      if (owed <= 0)
      {
        return string.Empty;
      }

      return owed.ToString("N0",
          culture ?? CultureInfo.CurrentCulture)
          + (owed == 1
          ? " owed: a held printout that will send by itself once fixed in EyeSuite."
          : " owed: held printouts that will send by themselves once fixed in EyeSuite.");
    }

    // What is left to send, not counting what is held or the wrong file type.
    public static int RemainingToSend(EyeSuitePlanCounts plan,
        int chartHeldNow, int notSupportedNow)
    {
      if (plan == null)
      {
        return 0;
      }

      return Math.Max(0, plan.TodayPending + plan.HistoryPending
          + plan.TrendsWaitingForVisit
          - Math.Max(0, chartHeldNow) - Math.Max(0, notSupportedNow));
    }

    public static bool ShowsProgress(EyeSuitePlanCounts plan,
        int remaining)
    {
      return plan != null && plan.HistoryPending > 0 && remaining > 0;
    }

    // The progress reading: "123 of 4,567 sent · about 2 h 10 min left".
    public static string ProgressLine(EyeSuiteProgress progress)
    {
      return ProgressLine(progress, CultureInfo.CurrentCulture);
    }

    public static string ProgressLine(EyeSuiteProgress progress,
        CultureInfo culture)
    {
      if (progress == null)
      {
        return string.Empty;
      }

      culture = culture ?? CultureInfo.CurrentCulture;
      return progress.Done.ToString("N0", culture) + " of "
          + progress.Total.ToString("N0", culture) + " sent · "
          + TimeLeftWords(progress, culture);
    }

    // The time-left reading on its own: "about 2 h 10 min left",
    // "estimating time left", "no progress in the last 6 min".
    public static string TimeLeftWords(EyeSuiteProgress progress,
        CultureInfo culture)
    {
      culture = culture ?? CultureInfo.CurrentCulture;
      if (progress == null)
      {
        return string.Empty;
      }

      if (progress.Remaining == 0)
      {
        return "all sent";
      }

      if (!progress.TimeLeft.HasValue)
      {
        if (!progress.Stalled)
        {
          return "estimating time left";
        }

        return "no progress in the last "
            + Minutes(progress.StalledFor, culture) + " min";
      }

      TimeSpan left = progress.TimeLeft.Value;
      if (left <= TimeSpan.FromMinutes(1))
      {
        return "less than a minute left";
      }

      int minutes = (int)Math.Ceiling(left.TotalMinutes);
      if (minutes < 60)
      {
        return "about " + minutes.ToString(culture) + " min left";
      }

      if (minutes < 48 * 60)
      {
        int hours = minutes / 60;
        int part = (int)(Math.Round(minutes % 60 / 5.0,
            MidpointRounding.AwayFromZero) * 5);
        if (part == 60)
        {
          hours++;
          part = 0;
        }

        return "about " + hours.ToString(culture) + " h"
            + (part == 0 ? string.Empty : " " + part.ToString(culture)
            + " min") + " left";
      }

      int days = (int)Math.Round(left.TotalDays,
          MidpointRounding.AwayFromZero);
      return "about " + days.ToString(culture) + " days left";
    }

    // One sentence for the card when sending is paused.
    public static string PauseLine(EyeSuitePauseReason reason,
        string sentFromOffice, string thisOffice)
    {
      string other = Office(sentFromOffice, "another office");
      string here = Office(thisOffice, "this office");
      switch (reason)
      {
        case EyeSuitePauseReason.NotConfirmed:
          return "Nothing is sent until you confirm these exams go to "
              + here + " (Send from this office).";
        case EyeSuitePauseReason.AnotherOffice:
          return "This EyeSuite database was sent from " + other
              + "; DradeZa is set to " + here
              + ". Change Options > Default Location, or press"
              + " Send from this office.";
        case EyeSuitePauseReason.LedgerMissing:
          return "History waits: this PC's list of what it sent is"
              + " missing; press Send from this office to send it again."
              + " Today's exams still go.";
        case EyeSuitePauseReason.DatabaseChanged:
          return "History waits: not the EyeSuite database read before"
              + " (check Advanced > Database, then Send from this office)."
              + " Today's exams still go.";
        default:
          return null;
      }
    }

    // The question itself, with the database's name, how many
    // patients it holds, and the signed-in account whenever those
    // counts were read; nulls and -1 counts simply do not show.
    public static EyeSuiteConfirmPrompt ConfirmPrompt(
        EyeSuitePauseReason reason, string sentFromOffice,
        string thisOffice, EyeSuiteConfirmFacts facts)
    {
      return ConfirmPrompt(reason, sentFromOffice, thisOffice,
          facts, CultureInfo.CurrentCulture);
    }

    // The culture form, for tests that pin the number text.
    public static EyeSuiteConfirmPrompt ConfirmPrompt(
        EyeSuitePauseReason reason, string sentFromOffice,
        string thisOffice, EyeSuiteConfirmFacts facts,
        CultureInfo culture)
    {
      return ConfirmPrompt(reason, sentFromOffice, thisOffice, facts,
          culture, false);
    }

    // The trends-on overload: the history-held question names what is
    // skipped, trends included when they are on.
    public static EyeSuiteConfirmPrompt ConfirmPrompt(
        EyeSuitePauseReason reason, string sentFromOffice,
        string thisOffice, EyeSuiteConfirmFacts facts,
        CultureInfo culture, bool trendsOn)
    {
      culture = culture ?? CultureInfo.CurrentCulture;
      string other = Office(sentFromOffice, "another office");
      string here = Office(thisOffice, "this office");
      string details = DatabaseWords(facts, culture);
      switch (reason)
      {
        case EyeSuitePauseReason.NotConfirmed:
          return new EyeSuiteConfirmPrompt("Send EyeSuite exams to "
              + here + "?", details, reason, null, null);
        case EyeSuitePauseReason.AnotherOffice:
          return new EyeSuiteConfirmPrompt("This EyeSuite database"
              + " was sent from " + other + ". Send from " + here
              + " instead?", details, reason, null, null);
        case EyeSuitePauseReason.LedgerMissing:
          return new EyeSuiteConfirmPrompt("Send EyeSuite history to "
              + here + " again?", details + " · this PC's sent-list"
              + " is missing; "
              + EyeSuiteSendLock.SkippedWords(trendsOn), reason,
              null, null);
        case EyeSuitePauseReason.DatabaseChanged:
          return new EyeSuiteConfirmPrompt("Send this EyeSuite"
              + " database's exams to " + here + "?", details + " · not"
              + " the database read before", reason, null, null);
        default:
          return null;
      }
    }

    // Whether an answer can still go: +null+ when the question shown
    // matches the pause and database now, otherwise the sentence to
    // show instead - nothing is then changed by the answer.
    public static string ConfirmStillMatches(
        EyeSuiteConfirmPrompt shown, EyeSuitePauseReason reasonNow,
        string databaseIdNow, string scopeKeyNow)
    {
      if (reasonNow == EyeSuitePauseReason.None)
      {
        return "Nothing is paused.";
      }

      if (shown == null
          || shown.Reason != reasonNow
          || string.IsNullOrEmpty(shown.DatabaseId)
          || !string.Equals(shown.DatabaseId, databaseIdNow,
              StringComparison.Ordinal)
          || string.IsNullOrEmpty(shown.ScopeKey)
          || !string.Equals(shown.ScopeKey, scopeKeyNow,
              StringComparison.Ordinal))
      {
        return "Nothing was changed: the EyeSuite database or the"
            + " office changed while the question was open. Press"
            + " Send from this office to see the new question.";
      }

      return null;
    }

    // "EyeSuite at SERVER\INSTANCE · 1,234 patients · signed in as
    // DOMAIN\user": where the database is, how many patients it
    // holds, and who is signed in.
    public static string DatabaseWords(EyeSuiteConfirmFacts facts,
        CultureInfo culture)
    {
      culture = culture ?? CultureInfo.CurrentCulture;
      List<string> parts = new List<string>();
      string at = facts == null ? null : facts.Database;
      parts.Add(string.IsNullOrWhiteSpace(at)
          ? "EyeSuite database on this card"
          : "EyeSuite at " + at.Trim());
      if (facts != null && facts.Patients >= 0)
      {
        parts.Add(facts.Patients.ToString("N0", culture)
            + (facts.Patients == 1 ? " patient" : " patients"));
      }

      if (facts != null && !string.IsNullOrWhiteSpace(facts.Account))
      {
        parts.Add("signed in as " + facts.Account.Trim());
      }

      return string.Join(" · ", parts.ToArray());
    }

    // The patient-cloud hint, with no cloud request behind it: the
    // patient's cloud presence, worded with the printouts' own status.
    public static string PersonCloudText(EyeSuiteBrowsePatient patient)
    {
      if (patient == null)
      {
        return string.Empty;
      }

      if (!patient.HasUsableIdentity)
      {
        return "not looked up: no usable name and birth date in EyeSuite";
      }

      switch (patient.Cloud)
      {
        case Core.OptosAdvance.OptosAdvanceCloudPresence.Checking:
          return "checking DradeZa…";
        case Core.OptosAdvance.OptosAdvanceCloudPresence.Present:
          return "every printout is in DradeZa";
        case Core.OptosAdvance.OptosAdvanceCloudPresence.Partial:
          return "some printouts are in DradeZa";
        case Core.OptosAdvance.OptosAdvanceCloudPresence.Absent:
          return AnyStatus(patient, EyeSuiteUnitStatus.Saving)
              ? "patient is in DradeZa, saving printouts…"
              : "patient is in DradeZa, these printouts not yet";
        case Core.OptosAdvance.OptosAdvanceCloudPresence.PatientNotFound:
          if (AnyStatus(patient, EyeSuiteUnitStatus.Saving))
          {
            return "saving to DradeZa…";
          }

          return AnyStatus(patient, EyeSuiteUnitStatus.Sent)
              ? "sent from this PC; not showing in DradeZa yet"
              : "patient not in DradeZa yet";
        case Core.OptosAdvance.OptosAdvanceCloudPresence.Unknown:
          return string.Empty;
        default:
          return "? couldn't check DradeZa";
      }
    }

    // One printout, shown in the card with no cloud request behind
    // it: a printout being saved or just sent gets its own wording,
    // anything else the browse list's wording.
    public static string LineCloudText(EyeSuiteBrowseUnit line)
    {
      if (line == null)
      {
        return string.Empty;
      }

      bool cloudLate = line.Cloud == Core.OptosAdvance.OptosAdvanceCloudPresence.PatientNotFound
          || line.Cloud == Core.OptosAdvance.OptosAdvanceCloudPresence.Absent;
      if (line.Status == EyeSuiteUnitStatus.Saving
          && line.Cloud != Core.OptosAdvance.OptosAdvanceCloudPresence.Present)
      {
        return line.Cloud == Core.OptosAdvance.OptosAdvanceCloudPresence.Checking
            ? "checking…" : "saving to DradeZa…";
      }

      if (line.Status == EyeSuiteUnitStatus.Sent && cloudLate)
      {
        return "sent; not showing in DradeZa yet";
      }

      return EyeSuiteBrowse.CloudText(line);
    }

    // True only when the printout is sent or in the cloud now, and
    // was neither before.
    public static bool BecameSent(EyeSuiteUnitStatus before,
        EyeSuiteUnitStatus now)
    {
      bool wasMaintaining = before == EyeSuiteUnitStatus.Sent
          || before == EyeSuiteUnitStatus.InCloud;
      return (now == EyeSuiteUnitStatus.Sent
          || now == EyeSuiteUnitStatus.InCloud)
          && !wasMaintaining;
    }

    private static bool AnyStatus(EyeSuiteBrowsePatient patient,
        EyeSuiteUnitStatus status)
    {
      return patient.Units != null
          && System.Linq.Enumerable.Any(patient.Units,
              unit => unit != null && unit.Status == status);
    }

    private static string Office(string office, string fallback)
    {
      return string.IsNullOrWhiteSpace(office)
          ? fallback
          : "'" + office.Trim() + "'";
    }

    private static string Minutes(TimeSpan span, CultureInfo culture)
    {
      return Math.Max(1, (int)Math.Floor(span.TotalMinutes))
          .ToString(culture);
    }
  }
}
