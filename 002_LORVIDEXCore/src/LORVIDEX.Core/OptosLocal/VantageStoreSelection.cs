using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The result of choosing the live Vantage source store among the Jet database candidates found in a
    /// storage folder. Optos keeps one Jet database per study title, and copies or backups left beside it
    /// can pass the same checks, so selection only succeeds when one candidate clearly stands out.
    /// </summary>
    public sealed class VantageStoreSelection
    {
        private VantageStoreSelection(VantageStoreCandidateEvaluation selectedEvaluation,
            IEnumerable<VantageStoreCandidateEvaluation> evaluations, string detail)
        {
            SelectedEvaluation = selectedEvaluation;
            Selected = selectedEvaluation == null ? null : selectedEvaluation.Candidate;
            Evaluations = new ReadOnlyCollection<VantageStoreCandidateEvaluation>(evaluations.ToList());
            Detail = detail;
        }

        /// <summary>True when a candidate was selected as the live source store.</summary>
        public bool IsSelected
        {
            get { return Selected != null; }
        }

        /// <summary>
        /// True when no candidate could be selected — including the case of multiple qualifying
        /// candidates that cannot be told apart — and therefore no source store is available for ingestion.
        /// </summary>
        public bool NotRecognized
        {
            get { return Selected == null; }
        }

        /// <summary>The selected source store candidate, or null when <see cref="NotRecognized"/> is true.</summary>
        public VantageStoreCandidate Selected { get; }

        /// <summary>The full evaluation row for the selected candidate, or null when none was selected.</summary>
        public VantageStoreCandidateEvaluation SelectedEvaluation { get; }

        /// <summary>Every examined candidate and its qualification result, in a stable order.</summary>
        public IReadOnlyList<VantageStoreCandidateEvaluation> Evaluations { get; }

        /// <summary>Human-readable selection detail, safe to copy into diagnostics.</summary>
        public string Detail { get; }

        /// <summary>
        /// Selects the one live source store from a set of discovered candidates. Qualification requires
        /// schema recognition, populated clinical tables, a passing health check, and that every sampled
        /// disk Secondary filename is explained by the store's own Image rows (or, failing that, by a
        /// Patient ref code parsed from the filename). When several candidates qualify, one is used only
        /// if it stands out by newest write, most images, or the standard database name.
        /// </summary>
        public static VantageStoreSelection Choose(IEnumerable<VantageStoreCandidate> candidates)
        {
            if (candidates == null)
            {
                throw new ArgumentNullException("candidates");
            }

            var evaluations = candidates.ToList()
                .Select(Evaluate)
                .ToList();
            var qualifying = evaluations.Where(evaluation => evaluation.Qualifies).ToList();

            if (qualifying.Count == 1)
            {
                var chosen = qualifying[0].Candidate;
                return new VantageStoreSelection(qualifying[0], evaluations,
                    "Selected '" + chosen.FileName + "' from clinical-row and exact disk-filename evidence.");
            }

            if (qualifying.Count > 1)
            {
                // Optos writes one Jet database per study title into the same folder, and any sample
                // copy or backup passes the same checks. Pick only when one database stands out;
                // a coin flip between equal candidates would be a silent wrong import.
                string liveReason;
                var live = PickLive(qualifying, out liveReason);
                if (live != null)
                {
                    var others = string.Join(", ", qualifying.Where(item => !ReferenceEquals(item, live))
                        .Select(item => "'" + item.Candidate.FileName + "'"));
                    return new VantageStoreSelection(live, evaluations,
                        "Found " + qualifying.Count.ToString(CultureInfo.InvariantCulture) +
                        " usable Optos databases in this folder; using '" + live.Candidate.FileName +
                        "' (" + liveReason + "). Not used: " + others + ".");
                }
            }

            var detail = qualifying.Count == 0
                ? "No Vantage database candidate qualified."
                : "Found " + qualifying.Count.ToString(CultureInfo.InvariantCulture) +
                  " usable Optos databases in this folder and could not tell which one Optos writes to" +
                  " (same write time, same image count, none named OptosImaging.mdb). Multiple Vantage" +
                  " database candidates qualified: " +
                  string.Join(", ", qualifying.Select(item => "'" + item.Candidate.FileName + "'")) + ".";
            var nonQualifying = string.Join("; ", evaluations.Select(item => "'" + item.Candidate.FileName + "': " + item.Reason));
            if (nonQualifying.Length > 0)
            {
                detail = detail + " Candidates: " + nonQualifying + ".";
            }

            return new VantageStoreSelection(null, evaluations, detail);
        }

        internal static VantageStoreCandidateEvaluation PickLive(
            IReadOnlyList<VantageStoreCandidateEvaluation> qualifying, out string why)
        {
            why = null;
            if (qualifying == null || qualifying.Count < 2)
            {
                return null;
            }

            if (qualifying.All(item => item.Candidate.LastWriteUtcTicks > 0L))
            {
                long newest = qualifying.Max(item => item.Candidate.LastWriteUtcTicks);
                var recent = qualifying.Where(item => item.Candidate.LastWriteUtcTicks == newest).ToList();
                if (recent.Count == 1)
                {
                    why = "newest write " + new DateTime(newest, DateTimeKind.Utc)
                        .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC, " +
                        recent[0].ImageRowCount.ToString("N0", CultureInfo.InvariantCulture) + " images";
                    return recent[0];
                }
            }

            var most = qualifying.Max(item => item.ImageRowCount);
            var fewer = qualifying.Where(item => item.ImageRowCount == most).ToList();
            if (fewer.Count == 1)
            {
                why = "most images, " + most.ToString("N0", CultureInfo.InvariantCulture);
                return fewer[0];
            }

            var named = qualifying.Where(item => string.Equals(item.Candidate.FileName,
                "OptosImaging.mdb", StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 1)
            {
                why = "the standard Optos database name";
                return named[0];
            }

            return null;
        }

        private static VantageStoreCandidateEvaluation Evaluate(VantageStoreCandidate candidate)
        {
            if (candidate == null)
            {
                throw new ArgumentException("Candidate collections cannot contain null entries.", "candidates");
            }

            if (candidate.ReadError != null)
            {
                return new VantageStoreCandidateEvaluation(candidate, null, null, 0, 0, 0, false,
                    "Jet read failed: " + candidate.ReadError.Message);
            }

            var diagnostics = VantageDatabaseDiagnostics.From(candidate.Snapshot);
            var capabilities = diagnostics.Capabilities;
            if (!capabilities.IsRecognized)
            {
                return new VantageStoreCandidateEvaluation(candidate, capabilities, diagnostics,
                    0, 0, 0, false, capabilities.Detail);
            }

            JetTableData patientTable;
            candidate.Snapshot.TryGetTable("Patient", out patientTable);
            JetTableData imageTable;
            candidate.Snapshot.TryGetTable("Image", out imageTable);
            var patientCount = diagnostics.PatientRowCount;
            var sessionCount = diagnostics.SessionRowCount;
            var imageCount = diagnostics.ImageRowCount;

            if (patientCount == 0 || sessionCount == 0 || imageCount == 0)
            {
                return new VantageStoreCandidateEvaluation(candidate, capabilities, diagnostics,
                    patientCount, imageCount, 0, false,
                    "Clinical tables are not populated (Patient=" + patientCount.ToString(CultureInfo.InvariantCulture) +
                    ", Session=" + sessionCount.ToString(CultureInfo.InvariantCulture) +
                    ", Image=" + imageCount.ToString(CultureInfo.InvariantCulture) + ").");
            }

            // Coverage comes from the Image rows directly: a sampled disk Secondary filename is
            // explained by an Image row with the same SecondaryFilename. Patient.RefCodes serves as
            // the fallback index for a sampled name that no Image row carries.
            var secondaryFilenames = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in imageTable.Rows)
            {
                object value;
                if (TryGetValue(row, "SecondaryFilename", out value) && value is string)
                {
                    var secondaryName = (string)value;
                    int count;
                    secondaryFilenames.TryGetValue(secondaryName, out count);
                    secondaryFilenames[secondaryName] = count + 1;
                }
            }
            var refCodes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in patientTable.Rows)
            {
                object value;
                if (TryGetValue(row, "RefCodes", out value))
                {
                    var text = value as string;
                    if (!string.IsNullOrEmpty(text))
                    {
                        refCodes.Add(text);
                    }
                }
            }

            var matched = 0;
            foreach (var secondaryName in candidate.SampleOfDiskSecondaryNames)
            {
                if (secondaryName == null)
                {
                    continue;
                }

                int rowMatches;
                secondaryFilenames.TryGetValue(secondaryName, out rowMatches);
                if (rowMatches > 0)
                {
                    matched++;
                    continue;
                }

                // Independent fallback target: ref code parsed from the filename structure itself,
                // matched against Patient rows.
                VantageParsedName parsed;
                if (VantageFileNames.TryParseSecondary(secondaryName, out parsed) &&
                    refCodes.Contains(parsed.PrefixRefCode))
                {
                    matched++;
                }
            }

            if (matched != candidate.SampleOfDiskSecondaryNames.Count)
            {
                return new VantageStoreCandidateEvaluation(candidate, capabilities, diagnostics,
                    patientCount, imageCount, matched, false,
                    "Explains " + matched.ToString(CultureInfo.InvariantCulture) + "/" +
                    candidate.SampleOfDiskSecondaryNames.Count.ToString(CultureInfo.InvariantCulture) +
                    " sampled disk Secondary filenames; exact coverage must be 1.0.");
            }

            if (!diagnostics.CanIngest)
            {
                return new VantageStoreCandidateEvaluation(candidate, capabilities, diagnostics,
                    patientCount, imageCount, matched, false,
                    "Database health check failed: " + string.Join(" ", diagnostics.Errors));
            }

            return new VantageStoreCandidateEvaluation(candidate, capabilities, diagnostics,
                patientCount, imageCount, matched, true,
                "Qualifies: required schema, populated clinical tables, and exact disk-filename coverage.");
        }

        internal static bool TryGetValue(IReadOnlyDictionary<string, object> row, string columnName, out object value)
        {
            if (row == null)
            {
                value = null;
                return false;
            }

            foreach (var pair in row)
            {
                if (string.Equals(pair.Key, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }
    }
}
