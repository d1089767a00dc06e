/*
 * Keeps per-source device interpretation profiles and per-source learning state as two JSON lists,
 * read and written through ConfigService getter and setter pairs. Each public method takes the
 * Sync lock, deserializes the whole list, works on it and, when it changes something, serializes
 * the whole list back. Entries match by normalized source key compared case-insensitively, and
 * every returned object is a copy. Learning state records swapped-name patient matches; accepting
 * the suggestion sets Swapped name order on the source's profile and deletes its learning entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORVIDEX.Core.Ingest;
using AlbeRo.Entities;
using Newtonsoft.Json;

namespace AlbeRo.Classes
{
    public static class DeviceInterpretationProfileService
    {
        /// <summary>
        /// One lock shared by both lists, so a read-modify-write through this class cannot
        /// interleave with another call to it in the same process.
        /// </summary>
        private static readonly object Sync = new object();

        #region Profiles

        public static IReadOnlyList<DeviceInterpretationProfile> GetProfiles()
        {
            lock (Sync)
            {
                // ReadProfiles turns a deserialization failure into an empty list, so a corrupt
                // store reads here as no profiles.
                return ReadProfiles().Select(CloneProfile).ToList();
            }
        }

        /// <summary>
        /// Keys are tried in the order given, and the first key that matches any stored profile
        /// wins. A key that normalizes to empty is skipped, so ("", "abc") looks up only "abc".
        /// </summary>
        public static DeviceInterpretationProfile TryGetProfile(params string[] sourceKeys)
        {
            if (sourceKeys == null)
            {
                return null;
            }

            lock (Sync)
            {
                var profiles = ReadProfiles();
                foreach (var candidateKey in sourceKeys)
                {
                    var normalized = DeviceInterpretationProfileRules.NormalizeSourceKey(candidateKey);
                    if (normalized.Length == 0)
                    {
                        continue;
                    }

                    // If two stored entries share a normalized key, the earlier one in list order
                    // is returned.
                    var profile = profiles.FirstOrDefault(candidate => string.Equals(
                        DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                        normalized,
                        StringComparison.OrdinalIgnoreCase));
                    if (profile != null)
                    {
                        return CloneProfile(profile);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Lookup order is subfolder, then id, then name. An empty Guid is passed as null rather
        /// than as its text.
        /// </summary>
        public static DeviceInterpretationProfile TryGetProfileForDevice(Device device)
        {
            return device == null
                ? null
                : TryGetProfile(device.SubfolderName, device.Id == Guid.Empty ? null : device.Id.ToString(), device.Name);
        }

        public static bool AnyProfileAlwaysPushesUnassigned()
        {
            lock (Sync)
            {
                // Null entries in the stored list are skipped instead of throwing.
                return ReadProfiles().Any(profile => profile != null
                    && profile.UnassignedWebPush == LORVIDEX.Core.Ingest.UnassignedWebPush.Always);
            }
        }

        /// <summary>
        /// Throws before taking the lock when the key normalizes to empty. Otherwise it replaces
        /// every stored entry with the same normalized key, which leaves one entry per key.
        /// </summary>
        public static void UpsertProfile(DeviceInterpretationProfile profile)
        {
            var sourceKey = DeviceInterpretationProfileRules.NormalizeSourceKey(profile?.SourceKey);
            if (sourceKey.Length == 0)
            {
                throw new ArgumentException("A device interpretation profile requires a source key.", nameof(profile));
            }

            lock (Sync)
            {
                // Uses the throwing reader, so a store that fails to deserialize raises an error
                // instead of being overwritten by a list holding only this profile.
                var profiles = ReadProfilesForUpdate();
                profiles.RemoveAll(candidate => string.Equals(
                    DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                    sourceKey,
                    StringComparison.OrdinalIgnoreCase));
                // A copy is stored, so later edits to the caller's object do not reach the saved
                // list. Its key is replaced with the normalized form.
                var normalized = CloneProfile(profile);
                normalized.SourceKey = sourceKey;
                profiles.Add(normalized);
                WriteProfiles(profiles);
            }
        }

        public static bool RemoveProfile(string sourceKey)
        {
            var normalized = DeviceInterpretationProfileRules.NormalizeSourceKey(sourceKey);
            lock (Sync)
            {
                // Like UpsertProfile, a store that fails to deserialize makes this throw instead
                // of reporting false.
                var profiles = ReadProfilesForUpdate();
                var removed = profiles.RemoveAll(candidate => string.Equals(
                    DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                    normalized,
                    StringComparison.OrdinalIgnoreCase));
                // The store is rewritten only when at least one entry matched, and true means
                // something was removed.
                if (removed > 0)
                {
                    WriteProfiles(profiles);
                }
                return removed > 0;
            }
        }

        #endregion

        #region Learning state

        /// <summary>
        /// Finds the existing state for the key, which may be null.
        /// DeviceInterpretationProfileRules.RecordMatch computes the next state from whether the
        /// match tier counts as a swapped-name tier. That state replaces the old one and the list
        /// is saved. Returns null without touching the store when the key normalizes to empty.
        /// </summary>
        public static DeviceProfileLearningState RecordPatientMatch(string sourceKey, string matchTier)
        {
            var normalized = DeviceInterpretationProfileRules.NormalizeSourceKey(sourceKey);
            if (normalized.Length == 0)
            {
                return null;
            }

            lock (Sync)
            {
                var states = ReadLearningStates();
                var current = states.FirstOrDefault(candidate => string.Equals(
                    DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                    normalized,
                    StringComparison.OrdinalIgnoreCase));
                var next = DeviceInterpretationProfileRules.RecordMatch(
                    current,
                    normalized,
                    DeviceInterpretationProfileRules.IsSwappedNameMatchTier(matchTier));
                ReplaceLearningState(states, next);
                WriteLearningStates(states);
                // Returns a copy, so callers cannot change the instance that was just added to the
                // list.
                return CloneState(next);
            }
        }

        /// <summary>
        /// Returns null unless a matching entry has SuggestionVisible set. A hidden or dismissed
        /// suggestion therefore looks the same as having no state.
        /// </summary>
        public static DeviceProfileLearningState GetSuggestion(string sourceKey)
        {
            var normalized = DeviceInterpretationProfileRules.NormalizeSourceKey(sourceKey);
            lock (Sync)
            {
                var states = ReadLearningStates();
                return CloneState(states.FirstOrDefault(candidate => candidate.SuggestionVisible
                    && string.Equals(
                        DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                        normalized,
                        StringComparison.OrdinalIgnoreCase)));
            }
        }

        public static void DismissSuggestion(string sourceKey)
        {
            var normalized = DeviceInterpretationProfileRules.NormalizeSourceKey(sourceKey);
            lock (Sync)
            {
                var states = ReadLearningStates();
                var current = states.FirstOrDefault(candidate => string.Equals(
                    DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                    normalized,
                    StringComparison.OrdinalIgnoreCase));
                // When no state exists yet, a fresh one with the normalized key is created, so a
                // dismissal is stored even before any match has been recorded.
                var next = DeviceInterpretationProfileRules.DismissSuggestion(current
                    ?? new DeviceProfileLearningState { SourceKey = normalized });
                ReplaceLearningState(states, next);
                WriteLearningStates(states);
            }
        }

        public static DeviceInterpretationProfile AcceptSwappedSuggestion(string sourceKey)
        {
            var normalized = DeviceInterpretationProfileRules.NormalizeSourceKey(sourceKey);
            // TryGetProfile returns a copy, so setting NameOrder changes nothing stored until
            // UpsertProfile writes it.
            var profile = TryGetProfile(normalized) ?? new DeviceInterpretationProfile { SourceKey = normalized };
            profile.NameOrder = DeviceNameOrder.Swapped;
            UpsertProfile(profile);

            // Deleting the learning entry means a later RecordPatientMatch for this key starts
            // from no state.
            lock (Sync)
            {
                var states = ReadLearningStates();
                states.RemoveAll(candidate => string.Equals(
                    DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                    normalized,
                    StringComparison.OrdinalIgnoreCase));
                WriteLearningStates(states);
            }

            return CloneProfile(profile);
        }

        public static bool ShouldRouteToReviewQueue(params string[] sourceKeys)
        {
            // Uses the same key order as TryGetProfile. When no profile matches, null is handed to
            // the rules method.
            return DeviceInterpretationProfileRules.ShouldRouteToReviewQueue(TryGetProfile(sourceKeys));
        }

        #endregion

        #region Persistence

        /// <summary>
        /// Swallows any exception from reading or parsing, for the read-only paths only.
        /// </summary>
        private static List<DeviceInterpretationProfile> ReadProfiles()
        {
            try
            {
                return ReadProfilesForUpdate();
            }
            catch
            {
                return new List<DeviceInterpretationProfile>();
            }
        }

        /// <summary>
        /// Throws on malformed JSON. A JSON "null" document deserializes to null and becomes an
        /// empty list.
        /// </summary>
        private static List<DeviceInterpretationProfile> ReadProfilesForUpdate()
        {
            return JsonConvert.DeserializeObject<List<DeviceInterpretationProfile>>(
                ConfigService.GetDeviceInterpretationProfilesJson()) ?? new List<DeviceInterpretationProfile>();
        }

        private static void WriteProfiles(IEnumerable<DeviceInterpretationProfile> profiles)
        {
            ConfigService.SetDeviceInterpretationProfilesJson(JsonConvert.SerializeObject(profiles));
        }

        /// <summary>
        /// Learning state has no throwing reader. A corrupt store reads as empty, and the next
        /// record or dismiss call replaces it with only the new entry.
        /// </summary>
        private static List<DeviceProfileLearningState> ReadLearningStates()
        {
            try
            {
                return JsonConvert.DeserializeObject<List<DeviceProfileLearningState>>(
                    ConfigService.GetDeviceProfileLearningStateJson()) ?? new List<DeviceProfileLearningState>();
            }
            catch
            {
                return new List<DeviceProfileLearningState>();
            }
        }

        private static void WriteLearningStates(IEnumerable<DeviceProfileLearningState> states)
        {
            ConfigService.SetDeviceProfileLearningStateJson(JsonConvert.SerializeObject(states));
        }

        /// <summary>
        /// Removes all entries with the new state's normalized key before appending, which keeps
        /// one entry per key. The new entry goes to the end of the list.
        /// </summary>
        private static void ReplaceLearningState(List<DeviceProfileLearningState> states, DeviceProfileLearningState next)
        {
            var normalized = DeviceInterpretationProfileRules.NormalizeSourceKey(next?.SourceKey);
            states.RemoveAll(candidate => string.Equals(
                DeviceInterpretationProfileRules.NormalizeSourceKey(candidate?.SourceKey),
                normalized,
                StringComparison.OrdinalIgnoreCase));
            states.Add(next);
        }

        private static DeviceInterpretationProfile CloneProfile(DeviceInterpretationProfile profile)
        {
            // Copies the filename template deeply: its position map gets a new dictionary, and a
            // null map becomes an empty one in the copy.
            return profile == null ? null : new DeviceInterpretationProfile
            {
                SourceKey = profile.SourceKey,
                NameOrder = profile.NameOrder,
                IdDomainLabel = profile.IdDomainLabel,
                DobPolicy = profile.DobPolicy,
                FilenameTemplate = profile.FilenameTemplate == null ? null : new DeviceFilenameTemplate
                {
                    Delimiter = profile.FilenameTemplate.Delimiter,
                    PositionToField = profile.FilenameTemplate.PositionToField == null
                        ? new Dictionary<int, string>()
                        : new Dictionary<int, string>(profile.FilenameTemplate.PositionToField),
                },
                NoPatientBehavior = profile.NoPatientBehavior,
                NoPatientBehaviorSetByUser = profile.NoPatientBehaviorSetByUser,
                UnassignedWebPush = profile.UnassignedWebPush,
            };
        }

        private static DeviceProfileLearningState CloneState(DeviceProfileLearningState state)
        {
            // Copies all four state fields.
            return state == null ? null : new DeviceProfileLearningState
            {
                SourceKey = state.SourceKey,
                ConsecutiveSwappedMatches = state.ConsecutiveSwappedMatches,
                SuggestionDismissed = state.SuggestionDismissed,
                SuggestionVisible = state.SuggestionVisible,
            };
        }

        #endregion
    }
}
