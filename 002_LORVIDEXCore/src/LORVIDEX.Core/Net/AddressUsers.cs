using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LORVIDEX.Core.Net
{
    /// <summary>
    /// Who used a network address this PC just gave up.
    ///
    /// Record keeps recent DICOM callers — the calling AE title, the remote
    /// host and the local address they reached — merged per caller, the
    /// newest 30 within CallerMemory kept. UsersOf joins them with the share
    /// paths handed out to device computers whose server is that address.
    ///
    /// The banner is deterministic from the merge: this PC's recent callers
    /// first, then the share computers that save here. When neither exists
    /// it says so.
    /// </summary>
    public static class AddressUsers
    {
        public const int MaxCallers = 30;

        /// <summary>
        /// How far back the callers list reaches.
        /// </summary>
        public static readonly TimeSpan CallerMemory = TimeSpan.FromDays(90);

        public static List<RecentCaller> Record(IEnumerable<RecentCaller> callers, string callingAe, string remoteHost, string localAddress, DateTimeOffset nowUtc)
        {
            List<RecentCaller> merged = (callers ?? Enumerable.Empty<RecentCaller>()).Where(c => c != null).Select(c => c.Clone()).ToList();
            string ae = string.IsNullOrWhiteSpace(callingAe) ? "(none)" : callingAe.Trim();
            string remote = NetworkFacts.CanonicalIpv4(remoteHost) ?? (string.IsNullOrWhiteSpace(remoteHost) ? null : remoteHost.Trim());
            string local = NetworkFacts.CanonicalIpv4(localAddress);
            RecentCaller entry = merged.FirstOrDefault(c => string.Equals(c.CallingAe, ae, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.RemoteHost ?? string.Empty, remote ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                entry = new RecentCaller { CallingAe = ae, RemoteHost = remote, FirstSeenUtc = nowUtc };
                merged.Add(entry);
            }
            if (local != null) entry.LocalAddress = local;
            entry.LastSeenUtc = nowUtc;
            entry.Count += 1;

            return merged.Where(c => nowUtc - c.LastSeenUtc <= CallerMemory)
                .OrderByDescending(c => c.LastSeenUtc)
                .Take(MaxCallers)
                .ToList();
        }

        /// <summary>
        /// Everyone who has used this address, most distinctive first: DICOM
        /// callers, then the share computers that save here.
        /// </summary>
        public static List<AddressUser> UsersOf(string oldAddress, IEnumerable<RecentCaller> callers, IEnumerable<KeyValuePair<string, string>> handedOutShares, DateTimeOffset nowUtc)
        {
            List<AddressUser> users = new List<AddressUser>();
            string old = NetworkFacts.CanonicalIpv4(oldAddress);
            if (old == null) return users;
            foreach (RecentCaller caller in callers ?? Enumerable.Empty<RecentCaller>())
            {
                if (caller == null) continue;
                if (!NetworkFacts.SameIpv4(caller.LocalAddress, old)) continue;
                if (nowUtc - caller.LastSeenUtc > CallerMemory) continue;
                users.Add(new AddressUser { Kind = AddressUser.KindDicom, Name = caller.CallingAe, Detail = caller.RemoteHost, LastSeenUtc = caller.LastSeenUtc });
            }
            foreach (KeyValuePair<string, string> share in handedOutShares ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                string serverHost = ServerOf(share.Value);
                if (serverHost == null || !NetworkFacts.SameIpv4(serverHost, old)) continue;
                users.Add(new AddressUser { Kind = AddressUser.KindShare, Name = string.IsNullOrWhiteSpace(share.Key) ? "a device computer" : share.Key.Trim(), Detail = share.Value.Trim() });
            }
            return users
                .OrderBy(u => u.Kind == AddressUser.KindDicom ? 0 : 1)
                .ThenByDescending(u => u.LastSeenUtc ?? DateTimeOffset.MinValue)
                .ToList();
        }

        /// <summary>
        /// The machine named by a "\\machine\folder" collection server; null for
        /// any other shape.
        /// </summary>
        public static string ServerOf(string uncPath)
        {
            if (string.IsNullOrWhiteSpace(uncPath)) return null;
            string rest = uncPath.Trim();
            if (!rest.StartsWith("\\\\", StringComparison.Ordinal)) return null;
            rest = rest.Substring(2);
            int slash = rest.IndexOf('\\');
            string host = slash < 0 ? rest : rest.Substring(0, slash);
            return string.IsNullOrWhiteSpace(host) ? null : host;
        }

        /// <summary>
        /// The banner's full text, or null when nothing moved. Deterministic in
        /// its inputs, so the wording the user sees is testable.
        /// </summary>
        public static string BannerText(LocalAddressBannerState banner, IReadOnlyList<AddressUser> users, string pcNameOffer, Func<DateTimeOffset, string> localTime)
        {
            if (banner == null) return null;
            Func<DateTimeOffset, string> when = localTime ?? (t => t.ToUniversalTime().ToString("M/d h:mm tt 'UTC'", CultureInfo.InvariantCulture));
            string text = "This PC's network address changed from " + banner.OldAddress + " to " + banner.NewAddress + (banner.WhileClosed ? " (while DradeZa was closed; seen " + when(banner.ChangedAtUtc) + ")" : " (" + when(banner.ChangedAtUtc) + ")") + ". ";
            List<AddressUser> dicom = (users ?? new List<AddressUser>()).Where(u => u.Kind == AddressUser.KindDicom).ToList();
            List<AddressUser> shares = (users ?? new List<AddressUser>()).Where(u => u.Kind == AddressUser.KindShare).ToList();
            string offer = pcNameOffer == null ? banner.NewAddress : banner.NewAddress + " (or this PC's name, " + pcNameOffer + ")";
            if (dicom.Count == 0 && shares.Count == 0)
            {
                return text + "Devices set up with " + banner.OldAddress + " stop sending until they are changed to " + offer + ". DradeZa has no record of which devices used it.";
            }
            if (dicom.Count > 0)
            {
                text += "Sent DICOM to " + banner.OldAddress + ": " + string.Join(", ", dicom.Take(6).Select(u => u.Name + (u.LastSeenUtc.HasValue ? " (last " + when(u.LastSeenUtc.Value) + ")" : string.Empty))) + (dicom.Count > 6 ? " and " + (dicom.Count - 6).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty) + ": any of these set up with the address must be changed to " + offer + ". ";
            }
            if (shares.Count > 0)
            {
                text += "Device computers saving to " + string.Join(", ", shares.Take(4).Select(u => u.Detail + " (" + u.Name + ")")) + (shares.Count > 4 ? " and " + (shares.Count - 4).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty) + " stop saving: press Set up sharing (Config > Devices), then set each one up again.";
            }
            return text.Trim();
        }
    }

    public sealed class RecentCaller
    {
        public string CallingAe { get; set; }
        public string RemoteHost { get; set; }
        public string LocalAddress { get; set; }
        public DateTimeOffset FirstSeenUtc { get; set; }
        public DateTimeOffset LastSeenUtc { get; set; }
        public int Count { get; set; }

        public RecentCaller Clone()
        {
            return (RecentCaller)MemberwiseClone();
        }
    }

    public sealed class AddressUser
    {
        public const string KindDicom = "dicom";
        public const string KindShare = "share";

        /// <summary>dicom = sent a DICOM association; share = the saved collection server.</summary>
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public DateTimeOffset? LastSeenUtc { get; set; }

        /// <summary>One neutral line for the addresses file and the banner.</summary>
        public string Describe()
        {
            if (Kind == KindShare) return "share " + Detail + " (" + Name + ")";
            return "dicom " + Name + (string.IsNullOrWhiteSpace(Detail) ? string.Empty : " from " + Detail) + (LastSeenUtc.HasValue ? " last " + LastSeenUtc.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) : string.Empty);
        }
    }
}
