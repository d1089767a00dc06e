using System;
using System.Collections.Generic;
using System.Threading;
using LORVIDEX.Core.EyeSuite;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Checks one page of EyeSuite's patients against the cloud, one person after another, and reports each person as
    /// they are checked. With no usable EyeSuite connection (no options) every person is reported as not checked.
    /// </summary>
    internal static class EyeSuitePatientCheck
    {
        public static void CheckPage(MySqlConnectionOptions options, IReadOnlyList<EyeSuiteBrowsePatient> patients,
            Action<EyeSuitePersonCheck> report, CancellationToken ct)
        {
            if (patients == null || report == null)
                return;
            if (options == null)
            {
                foreach (EyeSuiteBrowsePatient patient in patients)
                {
                    if (patient != null && patient.HasUsableIdentity)
                        report(new EyeSuitePersonCheck(patient, new EyeSuitePersonCloudFacts(OptosAdvanceCloudPresence.Failed, null, null)));
                }
                return;
            }
            EyeSuiteConnectorService.Instance.CheckPersonsAsync(patients, new ReportAtOnce(report), ct).GetAwaiter().GetResult();
        }

        /// <summary>Hands each checked person on the thread that checked them.</summary>
        private sealed class ReportAtOnce : IProgress<EyeSuitePersonCheck>
        {
            private readonly Action<EyeSuitePersonCheck> mReport;

            internal ReportAtOnce(Action<EyeSuitePersonCheck> report)
            {
                mReport = report;
            }

            public void Report(EyeSuitePersonCheck value)
            {
                mReport(value);
            }
        }
    }
}
