using System;
using System.Collections.Generic;
using System.Globalization;
using LORVIDEX.Core.OptosAdvance;

namespace LORVIDEX.Core.EyeSuite.Connector
{
    /// <summary>
    /// Decides when the table row's personCloud hint is dropped from the extractor input and
    /// asked again. Pure session state - no I/O - so the rules stay testable without the form.
    ///
    /// - Once per patient per pass, on the first send route to start, a patient not found is
    ///   re-checked; a new pass id buys a fresh look.
    ///
    /// - Rows handed over before their person's first save landed wait for that save; the
    ///   first landed save ends the tail for that person.
    /// </summary>
    public sealed class EyeSuiteCloudRefreshTracker
    {
        /// <summary>
        /// Bound for all three collections: growth must never be unbounded. Clearing on
        /// overflow is self-healing - a forgotten person may be re-checked once more.
        /// </summary>
        public const int MaxRemembered = 5000;

        readonly Dictionary<string, int> mDroppedInPass = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly Dictionary<string, string> mAwaitingFirstSave = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> mFirstSaveLanded = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// One normalised key per patient for the whole tracker: uppercased Last|First|DOB
        /// (yyyyMMdd), null when either name is blank.
        /// </summary>
        public static string PersonKeyOf(string lastName, string firstName, DateTime? dateOfBirth)
        {
            if (string.IsNullOrWhiteSpace(lastName) || string.IsNullOrWhiteSpace(firstName)) return null;
            return (lastName.Trim() + "|" + firstName.Trim() + "|"
                + (dateOfBirth.HasValue ? dateOfBirth.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty)).ToUpperInvariant();
        }

        /// <summary>
        /// A send route is starting with this row's reply in hand. Returns whether the caller
        /// should drop personCloud from the extractor input and force a re-check, and arms the
        /// first-save tail for any looked-up answer. Only PatientNotFound re-checks, once per
        /// patient per pass.
        /// </summary>
        public bool OnHandedOver(string printoutKey, string personKey, OptosAdvanceCloudPresence? gateAnswer, int passId)
        {
            if (!LookedUp(gateAnswer) || string.IsNullOrEmpty(personKey) || string.IsNullOrEmpty(printoutKey)) return false;
            Trim();
            if (!mFirstSaveLanded.Contains(personKey)) mAwaitingFirstSave[printoutKey] = personKey;
            if (gateAnswer != OptosAdvanceCloudPresence.PatientNotFound) return false;
            if (mDroppedInPass.TryGetValue(personKey, out int seenInPass) && seenInPass == passId) return false;
            mDroppedInPass[personKey] = passId;
            return true;
        }

        /// <summary>
        /// A new save landed. The first one for this row's person ends the tail: returns that
        /// person's key so the caller can withdraw any re-check it still holds; otherwise null.
        /// </summary>
        public string OnSaveLanded(string printoutKey)
        {
            if (string.IsNullOrEmpty(printoutKey) || !mAwaitingFirstSave.TryGetValue(printoutKey, out string personKey)) return null;
            mAwaitingFirstSave.Remove(printoutKey);
            return mFirstSaveLanded.Add(personKey) ? personKey : null;
        }

        /// <summary>
        /// Whether the gate gave an answer: patient not found, present or absent.
        /// </summary>
        public static bool LookedUp(OptosAdvanceCloudPresence? gateAnswer)
        {
            return gateAnswer == OptosAdvanceCloudPresence.PatientNotFound
                || gateAnswer == OptosAdvanceCloudPresence.Present
                || gateAnswer == OptosAdvanceCloudPresence.Absent;
        }

        /// <summary>Rows still waiting for their person's first save.</summary>
        public int AwaitingFirstSave { get { return mAwaitingFirstSave.Count; } }

        void Trim()
        {
            if (mDroppedInPass.Count >= MaxRemembered) mDroppedInPass.Clear();
            if (mAwaitingFirstSave.Count >= MaxRemembered) mAwaitingFirstSave.Clear();
            if (mFirstSaveLanded.Count >= MaxRemembered) mFirstSaveLanded.Clear();
        }
    }
}
