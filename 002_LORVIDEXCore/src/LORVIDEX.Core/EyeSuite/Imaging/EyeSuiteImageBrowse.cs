using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.EyeSuite.Connector;
using LORVIDEX.Core.ImageNet5;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
    /// <summary>
    /// The pure heart of the browse: who shows on which page, and with what counts
    /// and wording. No GDI+, no file system — it runs in a test.
    /// </summary>
    public static class EyeSuiteImageBrowse
    {
        /// <summary>
        /// Group the found images by patient, newest visit first, and keep whichever
        /// pass the window, the search, and the stage filter. A patient is on the page
        /// when at least one image survives.
        /// </summary>
        public static IReadOnlyDictionary<string, EyeSuiteImagePatientPhotos> ByPatient(EyeSuiteImageBrowseInput input, EyeSuiteBrowseQuery query)
        {
            var byPatient = new Dictionary<string, EyeSuiteImagePatientPhotos>(StringComparer.Ordinal);
            if (input == null || input.Plan == null)
                return byPatient;

            query = query ?? new EyeSuiteBrowseQuery();
            var plan = input.Plan;
            var now = plan.NowLocal;
            var gate = (plan.Options ?? new EyeSuiteImagePlanOptions()).Gate;

            // Evaluate once, group by order.
            var evaluations = EyeSuiteImagePlanner.Evaluate(plan);
            var byOrder = evaluations
                .GroupBy(photo => photo.Image.OrderKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);

            var kept = new Dictionary<string, List<EyeSuiteImageLine>>(StringComparer.Ordinal);

            foreach (var photo in evaluations)
            {
                if (!InWindow(photo.Image, query, now))
                    continue;
                if (!Matches(photo.Image, query.Search))
                    continue;

                EyeSuiteImageNote note;
                if (input.Notes != null)
                    input.Notes.TryGetValue(photo.Key, out note);
                else
                    note = null;

                EyeSuiteManualSend send;
                if (input.ManualSends != null)
                    input.ManualSends.TryGetValue(photo.Key, out send);
                else
                    send = null;

                var chart = EyeSuiteImagePlanner.ItemFor(photo.Image, plan.DatabaseId, null, now, gate);
                var quarter = new EyeSuiteImageLine(photo, note, send, chart != null);

                if (!EyeSuiteBrowse.PassesFilter(AsUnitStatus(quarter.Status), query.Filter))
                    continue;

                List<EyeSuiteImageLine> lines;
                if (!kept.TryGetValue(photo.Image.OrderKey, out lines))
                {
                    lines = new List<EyeSuiteImageLine>();
                    kept.Add(photo.Image.OrderKey, lines);
                }
                lines.Add(quarter);
            }

            foreach (var entry in kept)
            {
                // One visit per exam key, newest first.
                var visits = entry.Value
                    .GroupBy(line => line.ExamKey)
                    .Select(group => new EyeSuiteImageVisit(group.Key, group
                        .OrderByDescending(line => line.CapturedAt ?? DateTime.MinValue)
                        .ThenByDescending(line => line.ImageKey)
                        .ToList()))
                    .OrderByDescending(visit => visit.Newest)
                    .ThenByDescending(visit => visit.ExamKey)
                    .ToList();

                // The record the patient is named from: a found patient first, then the newest capture.
                var record = byOrder[entry.Key]
                    .Select(photo => photo.Image)
                    .OrderByDescending(image => image.PatientFound)
                    .ThenByDescending(image => image.CaptureTime ?? DateTime.MinValue)
                    .First();

                byPatient.Add(entry.Key,
                    new EyeSuiteImagePatientPhotos(entry.Key, record,
                        new System.Collections.ObjectModel.ReadOnlyCollection<EyeSuiteImageVisit>(visits),
                        byOrder[entry.Key]));
            }

            return byPatient;
        }

        /// <summary>
        /// Map an image stage onto the browse's status vocabulary, so the checkbox
        /// filter means the same words on every page.
        /// </summary>
        public static EyeSuiteUnitStatus AsUnitStatus(EyeSuiteImageStatus status)
        {
            switch (status)
            {
                case EyeSuiteImageStatus.Saving: return EyeSuiteUnitStatus.Saving;
                case EyeSuiteImageStatus.Sent: return EyeSuiteUnitStatus.Sent;
                case EyeSuiteImageStatus.InCloud: return EyeSuiteUnitStatus.InCloud;
                case EyeSuiteImageStatus.OlderThanChoice: return EyeSuiteUnitStatus.OlderThanChoice;
                case EyeSuiteImageStatus.HeldBack: return EyeSuiteUnitStatus.HeldBack;
                case EyeSuiteImageStatus.Failed: return EyeSuiteUnitStatus.Failed;
                case EyeSuiteImageStatus.Moved: return EyeSuiteUnitStatus.Moved;
                case EyeSuiteImageStatus.Paused: return EyeSuiteUnitStatus.Paused;
                case EyeSuiteImageStatus.ChartHeld: return EyeSuiteUnitStatus.ChartHeld;
                // An image with nothing about it yet is still in line to go.
                default: return EyeSuiteUnitStatus.Waiting;
            }
        }

        /// <summary>
        /// Same rule as the Optos page: a dated image inside the window, every undated
        /// image only on "All".
        /// </summary>
        public static bool InWindow(EyeSuiteImageRecord image, EyeSuiteBrowseQuery query, DateTime nowLocal)
        {
            if (image == null)
                return false;

            query = query ?? new EyeSuiteBrowseQuery();
            var captured = image.CaptureTime;

            if (query.FromLocal.HasValue || query.ToLocal.HasValue)
                return captured.HasValue &&
                       (!query.FromLocal.HasValue || captured.Value.Date >= query.FromLocal.Value.Date) &&
                       (!query.ToLocal.HasValue || captured.Value.Date <= query.ToLocal.Value.Date);

            if (!captured.HasValue)
                return query.Window == OptosAdvanceBrowseWindow.All;

            return captured.Value >= OptosAdvanceBrowse.SinceLocal(query.Window, nowLocal);
        }

        /// <summary>
        /// What the search box matches: the start of a name, part of the patient ID,
        /// or an exact exam or image number; case-insensitive.
        /// </summary>
        public static bool Matches(EyeSuiteImageRecord image, string search)
        {
            var term = (search ?? string.Empty).Trim();
            if (term.Length == 0)
                return true;
            if (image == null)
                return false;

            if (StartsWith(image.LastName, term) || StartsWith(image.FirstName, term))
                return true;

            uint number;
            if (uint.TryParse(term, System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out number) &&
                (image.ExamKey == number || image.ImageKey == number))
                return true;

            return !string.IsNullOrEmpty(image.PatientId) &&
                   image.PatientId.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each line's own answer from the cloud, matched per image against the
        /// patient's cloud facts. When the patient is not found, every line carries
        /// the patient-level status (or unknown) and no image ID.
        /// </summary>
        public static void ApplyCloud(EyeSuiteImagePatientPhotos photos, EyeSuitePersonCloudFacts person, Func<EyeSuiteImageRecord, string> deviceOf)
        {
            if (photos == null || person == null || deviceOf == null)
                return;

            if (!person.PatientFound)
            {
                foreach (var line in photos.Lines)
                {
                    line.Cloud = person.Status == OptosAdvanceCloudPresence.Unknown ||
                                 person.Status == OptosAdvanceCloudPresence.Checking ||
                                 person.Status == OptosAdvanceCloudPresence.PatientNotFound
                        ? person.Status
                        : OptosAdvanceCloudPresence.Unknown;
                    line.CloudImageId = null;
                }
                return;
            }

            // Once, for the patient: the match reads their whole cloud record.
            var slots = photos.PersonPhotos.Select(photo =>
                EyeSuiteImageCloudMatch.SlotOf(photo, deviceOf(photo.Image))).ToList();
            var assigned = EyeSuiteImageCloudMatch.Assign(person.Facts, slots);

            foreach (var line in photos.Lines)
            {
                CloudImageFact fact;
                var here = assigned.TryGetValue(line.Key, out fact);

                line.Cloud = here ? OptosAdvanceCloudPresence.Present : OptosAdvanceCloudPresence.Absent;
                line.CloudImageId = here ? fact.ImageId : null;
            }
        }

        /// <summary>
        /// "12 photos · 9 sent · 3 waiting · 2 held", in words a clinician reads.
        /// </summary>
        public static string CountsText(EyeSuiteImagePatientPhotos photos)
        {
            if (photos == null)
                return string.Empty;

            var sent = photos.Visits.Sum(visit => visit.SentCount);
            var held = photos.Visits.Sum(visit => visit.HeldCount);
            var waiting = photos.Visits.Sum(visit => visit.WaitingCount);

            var text = photos.PhotoCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) +
                       (photos.PhotoCount == 1 ? " photo" : " photos") + " · " +
                       sent.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " sent · " +
                       waiting.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " waiting";

            return held <= 0 ? text : text + " · " + held.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " held";
        }

        /// <summary>
        /// True when EyeSuite says it sent (or is saving) a photo that DradeZa
        /// does not show.
        /// </summary>
        public static bool SentNotShowing(EyeSuiteImagePatientPhotos photos)
        {
            return photos != null && photos.Lines.Any(line =>
                line != null &&
                (line.Status == EyeSuiteImageStatus.Sent || line.Status == EyeSuiteImageStatus.Saving) &&
                (line.Cloud == OptosAdvanceCloudPresence.Absent || line.Cloud == OptosAdvanceCloudPresence.PatientNotFound));
        }

        /// <summary>
        /// The question before sending a tile again: with the chart held it names the
        /// catch, otherwise the second copy.
        /// </summary>
        public static string ConfirmSendAgainText(int photos, bool chartHeld)
        {
            var what = photos == 1 ? "this photo" : photos.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " photos";
            return chartHeld
                ? "Send " + what + " anyway? DradeZa picks the chart by name and birth date, which may be the wrong one."
                : "Send " + what + " again? DradeZa then holds a second copy.";
        }

        /// <summary>
        /// The question before sending a visit again, with the same chart-held caveat
        /// as the tile, and a note that photos already there are not sent again.
        /// </summary>
        public static string ConfirmVisitSendAgainText(int photos, bool chartHeld, int alreadyThere)
        {
            var what = photos == 1 ? "this photo" : photos.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " photos";
            var sentence = chartHeld
                ? "Send " + what + " anyway? DradeZa picks the chart by name and birth date, which may be the wrong one."
                : "Send " + what + " again? " + (photos == 1 ? "It is" : "They are") + " not in DradeZa yet.";

            return alreadyThere > 0
                ? sentence + " The " + alreadyThere.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) +
                  (alreadyThere == 1 ? " photo" : " photos") + " of this visit already there " + (alreadyThere == 1 ? "is" : "are") + " not sent again."
                : sentence;
        }

        private static bool StartsWith(string value, string prefix)
        {
            return !string.IsNullOrEmpty(value) && value.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
