using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIDEX.Core.Auth
{
    /// <summary>
    /// What a platform should do about a stored location key.
    /// </summary>
    public enum LocationRestoreKeyAction
    {
        /// <summary>Set this key to the value in hand.</summary>
        Write,
        /// <summary>Clear this key.</summary>
        Erase,
        /// <summary>Leave this key exactly as it is.</summary>
        Skip,
        /// <summary>Clear the remembered location.</summary>
        ForgetLocation
    }

    /// <summary>
    /// The decided restoration for one remembered location, with the key action and where the value came from,
    /// so the choice can be logged.
    /// </summary>
    public sealed class LocationRestoreFallback
    {
        public LocationRestoreFallback(string locationId, LocationRestoreKeyAction keyAction, string source)
        {
            LocationId = locationId;
            KeyAction = keyAction;
            Source = source;
        }

        public string LocationId { get; }

        /// <summary>How to treat the stored key.</summary>
        public LocationRestoreKeyAction KeyAction { get; }

        /// <summary>"claim", "session" or "none" - whether a valid office was found and where it came from.</summary>
        public string Source { get; }
    }

    /// <summary>
    /// Pure policy for restoring an agent's remembered location, so a location saved for one user is never
    /// honoured for another user on the same machine.
    /// </summary>
    public static class LocationRestoreRules
    {
        /// <summary>Trim surrounding whitespace; empty and null both mean "no user". Case is preserved.</summary>
        public static string NormalizeUser(string user)
        {
            return string.IsNullOrWhiteSpace(user) ? string.Empty : user.Trim();
        }

        /// <summary>
        /// Ordinal case-insensitive equality for account identity; an empty user never matches.
        /// </summary>
        public static bool SameUser(string storedUser, string currentUser)
        {
            string stored = NormalizeUser(storedUser);
            string current = NormalizeUser(currentUser);
            return stored.Length > 0 && current.Length > 0 &&
                   string.Equals(stored, current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whole-location decision. When neither a location nor a user is stored, there is nothing to guard:
        /// the outcome is NothingStored, or NoSignedInUser when nobody is signed in.
        /// </summary>
        public static LocationRestoreOutcome Decide(string storedLocationId, string storedUser, string currentUser)
        {
            bool hasStoredState = !string.IsNullOrWhiteSpace(storedLocationId) || NormalizeUser(storedUser).Length > 0;
            if (!hasStoredState)
                return NormalizeUser(currentUser).Length > 0 ? LocationRestoreOutcome.NothingStored
                                                             : LocationRestoreOutcome.NoSignedInUser;
            return Decide(storedUser, currentUser);
        }

        /// <summary>
        /// The decision for one recorded user against the signed-in user. A record with no user is a mismatch.
        /// </summary>
        public static LocationRestoreOutcome Decide(string storedUser, string currentUser)
        {
            if (NormalizeUser(currentUser).Length == 0)
                return LocationRestoreOutcome.NoSignedInUser;
            if (!SameUser(storedUser, currentUser))
                return LocationRestoreOutcome.Mismatch;
            return LocationRestoreOutcome.Honour;
        }

        /// <summary>
        /// What to do when the remembered location cannot be honoured: use the claim when it is one of the user's
        /// offices, else the session's office, else forget the location.
        /// </summary>
        /// <param name="claimLocationId">The remembered location's id.</param>
        /// <param name="sessionLocationId">The signed-in user's office id.</param>
        /// <param name="knownOfficeIds">Offices this client knows the user may use. Null = no office cache: any
        /// non-empty id is accepted.</param>
        public static LocationRestoreFallback ResolveMismatch(string claimLocationId, string sessionLocationId,
                                                              IEnumerable<string> knownOfficeIds)
        {
            string claim = Clean(claimLocationId);
            string session = Clean(sessionLocationId);
            List<string> known = knownOfficeIds == null ? null
                : knownOfficeIds.Select(Clean).Where(id => id.Length > 0).ToList();

            string matched;
            if (TryMatchOffice(claim, known, out matched))
                return new LocationRestoreFallback(matched, LocationRestoreKeyAction.Write, "claim");
            if (TryMatchOffice(session, known, out matched))
                return new LocationRestoreFallback(matched, LocationRestoreKeyAction.Write, "session");
            return new LocationRestoreFallback(sessionLocationId, LocationRestoreKeyAction.ForgetLocation, "none");
        }

        static bool TryMatchOffice(string locationId, List<string> known, out string matched)
        {
            matched = null;
            if (locationId.Length == 0) return false;
            if (known == null) { matched = locationId; return true; }   // no cache: accept the id as it is
            matched = known.FirstOrDefault(id => string.Equals(id, locationId, StringComparison.OrdinalIgnoreCase));
            return matched != null;
        }

        static string Clean(string value) { return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim(); }
    }
}
