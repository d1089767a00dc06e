using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeRo.Models;
using Newtonsoft.Json;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The query view saved for each worklist preset (which rows the worklist tab shows and in what order), kept in the
    /// app's settings under "worklistpresetview." and the preset id.
    /// </summary>
    internal static class WorklistPresetViewStore
    {
        private const string KeyPrefix = "worklistpresetview.";

        /// <summary>The preset with its saved view (a preset never edited shows everything, by schedule).</summary>
        public static WorklistPresetDefinition Load(ConnectionDashboardMwlPresetRow preset)
        {
            var definition = new WorklistPresetDefinition
            {
                PresetId = preset.PresetId,
                IsBuiltIn = preset.IsBuiltIn,
                Name = preset.DisplayName ?? preset.PresetId,
                Kind = "all",
                Visible = preset.IsEnabled,
            };

            string json = App.ReadSettingText(KeyPrefix + preset.PresetId);
            if (string.IsNullOrWhiteSpace(json))
            {
                return definition;
            }

            try
            {
                WorklistPresetDefinition saved = JsonConvert.DeserializeObject<WorklistPresetDefinition>(json);
                if (saved != null)
                {
                    saved.PresetId = preset.PresetId;
                    saved.IsBuiltIn = preset.IsBuiltIn;
                    return saved;
                }
            }
            catch (JsonException)
            {
                // An unreadable view shows the preset as it is.
            }

            return definition;
        }

        public static void Save(WorklistPresetDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(definition?.PresetId))
            {
                return;
            }

            App.WriteSettingText(KeyPrefix + definition.PresetId, JsonConvert.SerializeObject(definition));
        }

        /// <summary>The rows the view shows: its filters applied (text filters match anywhere, case ignored), sorted as it says.</summary>
        public static IList<ConnectionDashboardWorklistRow> Apply(WorklistPresetDefinition view, IEnumerable<ConnectionDashboardWorklistRow> rows)
        {
            IEnumerable<ConnectionDashboardWorklistRow> shown = (rows ?? Enumerable.Empty<ConnectionDashboardWorklistRow>()).Where(row => row != null);
            if (view == null)
            {
                return shown.ToList();
            }

            if (!view.Visible)
            {
                return new List<ConnectionDashboardWorklistRow>();
            }

            shown = shown.Where(row =>
                Matches(row.Modality, view.Modality)
                && Matches(row.AccessionNumber, view.Accession)
                && Matches(JoinText(row.ProcedureDescription, row.StepDescription), view.StudyDescription)
                && Matches(row.PatientId, view.PatientId));

            if (view.CloseAfterDays > 0)
            {
                DateTime oldest = DateTime.Today.AddDays(-view.CloseAfterDays);
                shown = shown.Where(row => !DateTime.TryParseExact(row.ScheduledDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    || date >= oldest);
            }

            switch ((view.SortBy ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "name":
                case "patient":
                    shown = shown.OrderBy(row => row.PatientName ?? row.DisplayName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
                    break;
                case "patientid":
                case "patient id":
                    shown = shown.OrderBy(row => row.PatientId ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                    break;
                case "modality":
                    shown = shown.OrderBy(row => row.Modality ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                    break;
                default:
                    shown = shown.OrderBy(row => (row.ScheduledDate ?? string.Empty) + (row.ScheduledTime ?? string.Empty), StringComparer.Ordinal);
                    break;
            }

            return shown.ToList();
        }

        private static bool Matches(string value, string filter)
        {
            return string.IsNullOrWhiteSpace(filter)
                || (value ?? string.Empty).IndexOf(filter.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private static string JoinText(string first, string second) => (first ?? string.Empty) + " " + (second ?? string.Empty);
    }
}
