/*
 * Keeps the unauthorized sources in a list that round-trips through JSON with FromJson and ToJson.
 * Record is called for each rejected attempt and reports whether a notice is due, while Pending,
 * Find, Remove, RemoveAll and Dismiss serve the operator. Times are stored as UTC round-trip
 * strings, and TryParse reads them back. All lookups go through Normalize and NormalizeHost, so
 * surrounding blanks, letter case and IPv4-mapped addresses do not create separate entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Dicom
{
    public sealed class StorageConfirmationRequest
    {
        public string AeTitle { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// These strings are written only with the "o" format after conversion to UTC, so they
        /// share one fixed layout and ordinal string order matches time order.
        /// </summary>
        public string FirstSeenUtc { get; set; }
        public string LastSeenUtc { get; set; }
        public int Count { get; set; }
        public string LastDetail { get; set; }
        public string LastNoticeUtc { get; set; }
        /// <summary>Set by the operator from the alert; until then the request stays out of the pending list and raises no notice.</summary>
        public string DismissedUntilUtc { get; set; }
    }

    /// <summary>
    /// Sources that reached the Storage SCP but cannot be authorized, kept so the operator finds out here
    /// instead of on the device.
    /// </summary>
    public sealed class StorageConfirmationRequestBook
    {
        /// <summary>
        /// The cap and the seven-day expiry are enforced by Trim, which runs only from Record, so a
        /// loaded list can exceed them until the next Record.
        /// </summary>
        public const int MaxEntries = 20;
        public static readonly TimeSpan Expiry = TimeSpan.FromDays(7);
        public static readonly TimeSpan NoticeInterval = TimeSpan.FromMinutes(30);

        private readonly List<StorageConfirmationRequest> _entries;

        public StorageConfirmationRequestBook()
            : this(null)
        {
        }

        private StorageConfirmationRequestBook(List<StorageConfirmationRequest> entries)
        {
            _entries = entries ?? new List<StorageConfirmationRequest>();
            // Entries that are null or have a blank AE title are dropped, so every later match can
            // rely on a title; the passed list itself is changed.
            _entries.RemoveAll(entry => entry == null || Normalize(entry.AeTitle) == null);
        }

        /// <summary>
        /// Blank, malformed or literal "null" JSON all give an empty book, so a damaged saved value
        /// resets the list instead of throwing.
        /// </summary>
        public static StorageConfirmationRequestBook FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new StorageConfirmationRequestBook();
            }
            try
            {
                return new StorageConfirmationRequestBook(JsonConvert.DeserializeObject<List<StorageConfirmationRequest>>(json));
            }
            catch (Exception)
            {
                return new StorageConfirmationRequestBook();
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(_entries);
        }

        /// <summary>
        /// Returns true only when a notice is due. A first sighting has no LastNoticeUtc, so it
        /// returns true and stamps the time; a repeat 10 minutes later returns false, and one 30 or
        /// more minutes after the last notice returns true again.
        /// </summary>
        public bool Record(string aeTitle, string host, string detail, DateTimeOffset nowUtc)
        {
            var ae = Normalize(aeTitle);
            if (ae == null)
            {
                return false;
            }
            var address = NormalizeHost(host);
            var now = nowUtc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
            var entry = Find(ae, address);
            if (entry == null)
            {
                entry = new StorageConfirmationRequest { AeTitle = ae, Host = address, FirstSeenUtc = now };
                _entries.Add(entry);
            }
            entry.LastSeenUtc = now;
            entry.Count = entry.Count + 1;
            // A blank detail keeps the previous one instead of erasing it.
            entry.LastDetail = Normalize(detail) ?? entry.LastDetail;
            // Trim runs after the entry has been stamped, so the current entry is never expired,
            // and it holds the newest time when the cap removes the oldest entries.
            Trim(nowUtc);
            // A dismissed source is still counted but stays silent, and LastNoticeUtc is left
            // alone, so the first Record after the dismissal ends notifies if 30 minutes have
            // passed since the last notice.
            if (IsDismissed(entry, nowUtc))
            {
                return false;
            }
            DateTimeOffset last;
            var worthSaying = !TryParse(entry.LastNoticeUtc, out last) || nowUtc - last >= NoticeInterval;
            if (worthSaying)
            {
                entry.LastNoticeUtc = now;
            }
            return worthSaying;
        }

        public IReadOnlyList<StorageConfirmationRequest> Pending(DateTimeOffset nowUtc)
        {
            // Dismissed and expired entries are hidden, and the rest are sorted newest first by
            // comparing the fixed-format time strings ordinally.
            return _entries
                .Where(entry => !IsDismissed(entry, nowUtc) && !IsExpired(entry, nowUtc))
                .OrderByDescending(entry => entry.LastSeenUtc ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        public StorageConfirmationRequest Find(string aeTitle, string host)
        {
            var ae = Normalize(aeTitle);
            if (ae == null)
            {
                return null;
            }
            var address = NormalizeHost(host);
            return _entries.FirstOrDefault(entry =>
                string.Equals(Normalize(entry.AeTitle), ae, StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeHost(entry.Host) ?? string.Empty, address ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        public bool Remove(string aeTitle, string host)
        {
            var entry = Find(aeTitle, host);
            return entry != null && _entries.Remove(entry);
        }

        /// <summary>
        /// Removes every entry with this AE title whatever its host, and returns how many were
        /// removed; a blank title removes nothing.
        /// </summary>
        public int RemoveAll(string aeTitle)
        {
            var ae = Normalize(aeTitle);
            return ae == null
                ? 0
                : _entries.RemoveAll(entry => string.Equals(Normalize(entry.AeTitle), ae, StringComparison.OrdinalIgnoreCase));
        }

        public bool Dismiss(string aeTitle, string host, DateTimeOffset nowUtc, TimeSpan forHowLong)
        {
            var entry = Find(aeTitle, host);
            if (entry == null)
            {
                return false;
            }
            // The dismissal ends on its own once nowUtc reaches the stored time.
            entry.DismissedUntilUtc = (nowUtc + forHowLong).UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>The known port first, then the well-known DICOM ports; each valid port appears once, so a corrupt saved value cannot widen the list.</summary>
        public static IReadOnlyList<int> CandidatePorts(int knownPort)
        {
            // With 4242 the result is 4242, 11112, 104. With 11112 the result is 11112, 104, and
            // with 0 or 70000 it is 11112, 104.
            var ports = new List<int>();
            foreach (var port in new[] { knownPort, 11112, 104 })
            {
                if (port > 0 && port <= 65535 && !ports.Contains(port))
                {
                    ports.Add(port);
                }
            }
            return ports;
        }

        /// <summary>Names compare as text after normalizing, so an IPv4-mapped IPv6 form of the same address must not read as a different source.</summary>
        public static bool SameHost(string a, string b)
        {
            var x = NormalizeHost(a);
            var y = NormalizeHost(b);
            // Two blank hosts are not the same here, while Find treats them as equal.
            return x != null && y != null && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Blanks collapse to null, and an IPv4-mapped IPv6 address reads as its IPv4 form.</summary>
        public static string NormalizeHost(string host)
        {
            var value = Normalize(host);
            if (value == null)
            {
                return null;
            }
            if (value.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase) && value.IndexOf('.') > 0)
            {
                value = value.Substring("::ffff:".Length);
            }
            return value;
        }

        private void Trim(DateTimeOffset nowUtc)
        {
            // Expired entries are kept while a dismissal is still running, so the operator's
            // choice is not lost.
            _entries.RemoveAll(entry => IsExpired(entry, nowUtc) && !IsDismissed(entry, nowUtc));
            if (_entries.Count <= MaxEntries)
            {
                return;
            }
            // Over the cap, the entries with the oldest LastSeenUtc go first; a missing time sorts
            // as empty and so goes before any stamped entry.
            foreach (var oldest in _entries.OrderBy(entry => entry.LastSeenUtc ?? string.Empty, StringComparer.Ordinal).Take(_entries.Count - MaxEntries).ToList())
            {
                _entries.Remove(oldest);
            }
        }

        private static bool IsDismissed(StorageConfirmationRequest entry, DateTimeOffset nowUtc)
        {
            DateTimeOffset until;
            // A null entry, or a missing or unreadable time, counts as not dismissed.
            return TryParse(entry?.DismissedUntilUtc, out until) && nowUtc < until;
        }

        private static bool IsExpired(StorageConfirmationRequest entry, DateTimeOffset nowUtc)
        {
            DateTimeOffset seen;
            // An unreadable LastSeenUtc never expires, and expiry needs strictly more than seven
            // days.
            return TryParse(entry?.LastSeenUtc, out seen) && nowUtc - seen > Expiry;
        }

        private static bool TryParse(string value, out DateTimeOffset result)
        {
            // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal gives
            // the result an offset of zero; null or unreadable text returns false.
            return DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out result);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
