using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// The pure decision part of watching this PC's own addresses. It takes what was remembered, what is seen just now,
    /// and the time. It answers three things: what to remember, what (if anything) just changed, and whether to look
    /// again soon. It reads nothing, writes nothing and alerts no one.
    /// </summary>
    public static class LocalAddressWatch
    {
        /// <summary>
        /// How long a changed address set must be seen continuously before it counts as real.
        /// </summary>
        public static readonly TimeSpan ConfirmAfter = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Same as the full overload, treating <paramref name="primaryIpv4"/> as the internet card's address.
        /// </summary>
        public static LocalAddressStep Step(LocalAddressState state, string primaryIpv4, IEnumerable<string> allIpv4, DateTimeOffset nowUtc,
            bool firstLookThisLaunch)
        {
            return Step(state, primaryIpv4, allIpv4, nowUtc, firstLookThisLaunch, true);
        }

        /// <summary>
        /// One watch step. <paramref name="allIpv4"/> is every address the PC holds right now, in any order.
        /// Unusable addresses are dropped. <paramref name="state"/> is the remembered state that the last call returned.
        /// <paramref name="firstLookThisLaunch"/> is true on the first look after the program launches.
        /// <paramref name="primaryIsInternetCard"/> is true when the primary address is on the internet card and false
        /// when it is on a spare card.
        ///
        /// The rules, in order:
        /// 1. Nothing usable: forget any candidate and remember nothing new.
        /// 2. Nothing remembered yet: store the current set silently.
        /// 3. Same set as before: forget any candidate and held key, and clear the launch flag. The remembered primary
        ///    is updated only when the new one is on the internet card, or when the old one was not.
        /// 4. The held key matches and only a spare card answers: leave it alone.
        /// 5. Otherwise start (or keep) timing a candidate. Until <see cref="ConfirmAfter"/> has passed, report nothing
        ///    and ask for another look soon.
        /// 6. Once confirmed, the next step depends on what went away. If the remembered internet-card address went
        ///    away and only a spare card answers, hold the set instead of announcing it. Otherwise build the change
        ///    from what was remembered and what is now, and remember the new set.
        ///
        /// WhileClosed on the change is the remembered <see cref="LocalAddressState.LaunchPending"/> flag.
        /// </summary>
        public static LocalAddressStep Step(LocalAddressState state, string primaryIpv4, IEnumerable<string> allIpv4, DateTimeOffset nowUtc,
            bool firstLookThisLaunch, bool primaryIsInternetCard)
        {
            LocalAddressState current = state == null ? new LocalAddressState() : state.Clone();
            current.RememberedAll = current.RememberedAll ?? new List<string>();

            string primary = NetworkFacts.IsUsableIpv4(primaryIpv4) ? NetworkFacts.CanonicalIpv4(primaryIpv4) : null;
            SortedSet<string> current2 = new SortedSet<string>(
                (allIpv4 ?? Enumerable.Empty<string>()).Where(NetworkFacts.IsUsableIpv4).Select(
                    NetworkFacts.CanonicalIpv4),
                StringComparer.Ordinal
                );
            if (primary != null)
            {
                current2.Add(primary);
            }
            if (primary == null && current2.Count > 0)
            {
                primary = current2.First();
            }
            if (firstLookThisLaunch)
            {
                current.LaunchPending = true;
            }
            if (current2.Count == 0)
            {
                current.Candidate = null;
                current.CandidateSinceUtc = null;
                return new LocalAddressStep(current, null, false);
            }
            SortedSet<string> remembered = new SortedSet<string>(
                current.RememberedAll
                .Select(NetworkFacts.CanonicalIpv4)
                .Where(a => a != null),
                StringComparer.Ordinal
                );
            // Nothing remembered from an earlier run: learn silently.
            if (remembered.Count == 0)
            {
                current.RememberedAll = current2.ToList();
                current.Remembered = primary;
                current.RememberedFromInternet = primaryIsInternetCard;
                current.HeldKey = null;
                current.RememberedSinceUtc = nowUtc;
                current.Candidate = null;
                current.CandidateSinceUtc = null;
                current.LaunchPending = false;
                return new LocalAddressStep(current, null, false);
            }
            string text = string.Join(",", current2);
            if (remembered.SetEquals(current2))
            {
                // The same usable cards, whatever the primary says it is at the moment.
                current.Candidate = null;
                current.CandidateSinceUtc = null;
                current.HeldKey = null;
                current.LaunchPending = false;
                if (!string.Equals(current.Remembered, primary, StringComparison.Ordinal))
                {
                    // The primary moved within the same cards: the internet card wins; a spare's number is
                    // remembered only when the remembered one was not from the internet card.
                    if (primaryIsInternetCard || !current.RememberedFromInternet)
                    {
                        current.Remembered = primary;
                        current.RememberedFromInternet = primaryIsInternetCard;
                    }
                }
                return new LocalAddressStep(current, null, false);
            }
            if (string.Equals(current.HeldKey, text, StringComparison.Ordinal) && !primaryIsInternetCard)
            {
                current.Candidate = null;
                current.CandidateSinceUtc = null;
                return new LocalAddressStep(current, null, false);
            }
            if (!string.Equals(current.Candidate, text, StringComparison.Ordinal) || !current.CandidateSinceUtc.HasValue)
            {
                current.Candidate = text;
                current.CandidateSinceUtc = nowUtc;
                return new LocalAddressStep(current, null, true);
            }
            if (nowUtc - current.CandidateSinceUtc.Value < ConfirmAfter)
            {
                return new LocalAddressStep(current, null, true);
            }
            List<string> vanished = remembered.Where(a => !current2.Contains(a)).ToList();
            List<string> arrived = current2.Where(a => !remembered.Contains(a)).ToList();
            string oldPrimary = NetworkFacts.CanonicalIpv4(current.Remembered);
            // The remembered internet-card address went away while only a spare card answers: hold this set
            // rather than announce it.
            if (oldPrimary != null
                && vanished.Contains(oldPrimary)
                && current.RememberedFromInternet
                && !primaryIsInternetCard)
            {
                current.HeldKey = text;
                current.Candidate = null;
                current.CandidateSinceUtc = null;
                return new LocalAddressStep(current, null, false);
            }
            LocalAddressChange change = null;
            if (vanished.Count > 0 && arrived.Count > 0)
            {
                string old_address = NetworkFacts.CanonicalIpv4(current.Remembered);
                string text2 = old_address != null && vanished.Contains(old_address 
                    ) ? old_address : vanished[0];
                change = new LocalAddressChange
                {
                    OldAddress = text2,
                    NewAddress = arrived.Contains(primary) ? primary : arrived[0],
                    OldWasPrimary = string.Equals(text2, old_address, StringComparison.Ordinal),
                    SeenAtUtc = current.CandidateSinceUtc.Value,
                    OldSinceUtc = current.RememberedSinceUtc,
                    WhileClosed = current.LaunchPending
                };
            }
            current.RememberedAll = current2.ToList();
            current.Remembered = primary;
            current.RememberedFromInternet = primaryIsInternetCard;
            current.HeldKey = null;
            current.RememberedSinceUtc = nowUtc;
            current.Candidate = null;
            current.CandidateSinceUtc = null;
            current.LaunchPending = false;
            return new LocalAddressStep(current, change, false);
        }

        /// <summary>
        /// Whether a seen change is worth a banner at all. That is the case when the address that left was the
        /// primary, or when anyone in <paramref name="users"/> used it.
        /// </summary>
        public static bool WorthABanner(LocalAddressChange change, IReadOnlyCollection<AddressUser> users)
        {
            return change != null && (change.OldWasPrimary || (users != null && users.Count > 0
                ));
        }

        /// <summary>
        /// Folds a seen change into the banner state. If no banner is open, a new one is built from the change. If a
        /// banner is open and the change leads back to its old address, the banner is dropped. Otherwise the open banner
        /// moves to the new address without being re-opened.
        /// </summary>
        public static LocalAddressBannerState ApplyChange(LocalAddressBannerState banner, LocalAddressChange change)
        {
            if (change == null)
            {
                return banner;
            }
            if (banner != null && !banner.Closed)
            {
                if (NetworkFacts.SameIpv4(banner.OldAddress, change.NewAddress))
                {
                    return null;
                }
                LocalAddressBannerState value = banner.Clone();
                value.NewAddress = change.NewAddress;
                value.ChangedAtUtc = change.SeenAtUtc;
                return value;
            }
            return new LocalAddressBannerState
            {
                OldAddress = change.OldAddress,
                NewAddress = change.NewAddress,
                ChangedAtUtc = change.SeenAtUtc,
                WhileClosed = change.WhileClosed,
                Closed = false
            };
        }

        /// <summary>
        /// Drops the banner once its old address is among <paramref name="allIpv4"/> again. Otherwise the banner is
        /// returned unchanged.
        /// </summary>
        public static LocalAddressBannerState Settle(LocalAddressBannerState banner, IEnumerable<string> allIpv4)
        {
            if (banner == null || allIpv4 == null)
            {
                return banner;
            }
            bool num = allIpv4.Any((string a) => NetworkFacts.SameIpv4(a, banner.OldAddress));
            LocalAddressBannerState result;
            if (!num)
            {
                result = banner;
            }
            else
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// The telemetry properties for one seen change. They cover the old and new addresses and the times. They
        /// also cover the facts about the connection now, the users of the old address, and whether a banner is
        /// worth showing.
        /// </summary>
        public static Dictionary<string, string> TelemetryProperties(LocalAddressChange change, NetworkFacts factsNow, IReadOnlyList<AddressUser> users)
        {
            return new Dictionary<string, string>
            {
                { "oldAddress", (change?.OldAddress ?? string.Empty) },
                { "newAddress", (change?.NewAddress ?? string.Empty) },
                { "oldWasPrimary", ((change != null && change.OldWasPrimary) ? "true" : "false") },
                {
                    "seenAtUtc", (change == null ? string.Empty : change.SeenAtUtc.ToUniversalTime().ToString("o",
                    CultureInfo.InvariantCulture))
                },
                {
                    "oldSinceUtc", (change == null || !change.OldSinceUtc.HasValue ? string.Empty
                    : change.OldSinceUtc.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)
                    )
                },
                { "whileClosed", ((change != null && change.WhileClosed) ? "true" : "false") },
                { "addressSource", ((factsNow == null) ? "unknown" : (factsNow.AddressSource ?? "unknown")) },
                { "mac", ((factsNow == null) ? string.Empty : (factsNow.Mac ?? string.Empty)) },
                { "connectionKind", ((factsNow == null) ? "unknown" : (factsNow.ConnectionKind ?? "unknown")) },
                { "pcName", ((factsNow == null) ? string.Empty : (factsNow.PcName ?? string.Empty)) },
                { "usersCount", ((users == null) ? 0 : users.Count).ToString(CultureInfo.InvariantCulture) },
                {
                    "users", ((users == null) ? string.Empty : string.Join("; ", users.Select((AddressUser u) => u.Describe())))
                },
                { "banner", (WorthABanner(change, users) ? "true" : "false") }
            };
        }

        /// <summary>
        /// Serializes <paramref name="value"/> to compact JSON without null values. Returns <c>null</c> for a null value.
        /// The text is read back by <see cref="TryParse{T}"/>.
        /// </summary>
        public static string ToJson(object value)
        {
            return (value == null) ? null : JsonConvert.SerializeObject(value, Formatting.None, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Parses the JSON object in <paramref name="json"/> into <c>T</c>. Returns <c>null</c> for empty or invalid
        /// text, for a non-object, or for any value that cannot be converted.
        /// </summary>
        public static T TryParse<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            try
            {
                using (JsonTextReader jsonTextReader = new JsonTextReader(new StringReader(json.Trim())))
                {
                    jsonTextReader.DateParseHandling = DateParseHandling.DateTimeOffset;
                    JObject jObject = JToken.Load(jsonTextReader) as JObject;
                    return jObject?.ToObject<T>();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
