/*
 * Keeps small client-side preferences in the app's local settings store: a default device for each
 * user, an unassigned-photography flag and a drive letter for each device GUID, and one global
 * share-user value. Each setting's key comes from a helper that adds the user id or GUID to a
 * fixed prefix, and the getter and setter for that setting both use it. A blank user id or an
 * empty GUID makes setters do nothing and getters return null or false. All values are stored as
 * strings.
 */
using System;
using Windows.Storage;

namespace AlbeRo.Classes
{
    /// <summary>
    /// Per-desktop / per-identity UI defaults (not synced to mobile or cloud).
    /// </summary>
    public static partial class UserSettingsHelper
    {
        public const string DeviceShareUserKey = "DeviceShareUser";

        public static string GetDefaultDeviceKey(string userId)
        {
            // Keys are built by concatenation, so user "42" maps to "DefaultDevice_42"; changing
            // the prefix would hide values already stored under the old key.
            return "DefaultDevice_" + userId;
        }

        public static void SetDefaultDevice(string userId, string deviceId)
        {
            // A blank user or device id is ignored, so an existing default stays in place rather
            // than being cleared.
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(deviceId))
                return;
            ApplicationData.Current.LocalSettings.Values[GetDefaultDeviceKey(userId)] = deviceId;
        }

        public static string GetDefaultDevice(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
                return null;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(GetDefaultDeviceKey(userId), out var v))
                return v?.ToString();
            return null;
        }

        public static string GetDeviceAllowUnassignedPhotographyKey(Guid deviceId)
        {
            return $"DeviceAllowUnassignedPhotography_{deviceId}";
        }

        public static bool GetDeviceAllowUnassignedPhotography(Guid deviceId)
        {
            if (deviceId == Guid.Empty)
                return false;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(GetDeviceAllowUnassignedPhotographyKey(deviceId), out var v))
                return v?.ToString() == "true";
            return false;
        }

        public static void SetDeviceAllowUnassignedPhotography(Guid deviceId, bool allowed)
        {
            if (deviceId == Guid.Empty)
                return;
            // Written as the string "true" or "false" to match the string comparison in the
            // getter.
            ApplicationData.Current.LocalSettings.Values[GetDeviceAllowUnassignedPhotographyKey(deviceId)] =
                allowed ? "true" : "false";
        }

        /// <summary>Not synced with API (client-only).</summary>
        public static string GetDeviceDriveLetterKey(Guid deviceId)
        {
            return $"DeviceDriveLetterTyped_{deviceId}";
        }

        public static string GetDeviceDriveLetter(Guid deviceId)
        {
            if (deviceId == Guid.Empty)
                return null;
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(GetDeviceDriveLetterKey(deviceId), out var v))
            {
                var s = v?.ToString();
                // A whitespace-only stored value is reported as absent.
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }

            return null;
        }

        public static void SetDeviceDriveLetter(Guid deviceId, string letter)
        {
            if (deviceId == Guid.Empty)
                return;
            var lv = ApplicationData.Current.LocalSettings;
            // A blank letter deletes the key instead of storing an empty value, so the getter then
            // returns null.
            if (string.IsNullOrWhiteSpace(letter))
                lv.Values.Remove(GetDeviceDriveLetterKey(deviceId));
            else
                lv.Values[GetDeviceDriveLetterKey(deviceId)] = letter;
        }

        /// <summary>Local desktop preference only (not synced to API).</summary>
        public static string GetDeviceShareUser()
        {
            if (ApplicationData.Current.LocalSettings.Values.TryGetValue(DeviceShareUserKey, out var v))
                return v?.ToString() ?? string.Empty;
            return string.Empty;
        }

        public static void SetDeviceShareUser(string user)
        {
            var lv = ApplicationData.Current.LocalSettings;
            // Null becomes empty and surrounding whitespace is trimmed, so "  bob " is stored as
            // "bob"; an empty result removes the key.
            string x = (user ?? string.Empty).Trim();
            if (x.Length == 0)
                lv.Values.Remove(DeviceShareUserKey);
            else
                lv.Values[DeviceShareUserKey] = x;
        }
    }
}
