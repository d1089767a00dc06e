using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LORVIDEX.Core.Diagnostics;
using LORVIDEX.Core.Identity;
using Newtonsoft.Json;

namespace LORVIDEX.Core.Dicom
{
    /// <summary>
    /// A source learned from its own C-STORE traffic stops needing help. Each entry is keyed by the source's
    /// AE title and address, and records the Issuer of Patient ID that source uses.
    /// A hand-entered issuer wins until the source uses another one.
    /// </summary>
    public sealed class DevicePatientIssuerBook
    {
        public const string OriginDevice = "device";
        public const string OriginTyped = "typed";
        public const int MaxIssuerLength = 64;
        public const int MaxEntries = 50;

        /// <summary>
        /// How many stores must name the same new issuer before it wins. Below this one stray PDU could
        /// relabel a working source; after it, real repeated traffic relabels on its own.
        /// </summary>
        public const int ConfirmCount = 3;

        private readonly List<DevicePatientIssuer> _entries;

        public DevicePatientIssuerBook()
            : this(null)
        {
        }

        private DevicePatientIssuerBook(List<DevicePatientIssuer> entries)
        {
            _entries = entries ?? new List<DevicePatientIssuer>();
            _entries.RemoveAll(entry => entry == null
                || AeTitle.Normalize(entry.AeTitle) == null
                || NormalizeIssuer(entry.Issuer) == null);
        }

        public IReadOnlyList<DevicePatientIssuer> Entries { get => _entries; }

        public static DevicePatientIssuerBook FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new DevicePatientIssuerBook();
            }
            try
            {
                return new DevicePatientIssuerBook(JsonConvert.DeserializeObject<List<DevicePatientIssuer>>(json));
            }
            catch (Exception)
            {
                // A damaged file falls back to no device knowledge.
                return new DevicePatientIssuerBook();
            }
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(_entries);
        }

        /// <summary>
        /// Trimmed, and rejected rather than truncated when longer than what goes on the wire, so what is
        /// saved always compares equal to the next packet that carries the same value.
        /// </summary>
        public static string NormalizeIssuer(string value)
        {
            if (value == null)
            {
                return null;
            }
            var trimmed = value.Trim(' ', '\0', '\t', '\r', '\n');
            if (trimmed.Length == 0 || trimmed.Length > MaxIssuerLength)
            {
                return null;
            }
            // Backslash is the DICOM value separator, so it can never be part of an issuer.
            foreach (var character in trimmed)
            {
                if (character == '\\' || char.IsControl(character))
                {
                    return null;
                }
            }
            return trimmed;
        }

        /// <summary>
        /// Records what one store said. Returns true when what gets stamped changed. Wrong labelling is
        /// reversible — the server looks nothing up by this value — so it is adopted quickly: the third
        /// store that disagrees and named something new.
        /// </summary>
        public bool Observe(string aeTitle, string host, string issuer, DateTimeOffset nowUtc)
        {
            return Observe(aeTitle, host, issuer, null, nowUtc);
        }

        /// <summary>
        /// <paramref name="studyInstanceUid"/> keeps repetition of one study from counting as several
        /// independent observations; null counts every time.
        /// </summary>
        public bool Observe(string aeTitle, string host, string issuer, string studyInstanceUid, DateTimeOffset nowUtc)
        {
            var ae = AeTitle.Normalize(aeTitle);
            var value = NormalizeIssuer(issuer);
            if (ae == null || value == null)
            {
                return false;
            }
            var address = StorageConfirmationRequestBook.NormalizeHost(host);
            var entry = _entries.FirstOrDefault(candidate => Matches(candidate, ae, address));
            if (entry == null)
            {
                Add(ae, address, value, OriginDevice, nowUtc);
                return true;
            }
            if (string.Equals(entry.Issuer, value, StringComparison.Ordinal))
            {
                entry.CandidateIssuer = null;
                entry.CandidateCount = 0;
                entry.CandidateStudyUid = null;
                // Already the answer, so nothing is stamped — but a source that was hand-entered and then
                // agrees with what it always sent needs to stop outranking what it keeps doing.
                if (string.Equals(entry.Origin, OriginDevice, StringComparison.Ordinal))
                {
                    return false;
                }
                entry.Origin = OriginDevice;
                entry.UpdatedUtc = Stamp(nowUtc);
                return true;
            }
            // A hand-entered issuer gives way as soon as the device itself sends a different one.
            if (!string.Equals(entry.Origin, OriginDevice, StringComparison.Ordinal))
            {
                Adopt(entry, value, nowUtc);
                return true;
            }
            var study = string.IsNullOrWhiteSpace(studyInstanceUid) ? null : studyInstanceUid.Trim();
            if (string.Equals(entry.CandidateIssuer, value, StringComparison.Ordinal))
            {
                // The same study arriving more than once is one observation, not several: counting each image
                // would turn a single contradiction into confirmation.
                if (study != null && string.Equals(entry.CandidateStudyUid, study, StringComparison.Ordinal))
                {
                    return false;
                }
                entry.CandidateCount++;
            }
            else
            {
                // A different new issuer restarts the count.
                entry.CandidateIssuer = value;
                entry.CandidateCount = 1;
            }
            entry.CandidateStudyUid = study;
            if (entry.CandidateCount < ConfirmCount)
            {
                return false;
            }
            Adopt(entry, value, nowUtc);
            return true;
        }

        public bool SetTyped(string aeTitle, string host, string issuer, DateTimeOffset nowUtc)
        {
            var ae = AeTitle.Normalize(aeTitle);
            if (ae == null)
            {
                return false;
            }
            var address = StorageConfirmationRequestBook.NormalizeHost(host);
            if (string.IsNullOrWhiteSpace(issuer))
            {
                // An empty field means "the device decides", so the override is removed rather than stored as
                // an empty string.
                return _entries.RemoveAll(entry => Matches(entry, ae, address)) > 0;
            }
            var value = NormalizeIssuer(issuer);
            if (value == null)
            {
                return false;
            }
            var entry = _entries.FirstOrDefault(candidate => Matches(candidate, ae, address));
            if (entry == null)
            {
                Add(ae, address, value, OriginTyped, nowUtc);
                return true;
            }
            if (string.Equals(entry.Issuer, value, StringComparison.Ordinal))
            {
                return false;
            }
            Adopt(entry, value, nowUtc);
            entry.Origin = OriginTyped;
            return true;
        }

        /// <summary>An exact address match comes first; a typed issuer may apply across addresses only when every typed issuer for that AE title agrees — a disagreement between two sources found the same way has no answer worth giving.</summary>
        public DevicePatientIssuer Resolve(string aeTitle, string host)
        {
            if (AeTitle.Normalize(aeTitle) == null)
            {
                return null;
            }
            var exact = _entries.FirstOrDefault(entry => Matches(entry, aeTitle, host));
            if (exact != null)
            {
                return exact;
            }
            // A configured host wins exactly; when the library cannot report which host a store arrived from, an
            // explicit issuer entered for that AE title is still the operator's instruction. Device observations
            // keep the exact-address boundary so a stray PDU under one AE title cannot leak to another host.
            // A recorded IP is evidence about one network location rather than an operator instruction, so it
            // takes no part in the hostless fallback.
            var typed = _entries.Where(entry => AeTitle.Equals(entry.AeTitle, aeTitle)
                && string.Equals(entry.Origin, OriginTyped, StringComparison.Ordinal)
                && !QueryRetrievePeerGate.IsIpLiteral(entry.Host)).ToList();
            if (typed.Count == 0)
            {
                return null;
            }
            var first = typed[0].Issuer;
            if (!typed.All(entry => string.Equals(entry.Issuer, first, StringComparison.Ordinal)))
            {
                return null;
            }
            return typed.OrderByDescending(entry => entry.UpdatedUtc ?? string.Empty, StringComparer.Ordinal).First();
        }

        /// <summary>
        /// Row identity for the device-learned badge and its removal. Falls back to the most recently updated
        /// entry for the AE title when <see cref="Resolve"/> finds none, so an operator can still see and
        /// replace it.
        /// </summary>
        public DevicePatientIssuer FindForRow(string aeTitle, string host)
        {
            var exact = Resolve(aeTitle, host);
            if (exact != null || AeTitle.Normalize(aeTitle) == null)
            {
                return exact;
            }
            return _entries.Where(entry => AeTitle.Equals(entry.AeTitle, aeTitle))
                .OrderByDescending(entry => entry.UpdatedUtc ?? string.Empty, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        private void Add(string ae, string address, string value, string origin, DateTimeOffset nowUtc)
        {
            _entries.Add(new DevicePatientIssuer
            {
                AeTitle = ae,
                Host = address,
                Issuer = value,
                Origin = origin,
                UpdatedUtc = Stamp(nowUtc),
            });
            if (_entries.Count > MaxEntries)
            {
                var oldest = _entries.OrderBy(candidate => candidate.UpdatedUtc ?? string.Empty, StringComparer.Ordinal).First();
                _entries.Remove(oldest);
            }
        }

        private static void Adopt(DevicePatientIssuer entry, string value, DateTimeOffset nowUtc)
        {
            entry.Issuer = value;
            entry.Origin = OriginDevice;
            entry.UpdatedUtc = Stamp(nowUtc);
            entry.CandidateIssuer = null;
            entry.CandidateCount = 0;
            entry.CandidateStudyUid = null;
        }

        private static string Stamp(DateTimeOffset nowUtc)
        {
            return nowUtc.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
        }

        private static bool Matches(DevicePatientIssuer entry, string aeTitle, string host)
        {
            return entry != null
                && AeTitle.Equals(entry.AeTitle, aeTitle)
                && SameAddress(entry.Host, host);
        }

        private static bool SameAddress(string a, string b)
        {
            var x = StorageConfirmationRequestBook.NormalizeHost(a);
            var y = StorageConfirmationRequestBook.NormalizeHost(b);
            if (x == null || y == null)
            {
                return x == null && y == null;
            }
            return StorageConfirmationRequestBook.SameHost(x, y);
        }
    }

    /// <summary>Everything worth saying about one change of state.</summary>
    public sealed class DevicePatientIssuerChange
    {
        public string Stage { get; set; }
        public string AeTitle { get; set; }
        public string Host { get; set; }
        public string Issuer { get; set; }
        public string Previous { get; set; }
    }

    /// <summary>Loads, records, and saves the book through the supplied load and save delegates.</summary>
    public sealed class DevicePatientIssuerStore
    {
        private readonly Func<string> _load;
        private readonly Func<bool> _storeExists;
        private readonly Action<string> _save;
        private readonly Action<Action> _runInBackground;
        private readonly Action<string, Exception> _log;
        private DevicePatientIssuerBook _book;
        private bool _loadFailed;
        private readonly object _gate = new object();
        private bool _saveRunning;
        private bool _saveAgain;

        public DevicePatientIssuerStore(Func<string> load, Func<bool> storeExists, Action<string> save,
            Action<Action> runInBackground, Action<string, Exception> log)
        {
            _load = load;
            _storeExists = storeExists;
            _save = save;
            _runInBackground = runInBackground ?? (work => work());
            _log = log;
        }

        /// <summary>
        /// True while a stored copy could not be trusted — it read back empty although a store exists, or
        /// reading it threw. Saving then would overwrite a recoverable file with the one or two entries that
        /// happened to be recorded this session.
        /// </summary>
        public bool LoadFailed
        {
            get { lock (_gate) { Book(); return _loadFailed; } }
        }

        /// <returns>What changed, or null when what gets stamped is unchanged.</returns>
        public DevicePatientIssuerChange Observe(string aeTitle, string host, string issuer, string studyInstanceUid, DateTimeOffset nowUtc)
        {
            try
            {
                if (AeTitle.Normalize(aeTitle) == null || DevicePatientIssuerBook.NormalizeIssuer(issuer) == null)
                {
                    return null;
                }
                string previous;
                bool changed;
                lock (_gate)
                {
                    var book = Book();
                    previous = book.Resolve(aeTitle, host)?.Issuer;
                    changed = book.Observe(aeTitle, host, issuer, studyInstanceUid, nowUtc);
                }
                // Only a change is saved, so repeated stores naming the same issuer never write the file.
                if (!changed)
                {
                    return null;
                }
                RequestSave();
                return new DevicePatientIssuerChange
                {
                    Stage = "learned",
                    AeTitle = aeTitle,
                    Host = host,
                    Issuer = DevicePatientIssuerBook.NormalizeIssuer(issuer),
                    Previous = previous,
                };
            }
            catch (Exception exception)
            {
                Log("stage=observe-failed ae=" + (aeTitle ?? "(none)"), exception);
                return null;
            }
        }

        public DevicePatientIssuerChange SetTyped(string aeTitle, string host, string issuer, DateTimeOffset nowUtc)
        {
            if (!string.IsNullOrWhiteSpace(issuer) && DevicePatientIssuerBook.NormalizeIssuer(issuer) == null)
            {
                throw new ArgumentException(
                    "Issuer of Patient ID must be " + DevicePatientIssuerBook.MaxIssuerLength + " characters or fewer, without a backslash.",
                    nameof(issuer));
            }
            string previous;
            bool changed;
            lock (_gate)
            {
                var book = Book();
                previous = book.FindForRow(aeTitle, host)?.Issuer;
                changed = book.SetTyped(aeTitle, host, issuer, nowUtc);
            }
            if (!changed)
            {
                return null;
            }
            RequestSave();
            return new DevicePatientIssuerChange
            {
                Stage = "typed",
                AeTitle = aeTitle,
                Host = host,
                Issuer = DevicePatientIssuerBook.NormalizeIssuer(issuer),
                Previous = previous,
            };
        }

        public string IssuerFor(string aeTitle, string host)
        {
            try
            {
                lock (_gate)
                {
                    return Book().Resolve(aeTitle, host)?.Issuer;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A copy of the entry the Peers row can identify and remove, so callers cannot change the book
        /// outside the gate.
        /// </summary>
        public DevicePatientIssuer FindForRow(string aeTitle, string host)
        {
            try
            {
                lock (_gate)
                {
                    var entry = Book().FindForRow(aeTitle, host);
                    return entry == null
                        ? null
                        : new DevicePatientIssuer
                        {
                            AeTitle = entry.AeTitle,
                            Host = entry.Host,
                            Issuer = entry.Issuer,
                            Origin = entry.Origin,
                            UpdatedUtc = entry.UpdatedUtc,
                        };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ---- saving -------------------------------------------------------------------------------------------

        private void RequestSave()
        {
            lock (_gate)
            {
                if (_saveRunning)
                {
                    _saveAgain = true;
                    return;
                }
                _saveRunning = true;
            }
            try
            {
                _runInBackground(SaveLoop);
            }
            catch (Exception exception)
            {
                lock (_gate)
                {
                    _saveRunning = false;
                }
                Log("stage=save-not-started", exception);
            }
        }

        // One save at a time. A request that arrives while a write is under way only sets a flag, and the loop
        // then writes again from the latest state.
        private void SaveLoop()
        {
            var released = false;
            try
            {
                while (true)
                {
                    string json;
                    bool unreliable;
                    lock (_gate)
                    {
                        _saveAgain = false;
                        json = Book().ToJson();
                        unreliable = _loadFailed;
                    }
                    if (unreliable)
                    {
                        // Writing now would destroy whatever is stored in order to record what this session knows.
                        Log("stage=save-skipped detail=store-unreadable-at-start", null);
                    }
                    else
                    {
                        try
                        {
                            _save?.Invoke(json);
                        }
                        catch (Exception exception)
                        {
                            Log("stage=save-failed", exception);
                        }
                    }
                    lock (_gate)
                    {
                        if (!_saveAgain)
                        {
                            _saveRunning = false;
                            released = true;
                            return;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Log("stage=save-loop-failed", exception);
                return;
            }
            finally
            {
                if (!released)
                {
                    lock (_gate)
                    {
                        _saveRunning = false;
                    }
                }
            }
        }

        private DevicePatientIssuerBook Book()
        {
            if (_book != null)
            {
                return _book;
            }
            string json = null;
            try
            {
                json = _load?.Invoke();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Stored text that does not parse is as untrustworthy as a read that threw.
                    JsonConvert.DeserializeObject<List<DevicePatientIssuer>>(json);
                }
                if (string.IsNullOrWhiteSpace(json) && _storeExists != null && _storeExists())
                {
                    _loadFailed = true;
                }
            }
            catch (Exception)
            {
                _loadFailed = true;
            }
            _book = DevicePatientIssuerBook.FromJson(json);
            return _book;
        }

        private void Log(string message, Exception ex)
        {
            try { _log?.Invoke(message, ex); } catch (Exception) { }
        }
    }
}
