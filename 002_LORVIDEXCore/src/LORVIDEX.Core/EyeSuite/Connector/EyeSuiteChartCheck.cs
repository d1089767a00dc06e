using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.EyeSuite.Connector
{
  // Why a chart is held back: DradeZa could send the printout to
  // more than one person right now. Naming the counted charts is
  // fine; choosing between charts by hand is not.
  public sealed class EyeSuiteChartHold
  {
    public EyeSuiteChartHold(EyeSuiteChartHoldReason reason, int records)
    {
      Reason = reason;
      Records = Math.Max(0, records);
    }

    public EyeSuiteChartHoldReason Reason { get; }
    public int Records { get; }

    // The card's reading: "2 charts match", "charts not counted",
    // "birth date differs by a day".
    public string Words
    {
      get
      {
        switch (Reason)
        {
          case EyeSuiteChartHoldReason.SeveralCharts:
            return (Records >= 2
                ? Records.ToString(
                    System.Globalization.CultureInfo.CurrentCulture)
                : "several") + " charts match — choose in Unified first";
          case EyeSuiteChartHoldReason.BirthDateDiffers:
            return "the chart's birth date differs by a day";
          default:
            return "DradeZa could not count the patient's charts";
        }
      }
    }

    public string Sentence
    {
      get
      {
        switch (Reason)
        {
          case EyeSuiteChartHoldReason.SeveralCharts:
            return "DradeZa has "
                + (Records >= 2
                    ? Records.ToString(
                        System.Globalization.CultureInfo.CurrentCulture)
                    : "several")
                + " charts with this name and birth date (within a day),"
                + " so it cannot tell which one this printout belongs"
                + " to. Merge or correct the charts in Unified; the"
                + " printout then goes by itself.";
          case EyeSuiteChartHoldReason.BirthDateDiffers:
            return "The only chart with this name in DradeZa has a"
                + " birth date a day off EyeSuite's, so it may be"
                + " another person. Correct the birth date in Unified or"
                + " in EyeSuite; the printout then goes by itself.";
          default:
            return "DradeZa found the patient but could not count"
                + " the patient's charts, so the printout waits; it is"
                + " checked again later.";
        }
      }
    }

    // The question asked when someone sends a printout this rule held
    // back; only an explicit yes sends it.
    public string ConfirmSentence
    {
      get
      {
        return "Held back: " + Words + ". If you send it anyway,"
            + " DradeZa picks a chart by name and birth date,"
            + " which may be the wrong one.";
      }
    }

    // The recorded reason, in invariant words: "chartHold=SeveralCharts
    // records=3" or "chartHold=BirthDateDiffers records=1".
    public string LogText
    {
      get
      {
        return "chartHold=" + Reason.ToString()
            + " records="
            + Records.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
      }
    }

    public bool SameAs(EyeSuiteChartHold other)
    {
      return other != null && other.Reason == Reason
          && other.Records == Records;
    }
  }

  // Decides a chart hold from the cloud's count of the patient's
  // charts. Several charts, charts that could not be counted, or a
  // single chart whose birth date only matches within a day hold the
  // printout back. A patient not found gives no hold.
  public static class EyeSuiteChartCheck
  {
    // Uncertain charts hold printouts back by default.
    public static readonly bool HoldWhenChartUncertain = true;

    public static EyeSuiteChartHold Evaluate(
        EyeSuitePersonCloudFacts person)
    {
      return Evaluate(person, HoldWhenChartUncertain);
    }

    // ruleOn false, or no facts: no hold.
    public static EyeSuiteChartHold Evaluate(
        EyeSuitePersonCloudFacts person, bool ruleOn)
    {
      if (!ruleOn || person == null)
      {
        return null;
      }

      if (person.Status
          == OptosAdvanceCloudPresence.PatientAmbiguous)
      {
        return new EyeSuiteChartHold(
            EyeSuiteChartHoldReason.SeveralCharts,
            person.RecordCount);
      }

      if (!person.PatientFound) // not found, or failed: no guessing
      {
        return null;
      }

      if (person.RecordCount < 1
          || person.ExactBirthDateRecordCount < 0)
      {
        return new EyeSuiteChartHold(
            EyeSuiteChartHoldReason.ChartsNotCounted, 0);
      }

      if (person.RecordCount > 1) // several charts: cannot tell which
      {
        return new EyeSuiteChartHold(
            EyeSuiteChartHoldReason.SeveralCharts,
            person.RecordCount);
      }

      if (person.ExactBirthDateRecordCount != 0)  // exact birth date match is not uncertain
      {
        return null;
      }

      return new EyeSuiteChartHold(
          EyeSuiteChartHoldReason.BirthDateDiffers,
          person.RecordCount);
    }
  }

  // The cloud's answers about one patient, keyed by name and
  // birth date so one lookup covers every printout of the patient.
  // PatientFound means Present or Absent; RecordCount is how many
  // charts the account had for the name and birth date (-1: not
  // counted).
  public sealed class EyeSuitePersonCloudFacts
  {
    public EyeSuitePersonCloudFacts(
        OptosAdvanceCloudPresence status,
        Guid? patientId,
        IEnumerable<CloudImageFact> facts)
        : this(status, patientId, facts, -1, -1)
    {
    }

    public EyeSuitePersonCloudFacts(
        OptosAdvanceCloudPresence status,
        Guid? patientId,
        IEnumerable<CloudImageFact> facts,
        int recordCount,
        int exactBirthDateRecordCount)
    {
      Status = status;
      PatientId = patientId;
      Facts = (facts ?? Enumerable.Empty<CloudImageFact>())
          .Where(fact => fact != null).ToList();
      RecordCount = recordCount < 0 ? -1 : recordCount;
      ExactBirthDateRecordCount = exactBirthDateRecordCount < 0
          ? -1
          : exactBirthDateRecordCount;
    }

    public OptosAdvanceCloudPresence Status { get; }
    public Guid? PatientId { get; }
    public IReadOnlyList<CloudImageFact> Facts { get; }
    public bool PatientFound
    {
      get
      {
        return Status == OptosAdvanceCloudPresence.Absent
            || Status == OptosAdvanceCloudPresence.Present;
      }
    }

    public int RecordCount { get; }
    public int ExactBirthDateRecordCount { get; }
  }
}
