using System;
using System.Text;

namespace LORVIDEX.Core.Ingest
{
    /// <summary>
    /// The per-device inbox subfolder a file is about to be copied into,
    /// as a folder NAME (never a path or directory). It derives the default
    /// lowercase name from the device's registered human name by normalizing,
    /// and then applies the capture-folder rule: "camera" becomes cam, and
    /// "famarker" becomes fa-marker. A reserved name gets a "-device" suffix.
    /// Null when the name sanitizes to nothing (then copying lands directly in
    /// inbox\ — the convention "Unlisted" files follow).
    /// </summary>
    public static class DeviceInboxFolder
    {
        public static string ForUnlistedDevice(string deviceName)
        {
            if (string.IsNullOrWhiteSpace(deviceName)) return null;
            var builder = new StringBuilder(deviceName.Length);
            bool separatorPending = false;
            foreach (var character in deviceName.Trim())
            {
                var lower = char.ToLowerInvariant(character);
                if ((lower >= 'a' && lower <= 'z') || (lower >= '0' && lower <= '9'))
                {
                    if (separatorPending && builder.Length > 0) builder.Append('-');
                    separatorPending = false;
                    builder.Append(lower);
                }
                else
                {
                    separatorPending = true;
                }
            }
            var name = builder.ToString();
            if (name.Length == 0) return null;
            bool replacing;
            do
            {
                replacing = false;
                foreach (var rule in CaptureTriggers)
                {
                    if (!name.Contains(rule[0])) continue;
                    name = name.Replace(rule[0], rule[1]);
                    replacing = true;
                }
            } while (replacing);
            // Reserved checked after the whole cascade: a device named "Inbox"
            // (+ the appended folder root in the runner) IS inbox\working\, and
            // a collision would wipe in-flight conversion files.
            return Array.IndexOf(Reserved, name) >= 0 ? name + "-device" : name;
        }

        private static readonly string[] Reserved = { "inbox", "working" };
        private static readonly string[][] CaptureTriggers =
        {
            new[] { "camera", "cam" },
            new[] { "famarker", "fa-marker" }
        };
    }
}
