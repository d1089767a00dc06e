using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>
    /// The PENDING corneal pictures, one per examination, kept until their numbers are
    /// available or ZENLELIO clearly never had them.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This ledger exists because waiting for the numbers ended, permanently and silently, every
    /// time the worklist was slow to refresh. The live file is the only place ZENLELIO serves
    /// (<c>CORNEAL_*.jpg.aux</c> under <c>Image_Export\OPT\</c>), and the patient folder normally
    /// answers <c>file '..._Z1#_CORNEAL_*.aux' not found</c> for roughly a minute, sometimes for
    /// several — so a look that gave up after two minutes is not slow, it is <em>wrong</em>: it
    /// reports "not sent" for examinations that were never going to produce a file in that window.
    /// </para>
    /// <para>
    /// What ZENLELIO itself writes the picture from is <em>not</em> what sits in the patient folder.
    /// The capture service keeps it in a per-map staging folder that is swept within minutes, so
    /// a pass that looks again later finds nothing. This ledger is what carries the picture from
    /// the pass that can see it into the passes that are waiting for ZENLELIO.
    /// </para>
    /// <para>
    /// Nothing here is medical: a <em>remembered ultrasound pachymetry</em> value is never part of
    /// this ledger, and neither are the corneal means themselves — an entry's picture is kept only
    /// while the entry is pending, and is dropped once it is sent or given up.
    /// </para>
    /// </remarks>
    public sealed partial class CirrusPachymetryNumbersLedger
    {
        public const string DocumentName = "cirrus-pachymetry-numbers";
        public const int Version = 1;

        /// <summary>
        /// Far above what a busy clinic could hold for 30 days — a backstop against a runaway
        /// loop, matching the other ledgers' bound. One entry is a few kilobytes.
        /// </summary>
        public const int MaxEntries = 5000;

        /// <summary>
        /// How long a picture is worth keeping asking for. A capture that was never sent to the
        /// device (service down, ZENLELIO software closed, instrument off) has no file now and will
        /// have none next week either — but the data can still reach ZENLELIO later through a paper
        /// printout, and one service restart leaves no record to tell us otherwise, so the
        /// backstop is generous. Timing out is <em>not</em> concluding that the image is absent:
        /// record says "no file", never "ZENLELIO has no image".
        /// </summary>
        public static readonly TimeSpan GiveUpAfter = TimeSpan.FromDays(30);

        /// <summary>How long a finished (sent-or-given-up) entry stays so a rerun's trace can say so.</summary>
        public static readonly TimeSpan KeepDoneFor = TimeSpan.FromDays(120);

        /// <summary>
        /// The first look at a brand-new entry — short, so a patient who is already imaged
        /// appears quickly.
        /// </summary>
        public static readonly TimeSpan FirstLookAfter = TimeSpan.FromMinutes(1);

        /// <summary>
        /// How long before looking for one of today's pictures again, in the order of its
        /// looks. ZENLELIO obtains the remote map asynchronously and this folder normally
        /// answers <c>file '…_CORNEAL_*.aux' not found</c> for about a minute, sometimes for
        /// several. The schedule is <em>escalating on purpose</em> — a fixed short interval
        /// hammers the device instead of using it.
        /// </summary>
        private static readonly TimeSpan[] NotYetSteps = new[]
        {
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1), TimeSpan.FromHours(1), TimeSpan.FromHours(1), TimeSpan.FromHours(6),
        };

        private readonly ICirrusStateStore mStore;
        private readonly Dictionary<string, CirrusNumbersEntry> mEntries =
            new Dictionary<string, CirrusNumbersEntry>(StringComparer.Ordinal);

        public CirrusPachymetryNumbersLedger(ICirrusStateStore store)
        {
            mStore = store;
        }

        /// <summary>Non-null when the last load could not complete cleanly.</summary>
        public string LoadProblem { get; private set; }

        /// <summary>True when an existing ledger could not be read, so stale empty state must not replace it.</summary>
        public bool ReadFailed { get; private set; }

        public int Count
        {
            get { return mEntries.Count; }
        }

        public int PendingCount
        {
            get { return mEntries.Values.Count(e => e.State == CirrusNumbersState.Pending); }
        }

        public int SentCount
        {
            get { return mEntries.Values.Count(e => e.State == CirrusNumbersState.Sent); }
        }

        public int GaveUpCount
        {
            get { return mEntries.Values.Count(e => e.State == CirrusNumbersState.GaveUp); }
        }

        /// <summary>
        /// Rows dropped at load because they did not parse — counted so a rerun's trace can say so
        /// instead of burying the loss in a debug line, so one bad row cannot discard the rest
        /// (parallel is <c>CirrusLearningLedger.SkippedRows</c>).
        /// </summary>
        public int SkippedRows { get; private set; }

        /// <summary>
        /// Pending entries dropped by <see cref="Trim"/> because the list was over
        /// <see cref="MaxEntries"/>. Counted so the loss is reported rather than debug-only.
        /// </summary>
        public int DroppedPendingAtCap { get; private set; }

        public IEnumerable<CirrusNumbersEntry> Entries
        {
            get { return mEntries.Values; }
        }

        public void Load()
        {
            LoadProblem = null;
            string text;
            try
            {
                text = mStore == null ? null : mStore.Read(DocumentName);
            }
            catch (Exception exception)
            {
                // An unreadable durable value must not be treated as an empty ledger: one rerun
                // could then claim every pending picture and write an empty ledger back over the
                // pictures the other processes have been keeping safe (parallel:
                // CirrusBrainPictureStore.Load, CirrusLearningLedger.Load).
                LoadProblem = "read " + exception.GetType().Name;
                ReadFailed = true;
                return;
            }
            ReadFailed = false;
            SkippedRows = 0;
            Dictionary<string, CirrusNumbersEntry> merged =
                new Dictionary<string, CirrusNumbersEntry>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    JObject root = JObject.Parse(text);
                    JArray array = root["entries"] as JArray;
                    JsonSerializer serializer = Serializer();
                    if (array == null)
                    {
                        array = new JArray();
                    }
                    foreach (JToken token in array)
                    {
                        try
                        {
                            CirrusNumbersEntry entry = token is JObject
                                ? token.ToObject<CirrusNumbersEntry>(serializer)
                                : null;
                            if (entry != null && !string.IsNullOrEmpty(entry.MapSop))
                            {
                                merged[entry.MapSop] = entry;
                            }
                            else
                            {
                                SkippedRows++;
                            }
                        }
                        catch (Exception ex) when (!(ex is OutOfMemoryException))
                        {
                            // one unreadable row must not discard the rest (Core has no trace
                            // here; SkippedRows is what the rerun's trace reports)
                            SkippedRows++;
                        }
                    }
                    if (SkippedRows > 0)
                    {
                        // Report it without destroying the readable rows: overwriting the file
                        // with what survived would erase rows a later build could still read.
                        LoadProblem = "rows skipped=" + SkippedRows.ToString(CultureInfo.InvariantCulture);
                        KeepAside(text);
                    }
                }
                catch (Exception exception) when (!(exception is OutOfMemoryException))
                {
                    // An unparseable file is a known damaged document, not an empty fresh install:
                    // fall back to the in-memory rows and say so.
                    merged.Clear();
                    LoadProblem = "parse " + exception.GetType().Name;
                    KeepAside(text);
                }
            }
            // Keep the entries held in memory that the stored document does not have; where
            // both have one, the stored copy wins.
            foreach (CirrusNumbersEntry entry in mEntries.Values)
            {
                if (!merged.ContainsKey(entry.MapSop))
                {
                    merged[entry.MapSop] = entry;
                }
            }
            mEntries.Clear();
            foreach (KeyValuePair<string, CirrusNumbersEntry> pair in merged)
            {
                mEntries[pair.Key] = pair.Value;
            }
        }

        /// <summary>Keep a damaged pictures file for inspection instead of overwriting it.</summary>
        private void KeepAside(string text)
        {
            try
            {
                mStore.Replace(DocumentName + ".broken", text);
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                // Best-effort side copy
            }
        }

        public bool Save()
        {
            if (mStore == null || ReadFailed)
            {
                return false;
            }
            JObject root = new JObject();
            root["version"] = Version;
            root["entries"] = JArray.FromObject(
                mEntries.Values.OrderBy(e => e.CreatedUtc).ThenBy(e => e.MapSop, StringComparer.Ordinal).ToList(),
                Serializer());
            mStore.Replace(DocumentName, root.ToString(Formatting.None));
            return true;
        }

        #region "entries"

        /// <summary>
        /// A deterministic summary of one entry's <em>durable</em> state — its state, its try
        /// counter, the ids it keeps, its refusal count, its look-again time and whether it still
        /// holds its picture — so a pass trace can count <em>durable confirmations</em>
        /// separately from activity. Reads only.
        /// </summary>
        public static string DurableState(CirrusNumbersEntry e)
        {
            if (e == null)
            {
                return string.Empty;
            }
            // The map GUID and the remembered patient are part of the identity too: they are how
            // the capture is found when ZENLELIO's backup folder is absent.
            return string.Join("|", new string[]
            {
                e.State.ToString(), e.Tries.ToString(CultureInfo.InvariantCulture),
                e.ImageId.HasValue ? e.ImageId.Value.ToString("N") : "-",
                e.CloudPatientId.HasValue ? e.CloudPatientId.Value.ToString("N") : "-",
                e.KeptIdRefusals.ToString(CultureInfo.InvariantCulture),
                e.LookAgainUtc.HasValue ? e.LookAgainUtc.Value.Ticks.ToString(CultureInfo.InvariantCulture) : "-",
                e.Json == null ? "0" : "1",
            });
        }

        public bool TryGet(string mapSop, out CirrusNumbersEntry entry)
        {
            entry = null;
            return !string.IsNullOrEmpty(mapSop) && mEntries.TryGetValue(mapSop, out entry);
        }

        /// <summary>
        /// Record a map the OPT pass confirmed has no data-ready corneal means, with what can
        /// claim its picture. First sighting only — a later pass re-reporting the same map must
        /// not reset its patience. False when nothing useful was supplied or the map is known.
        /// </summary>
        public bool Add(CirrusNumbersEntry entry, DateTime nowUtc)
        {
            if (entry == null || string.IsNullOrEmpty(entry.MapSop) || string.IsNullOrEmpty(entry.Json))
            {
                return false;
            }
            if (mEntries.ContainsKey(entry.MapSop))
            {
                return false;
            }
            entry.State = CirrusNumbersState.Pending;
            entry.CreatedUtc = Utc(nowUtc);
            entry.NextUtc = entry.CreatedUtc + FirstLookAfter;
            entry.Tries = 0;
            mEntries[entry.MapSop] = entry;
            Trim(nowUtc);
            return true;
        }

        /// <summary>
        /// The entries worth looking at now: not done, their look is due, not past the give-up
        /// date. Entries without a kept picture first, then today's patient, then the least
        /// recently looked at, newest scan first.
        /// <paramref name="max"/> only bounds one pass's work; anything not reached stays due
        /// and the next pass continues.
        /// </summary>
        public List<CirrusNumbersEntry> Due(DateTime nowUtc, DateTime todayLocal, int max)
        {
            DateTime now = Utc(nowUtc);
            return mEntries.Values
                .Where(e => e.State == CirrusNumbersState.Pending && e.NextUtc <= now && !Expired(e, now))
                .OrderBy(e => e.ImageId != null ? 1 : 0)
                .ThenByDescending(e => e.ScanLocal.HasValue && e.ScanLocal.Value.Date == todayLocal.Date)
                .ThenBy(e => e.LastTryUtc ?? DateTime.MinValue)
                .ThenByDescending(e => e.ScanLocal ?? DateTime.MinValue)
                .ThenBy(e => e.CreatedUtc)
                .ThenBy(e => e.MapSop, StringComparer.Ordinal)
                .Take(Math.Max(0, max))
                .ToList();
        }

        /// <summary>
        /// Entries that are not done and are past the give-up date, now marked as given up. The
        /// pass counts what it gives up, because dropping a slide silently is the failure this
        /// class exists to avoid.
        /// </summary>
        public List<CirrusNumbersEntry> GiveUpExpired(DateTime nowUtc)
        {
            DateTime now = Utc(nowUtc);
            var expired = mEntries.Values.Where(e => e.State == CirrusNumbersState.Pending && Expired(e, now)).ToList();
            foreach (CirrusNumbersEntry entry in expired)
            {
                entry.State = CirrusNumbersState.GaveUp;
                entry.DoneUtc = now;
                entry.Json = null;
            }
            return expired;
        }

        private static bool Expired(CirrusNumbersEntry e, DateTime now)
        {
            // An existing picture is itself concrete evidence that ZENLELIO has an image, so an
            // entry still trying to claim it stays until that succeeds. Only an entry that has
            // been looked at can time out; its timer starts at its look-again time when it has
            // one, else at its creation.
            if (e.ImageId == null && WasTried(e) && now - (e.LookAgainUtc ?? e.CreatedUtc) >= GiveUpAfter)
            {
                return true;
            }
            return false;
        }

        #region "the picture held but never matched"

        /// <summary>
        /// How many times in a row a <em>kept</em> picture may match nobody before its id and
        /// the patient it remembers are set aside as stale. Three, because one refusal that
        /// cleared would be enough to let a stale id match the wrong patient on the next
        /// attempt.
        /// </summary>
        public const int KeptPictureRefusalsBeforeLookAgain = 3;

        /// <summary>
        /// One claim with a kept picture found nobody. After
        /// <see cref="KeptPictureRefusalsBeforeLookAgain"/> such refusals in a row the kept id and
        /// the remembered patient are cleared and the look-again time is set.
        /// <para>
        /// Returns <c>true</c> only when they were cleared.
        /// </para>
        /// </summary>
        public bool KeptPictureRefused(CirrusNumbersEntry entry, DateTime nowUtc)
        {
            if (entry == null || entry.ImageId == null)
            {
                return false;
            }
            entry.KeptIdRefusals++;
            if (entry.KeptIdRefusals < KeptPictureRefusalsBeforeLookAgain)
            {
                return false;
            }
            entry.ImageId = null;
            entry.CloudPatientId = null;
            entry.KeptIdRefusals = 0;
            entry.LookAgainUtc = Utc(nowUtc);
            return true;
        }

        /// <summary>A clean answer came back: the kept id is behaving, so the count resets.</summary>
        public void KeptPictureAnswered(CirrusNumbersEntry entry)
        {
            if (entry != null)
            {
                entry.KeptIdRefusals = 0;
            }
        }

        /// <summary>Whether this entry has been looked at at all.</summary>
        private static bool WasTried(CirrusNumbersEntry e)
        {
            return e.LastTryUtc != null || !string.IsNullOrEmpty(e.LastOutcome);
        }

        #endregion

        /// <summary>A look came back without the picture because ZENLELIO has not written it yet.</summary>
        public TimeSpan NotYet(CirrusNumbersEntry entry, string outcome, DateTime nowUtc)
        {
            TimeSpan wait = NotYetSteps[Math.Min(Math.Max(0, entry.Tries), NotYetSteps.Length - 1)];
            entry.Tries++;
            entry.LastTryUtc = Utc(nowUtc);
            entry.NextUtc = entry.LastTryUtc.Value + wait;
            entry.LastOutcome = outcome;
            return wait;
        }

        /// <summary>
        /// A claim the device could not be asked about — an instrument error, not an analysis
        /// answer. <paramref name="wait"/> pushes the entry's due time past the break.
        /// </summary>
        public void RetryAfter(CirrusNumbersEntry entry, string outcome, TimeSpan wait, DateTime nowUtc)
        {
            entry.LastTryUtc = Utc(nowUtc);
            entry.NextUtc = entry.LastTryUtc.Value + wait;
            entry.LastOutcome = outcome;
        }

        public void MarkSent(CirrusNumbersEntry entry, Guid annotationId, string outcome, DateTime nowUtc)
        {
            entry.State = CirrusNumbersState.Sent;
            entry.AnnotationId = annotationId == Guid.Empty ? null : annotationId;
            entry.LastOutcome = outcome;
            entry.LastTryUtc = Utc(nowUtc);
            entry.DoneUtc = Utc(nowUtc);
            entry.Json = null;
        }

        /// <summary>
        /// Drop long-finished entries, and bound the whole list. Only finished entries are dropped
        /// at the date — a pending slide is never sacrificed to keep the file small.
        /// </summary>
        public void Trim(DateTime nowUtc)
        {
            DateTime now = Utc(nowUtc);
            List<string> stale = mEntries.Values
                .Where(e => e.State != CirrusNumbersState.Pending && e.DoneUtc.HasValue && now - e.DoneUtc.Value > KeepDoneFor)
                .Select(e => e.MapSop)
                .ToList();
            foreach (string sop in stale)
            {
                mEntries.Remove(sop);
            }
            if (mEntries.Count <= MaxEntries)
            {
                return;
            }
            // Still over the bound: shed the oldest finished entries first, then — last resort for
            // a runaway loop — the oldest pending ones. A pending slide that still reaches here is
            // simply one we can no longer hold for the device.
            List<CirrusNumbersEntry> overflow = mEntries.Values
                .OrderBy(x => x.State == CirrusNumbersState.Pending ? 1 : 0)
                .ThenBy(x => x.DoneUtc ?? x.CreatedUtc)
                .Take(mEntries.Count - MaxEntries)
                .ToList();
            foreach (CirrusNumbersEntry entry in overflow)
            {
                if (entry.State == CirrusNumbersState.Pending)
                {
                    // Losing a still-pending picture to the bound is a data-retention
                    // decision, not routine housekeeping: count it (matches
                    // CirrusLearningLedger's pattern).
                    DroppedPendingAtCap++;
                }
                mEntries.Remove(entry.MapSop);
            }
        }

        #endregion

        public string Describe()
        {
            return "pending=" + PendingCount.ToString(CultureInfo.InvariantCulture)
                + " sent=" + SentCount.ToString(CultureInfo.InvariantCulture)
                + " gaveUp=" + GaveUpCount.ToString(CultureInfo.InvariantCulture);
        }

        private static DateTime Utc(DateTime value)
        {
            return value.Kind == DateTimeKind.Utc ? value : (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc));
        }

        private static JsonSerializer Serializer()
        {
            return JsonSerializer.Create(new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                // Keep the kind the values are stamped with, so the ledger round-trips without a
                // timezone guess.
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                Culture = CultureInfo.InvariantCulture,
                // Enums as names, not opaque ordinals, so the file can be read directly.
                Converters = { new StringEnumConverter() },
            });
        }
    }
}
