using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FellowOakDicom;
using FellowOakDicom.IO.Buffer;
using FellowOakDicom.Network;
using LORVIDEX.Dicom.Worklist;

namespace LORVIDEX.Dicom.QueryRetrieve
{
    /// <summary>One patient that a Patient-level query may answer with: chart number
    /// (<c>0010,0020</c>), name, birth date and sex.</summary>
    public sealed class PatientSearchCandidate
    {
        public string PatientId { get; set; }
        public string PatientName { get; set; }
        public string BirthDate { get; set; }
        public string Sex { get; set; }
    }

    /// <summary>The match keys of one Patient-level request: name and chart number with
    /// "*"/"?" wildcards, birth date as a value or a "-" range, and sex. All given keys
    /// must match.</summary>
    public sealed class PatientSearchKeys
    {
        private PatientSearchKeys() { }

        /// <summary>The chosen name group of the query, trimmed; null when the query named
        /// no constraining name.</summary>
        public string NamePattern { get; private set; }
        /// <summary>The chart-number criterion; null when absent, empty or all wildcard.</summary>
        public string IdPattern { get; private set; }
        /// <summary>The birth-date criterion — a value or a <c>&lt;low&gt;-&lt;high&gt;</c>
        /// range; null when absent, empty or all wildcard.</summary>
        public string BirthDateFilter { get; private set; }
        public string SexFilter { get; private set; }
        /// <summary>The query carries the Issuer of Patient ID key.</summary>
        public bool AsksIssuer { get; private set; }
        /// <summary>The server-side term of the family name component.</summary>
        public string FamilyTerm { get; private set; }
        /// <summary>The server-side term of the given name component.</summary>
        public string GivenTerm { get; private set; }
        /// <summary>The server-side term of the chart number.</summary>
        public string IdTerm { get; private set; }

        public bool HasSearchTerm => FamilyTerm != null || GivenTerm != null || IdTerm != null;

        /// <summary>Which keys the query constrains, for diagnostics.</summary>
        public string Describe()
        {
            var parts = new List<string>();
            if (NamePattern != null)
                parts.Add(FamilyTerm != null && GivenTerm != null ? "name(family+given)"
                    : GivenTerm != null ? "name(given)" : "name(family)");
            if (IdPattern != null) parts.Add("id");
            if (BirthDateFilter != null) parts.Add("birthdate");
            if (SexFilter != null) parts.Add("sex");
            return parts.Count == 0 ? "universal" : string.Join("+", parts);
        }

        /// <summary>The values of every key, for diagnostics.</summary>
        public string DescribeValues()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "name={0} id={1} birthDate={2} sex={3}",
                NamePattern ?? "(any)", IdPattern ?? "(any)",
                BirthDateFilter ?? "(any)", SexFilter ?? "(any)");
        }

        /// <summary>The longest run of a pattern between wildcards and name-component
        /// marks; null when there is none.</summary>
        private static string LongestLiteral(string pattern)
        {
            if (pattern == null) return null;
            var best = string.Empty;
            var run = new StringBuilder();
            foreach (char c in pattern + "*")
            {
                if (c == '*' || c == '?' || c == '^')
                {
                    string r = run.ToString().Trim();
                    if (r.Length > best.Length) best = r;
                    run.Clear();
                    continue;
                }
                run.Append(c);
            }
            return best.Length == 0 ? null : best;
        }

        /// <summary>Reads the request's keys: name, chart number, birth date and sex, plus
        /// whether the issuer is asked, and derives the server-side terms.</summary>
        public static PatientSearchKeys Parse(DicomDataset request)
        {
            var keys = new PatientSearchKeys();
            if (request == null) return keys;

            keys.AsksIssuer = request.Contains(DicomTag.IssuerOfPatientID);

            // A name value may carry several component groups separated by '='; the first
            // constraining one is used.
            keys.NamePattern = ChooseNameGroup(GetString(request, DicomTag.PatientName));
            keys.IdPattern = Constraining(GetString(request, DicomTag.PatientID));
            keys.BirthDateFilter = Constraining(GetString(request, DicomTag.PatientBirthDate));
            keys.SexFilter = Constraining(GetString(request, DicomTag.PatientSex));

            keys.FamilyTerm = keys.NamePattern == null ? null : ServerTerm(keys.NamePattern.Split('^')[0]);
            var given = keys.NamePattern == null ? null : keys.NamePattern.Split('^');
            keys.GivenTerm = given == null || given.Length < 2 ? null : ServerTerm(given[1]);
            keys.IdTerm = ServerTerm(keys.IdPattern);
            return keys;
        }

        /// <summary>True when the candidate has a chart number and meets every given key.</summary>
        public bool Matches(PatientSearchCandidate candidate)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.PatientId)) return false;
            if (NamePattern != null && !MatchesValue(NamePattern, TrimName(candidate.PatientName))) return false;
            if (IdPattern != null && !MatchesValue(IdPattern, candidate.PatientId.Trim())) return false;
            if (SexFilter != null && !MatchesValue(SexFilter, candidate.Sex ?? string.Empty)) return false;
            return BirthDateFilter == null || MatchesDate(BirthDateFilter, candidate.BirthDate);
        }

        /// <summary>The chosen name group of a query value: the first group that still
        /// constrains once its "^" marks are removed; none constraining: null (any name).</summary>
        private static string ChooseNameGroup(string value)
        {
            if (value == null) return null;
            foreach (var group in value.Split('='))
            {
                var pattern = Constraining(group);
                if (pattern != null && Constraining(pattern.Replace("^", string.Empty)) != null)
                    return pattern;
            }
            return null;
        }

        /// <summary>The trimmed pattern of a constraining value; null when the value is
        /// empty or all wildcard ("any").</summary>
        private static string Constraining(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var pattern = value.Trim();
            foreach (var c in pattern)
                if (c != '*') return pattern;
            return null;
        }

        /// <summary>One name component or chart-number value's term for the database: the
        /// trimmed part before the first wildcard, or — when the value starts with a
        /// wildcard or that part is empty — its longest literal run; null when there is none.</summary>
        public static string ServerTerm(string component)
        {
            if (component == null) return null;
            var trimmed = component.Trim();
            int cut = trimmed.IndexOfAny(new[] { '*', '?' });
            if (cut != 0)
            {
                var leading = (cut < 0 ? trimmed : trimmed.Substring(0, cut)).Trim();
                if (leading.Length > 0) return leading;
            }
            return LongestLiteral(trimmed);
        }

        /// <summary>Birth-date matching against an eight-digit "YYYYMMDD": a plain filter
        /// must equal it; a "low-high" range with one side possibly empty is inclusive.</summary>
        public static bool MatchesDate(string filter, string birthDate)
        {
            var value = (birthDate ?? string.Empty).Trim();
            if (value.Length != 8) return false;
            var f = filter.Trim();
            int dash = f.IndexOf('-');
            if (dash < 0) return string.Equals(f, value, StringComparison.Ordinal);
            var low = f.Substring(0, dash).Trim();
            var high = f.Substring(dash + 1).Trim();
            if ((low.Length != 0 && low.Length != 8) || (high.Length != 0 && high.Length != 8)
                || (low.Length == 0 && high.Length == 0)) return false;
            return (low.Length == 0 || string.CompareOrdinal(value, low) >= 0)
                && (high.Length == 0 || string.CompareOrdinal(value, high) <= 0);
        }

        /// <summary>Matching of a pattern against a value: '*' matches any run, '?' any
        /// character; without wildcards the values must be equal. Both sides upper-cased
        /// and trimmed.</summary>
        public static bool MatchesValue(string pattern, string value)
        {
            var p = (pattern ?? string.Empty).Trim().ToUpperInvariant();
            var v = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (p.IndexOf('*') < 0 && p.IndexOf('?') < 0)
                return string.Equals(TrimName(p), TrimName(v), StringComparison.Ordinal);
            // Anchored glob, iterative.
            int pi = 0, vi = 0, star = -1, mark = 0;
            while (vi < v.Length)
            {
                if (pi < p.Length && (p[pi] == '?' || p[pi] == v[vi])) { pi++; vi++; continue; }
                if (pi < p.Length && p[pi] == '*') { star = pi++; mark = vi; continue; }
                if (star >= 0) { pi = star + 1; vi = ++mark; continue; }
                return false;
            }
            while (pi < p.Length && p[pi] == '*') pi++;
            return pi == p.Length;
        }

        /// <summary>A name value trimmed, without trailing "^" marks and spaces.</summary>
        private static string TrimName(string value) => (value ?? string.Empty).Trim().TrimEnd('^', ' ');

        private static string GetString(DicomDataset d, DicomTag tag)
        {
            // A missing or unreadable value reads as absent.
            try { return d.Contains(tag) ? d.GetString(tag) : null; }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Builds and selects the answers of a Patient-level query.</summary>
    public static class PatientSearchReply
    {
        public static DicomDataset Build(DicomDataset request, PatientSearchCandidate candidate,
            string issuer)
        {
            if (candidate == null) throw new ArgumentNullException(nameof(candidate));
            var assigningAuthority = ModalityWorklistReply.ChooseIssuer(request, issuer);
            var dataset = ModalityWorklistReply.NewItem(ModalityWorklistReply.ChooseCharacterSet(request,
                candidate.PatientName, candidate.PatientId, assigningAuthority));
            dataset.Add(DicomTag.QueryRetrieveLevel, "PATIENT");
            dataset.Add(DicomTag.PatientName, candidate.PatientName ?? string.Empty);
            dataset.Add(DicomTag.PatientID, candidate.PatientId.Trim());
            if (assigningAuthority != null)
                dataset.Add(DicomTag.IssuerOfPatientID, assigningAuthority);
            if (Normalize(candidate.BirthDate) != null && request != null
                && request.Contains(DicomTag.PatientBirthDate))
                dataset.Add(DicomTag.PatientBirthDate, candidate.BirthDate.Trim());
            if (Normalize(candidate.Sex) != null && request != null
                && request.Contains(DicomTag.PatientSex))
                dataset.Add(DicomTag.PatientSex, candidate.Sex.Trim());
            ModalityWorklistReply.EchoRequestedKeys(request, dataset);
            return dataset;
        }

        /// <summary>The answers matching the request's keys, in a stable ascending order,
        /// capped at <paramref name="maxResults"/> (200 when not positive). Candidates
        /// without a chart number, and matching candidates whose chart number occurs more
        /// than once, are counted and left out.</summary>
        public static List<PatientSearchCandidate> SelectAnswers(
            IEnumerable<PatientSearchCandidate> candidates, PatientSearchKeys keys,
            int maxResults, out int noChartNumberCount, out int ambiguousChartNumberCount,
            out HashSet<string> ambiguousChartNumbers)
        {
            noChartNumberCount = 0;
            ambiguousChartNumberCount = 0;
            ambiguousChartNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var usable = new List<PatientSearchCandidate>();
            var occurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in candidates ?? new PatientSearchCandidate[0])
            {
                if (c == null) continue;
                if (string.IsNullOrWhiteSpace(c.PatientId))
                {
                    noChartNumberCount++;
                    continue;
                }
                usable.Add(c);
                var id = c.PatientId.Trim();
                occurrences[id] = occurrences.TryGetValue(id, out int n) ? n + 1 : 1;
            }

            var matched = new List<PatientSearchCandidate>();
            foreach (var c in usable)
            {
                if (keys != null && !keys.Matches(c)) continue;
                var id = c.PatientId.Trim();
                if (occurrences[id] > 1)
                {
                    ambiguousChartNumberCount++;
                    ambiguousChartNumbers.Add(id);
                }
                else matched.Add(c);
            }
            matched.Sort(Compare);
            int cap = maxResults > 0 ? maxResults : 200;
            if (matched.Count > cap) matched.RemoveRange(cap, matched.Count - cap);
            return matched;
        }

        /// <summary>The question is a Patient-level query of a Patient Root or Patient/Study
        /// Only find model.</summary>
        public static bool IsPatientLevelSearch(DicomUID sopClass, DicomQueryRetrieveLevel level)
            => level == DicomQueryRetrieveLevel.Patient
                && (sopClass == DicomUID.PatientRootQueryRetrieveInformationModelFind
                || sopClass == DicomUID.PatientStudyOnlyQueryRetrieveInformationModelFindRETIRED);

        /// <summary>True when the local Patient ID is among the office chart numbers
        /// (trimmed, case-insensitive).</summary>
        public static bool HoldsBackLocal(string localPatientId,
            IEnumerable<string> officeChartNumbers)
        {
            if (string.IsNullOrWhiteSpace(localPatientId) || officeChartNumbers == null) return false;
            var local = localPatientId.Trim();
            foreach (var id in officeChartNumbers)
                if (id != null && string.Equals(id.Trim(), local, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>A stable ascending order: name, then chart number, both case-insensitive; a missing name sorts first.</summary>
        public static int Compare(PatientSearchCandidate a, PatientSearchCandidate b)
        {
            int c = string.Compare(a?.PatientName ?? string.Empty, b?.PatientName ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a?.PatientId ?? string.Empty, b?.PatientId ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Acceptance of the C-FIND Extended Negotiation for relational queries.</summary>
    public static class RelationalQueryNegotiation
    {
        /// <summary>The accepted info for a requested Find info: same length, first octet 1
        /// when the request's first octet is 1, otherwise 0, all other octets zero; null
        /// when nothing was requested.</summary>
        public static byte[] AcceptedFindInfo(byte[] requested)
        {
            if (requested == null || requested.Length == 0) return null;
            var accepted = new byte[requested.Length];
            accepted[0] = (byte)(requested[0] == 1 ? 0x01 : 0x00);
            return accepted;
        }

        /// <summary>True when a Find info has the relational-queries octet set.</summary>
        public static bool IsRelational(byte[] info) => info != null && info.Length > 0 && info[0] == 0x01;

        /// <summary>Accepts the requested Find infos of every accepted Find presentation
        /// context per <see cref="AcceptedFindInfo"/> and returns the classes accepted as
        /// relational.</summary>
        public static IReadOnlyList<DicomUID> AcceptRelationalFind(
            DicomAssociation association, Func<DicomUID, bool> isFindSopClass)
        {
            var scoped = new List<DicomUID>();
            if (association == null || association.ExtendedNegotiations == null || isFindSopClass == null)
                return scoped;
            foreach (var negotiation in association.ExtendedNegotiations)
            {
                try
                {
                    if (negotiation == null || negotiation.SopClassUid == null || !isFindSopClass(negotiation.SopClassUid)
                        || !HasAcceptedContext(association, negotiation.SopClassUid)) continue;
                    var accepted = AcceptedFindInfo(ReadBytes(negotiation.RequestedApplicationInfo));
                    if (accepted == null) continue;
                    negotiation.AcceptApplicationInfo(new DicomCFindApplicationInfo(accepted));
                    if (IsRelational(accepted)) scoped.Add(negotiation.SopClassUid);
                }
                catch (Exception)
                {
                    // One odd negotiation item must not void every other acceptance.
                }
            }
            return scoped;
        }

        /// <summary>Offered vs accepted Find Extended-Negotiation octets for the log.</summary>
        public static string Describe(DicomAssociation association, Func<DicomUID, bool> isFindSopClass)
        {
            var parts = new List<string>();
            if (association != null && association.ExtendedNegotiations != null && isFindSopClass != null)
            {
                foreach (var n in association.ExtendedNegotiations)
                {
                    if (n == null || n.SopClassUid == null || !isFindSopClass(n.SopClassUid)) continue;
                    var req = ReadBytes(n.RequestedApplicationInfo);
                    var acc = ReadBytes(n.AcceptedApplicationInfo);
                    parts.Add(n.SopClassUid.UID + "="
                        + (req == null ? "-" : req[0].ToString(CultureInfo.InvariantCulture)) + "/"
                        + (acc == null ? "-" : acc[0].ToString(CultureInfo.InvariantCulture)));
                }
            }
            return parts.Count == 0 ? "(none)" : string.Join(";", parts);
        }

        private static bool HasAcceptedContext(DicomAssociation association, DicomUID sopClass)
        {
            foreach (var pc in association.PresentationContexts)
                if (pc != null && pc.AbstractSyntax == sopClass && pc.Result == DicomPresentationContextResult.Accept) return true;
            return false;
        }

        private static byte[] ReadBytes(DicomServiceApplicationInfo info)
        {
            if (info == null || info.Count <= 0) return null;
            var b = new byte[info.Count];
            for (int i = 1; i <= info.Count; i++) b[i - 1] = info[(byte)i];
            return b;
        }
    }
}
