using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AlbeRo.Entities;

namespace AlbeRo.Classes
{
    /// <summary>
    /// A patient's image records (GET Image?patientid=) held for a short while per tenant, location and patient, so the
    /// select-patient lists can date and filter many rows without asking the cloud again for each one. A failed load answers null.
    /// </summary>
    internal static class CachedImgRepository
    {
        private static readonly TimeSpan sLifetime = TimeSpan.FromMinutes(2);

        private sealed class Entry
        {
            public DateTimeOffset LoadedUtc;
            public ObservableCollection<Img> Images;
        }

        private static readonly ConcurrentDictionary<string, Entry> sEntries = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static async Task<ObservableCollection<Img>> Get(Guid patientId, int tenantId, string locationId)
        {
            string key = tenantId + "|" + (locationId ?? string.Empty) + "|" + patientId.ToString("N");
            if (sEntries.TryGetValue(key, out Entry entry) && DateTimeOffset.UtcNow - entry.LoadedUtc < sLifetime)
            {
                return entry.Images;
            }

            try
            {
                ObservableCollection<Img> images = await ApiService.Instance.LoadPatientImageActivityAsync(patientId).ConfigureAwait(false);
                sEntries[key] = new Entry { LoadedUtc = DateTimeOffset.UtcNow, Images = images };
                return images;
            }
            catch (Exception ex)
            {
                App.LogTelemetry("CachedImgRepository load failed", ex);
                return null;
            }
        }

        /// <summary>Forgets what is held for the patient (after its images changed).</summary>
        public static void Invalidate(Guid patientId)
        {
            string suffix = "|" + patientId.ToString("N");
            foreach (string key in sEntries.Keys)
            {
                if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    sEntries.TryRemove(key, out _);
                }
            }
        }
    }
}
