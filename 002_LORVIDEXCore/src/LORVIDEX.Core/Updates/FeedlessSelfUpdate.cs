using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Core.Updates
{
    public static class FeedlessSelfUpdate
    {
        // The one feed the self-signed build reads. Not a setting: every package it names is
        // checked against the installed name and publisher before anything is downloaded.
        public const string FieldFeedUrl =
            "https://updates.example/lorvidex/pilot/latest/LORVIDEX.appinstaller";

        // A package is downloaded only if every file it names sits on the descriptor's host and its
        // file name is a plain asset name. Packages live one directory deeper, so "same folder" is
        // deliberately not a rule.
        private static readonly Regex SafeFileName = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9._-]{0,150}\.(msixbundle|appxbundle|msix|appx)$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static readonly TimeSpan ClickSettle = TimeSpan.FromMinutes(1);

        // Who may be replaced. Only a developer- or enterprise-signed build may be replaced: a Store
        // install already has a way to take the fix, a system package is provisioned for everyone,
        // and an unknown or unsigned identity is never overwritten just because a feed spoke for it.
        public const string Eligible = "on";
        public const string BlockedStoreInstall = "store-install";
        public const string BlockedUnsigned = "unsigned-dev";
        public const string BlockedSystem = "system-package";
        public const string BlockedUnknownSignature = "unknown-signature";

        public const string PlanOtherApp = "other-app";
        public const string PlanOtherPublisher = "other-publisher";
        public const string PlanNotNewer = "not-newer";
        public const string PlanNotHttps = "not-https";
        public const string PlanOtherHost = "other-host";
        public const string PlanBadFileName = "bad-file-name";
        public const string PlanTooManyFiles = "too-many-files";
        public const int MaxDependencies = 8;

        public const string MethodDownloadOnly = "download";

        public const string PlanDidNotLand = "did-not-land";

        public const string PlanPausedToday = "paused-today";

        // A version that fails is tried again, but not forever: failed attempts are capped per
        // version per day, and a version that verifies but does not land has its own cap.
        public const int MaxFailuresPerVersionPerDay = 3;
        public const int MaxLandingFailuresPerVersion = 2;

        public static string EligibilityBlock(string signatureKind)
        {
            switch ((signatureKind ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "developer":
                case "enterprise":
                    return null;
                case "store":
                    return BlockedStoreInstall;
                case "none":
                    return BlockedUnsigned;
                case "system":
                    return BlockedSystem;
                default:
                    return BlockedUnknownSignature;
            }
        }

        // The entire decision about one install. Every reason it refuses returns a full plan with
        // Main null, so the caller has one condition to test and no code path that can install a
        // package that was not named by this machine's own installed identity.
        public static FeedlessUpdatePlan Plan(
            AppInstallerDescriptor descriptor,
            Uri descriptorUri,
            string installedName,
            string installedPublisher,
            Version installedVersion,
            string installedArchitecture,
            IEnumerable<InstalledDependency> installedDependencies)
        {
            var plan = new FeedlessUpdatePlan();
            AppInstallerPackageRef main = descriptor == null ? null : descriptor.Main;
            if (main == null || descriptorUri == null || installedVersion == null)
            {
                return Block(plan, PlanOtherApp, "no main package, descriptor address or installed version");
            }

            plan.TargetVersion = main.Version;

            if (!string.Equals(main.Name, installedName, StringComparison.Ordinal))
            {
                return Block(plan, PlanOtherApp, "feed names " + main.Name + ", this app is " + installedName);
            }
            if (!string.Equals(main.Publisher, (installedPublisher ?? string.Empty).Trim(), StringComparison.Ordinal))
            {
                return Block(
                    plan,
                    PlanOtherPublisher,
                    "feed publisher " + main.Publisher + ", this app's is " + installedPublisher);
            }
            if (main.Version.CompareTo(Normalize(installedVersion)) <= 0)
            {
                return Block(
                    plan,
                    PlanNotNewer,
                    "feed main package " + main.Version + ", installed " + Normalize(installedVersion));
            }

            string fileName;
            string refused = CheckAddress(main.Uri, descriptorUri, out fileName);
            if (refused != null)
            {
                return Block(plan, refused, "main package " + main.Uri);
            }
            plan.Main = new FeedlessDownloadItem
            {
                Name = main.Name,
                Publisher = main.Publisher,
                Version = main.Version,
                Uri = main.Uri,
                FileName = fileName,
                IsMain = true
            };

            var installed = new List<InstalledDependency>(installedDependencies ?? new InstalledDependency[0]);
            var names = new HashSet<string>(new[] { fileName }, StringComparer.OrdinalIgnoreCase);
            int kept = 0;
            foreach (AppInstallerPackageRef candidate in descriptor.Dependencies)
            {
                if (!ArchitectureFits(candidate.ProcessorArchitecture, installedArchitecture))
                {
                    continue;
                }
                kept++;
                if (kept > MaxDependencies)
                {
                    return Block(
                        plan, PlanTooManyFiles,
                        "more than " + MaxDependencies + " dependency packages for " + installedArchitecture);
                }
                if (IsSatisfied(candidate, installed))
                {
                    plan.SatisfiedDependencies.Add(candidate.Name + " " + candidate.Version);
                    continue;
                }
                string depFileName;
                refused = CheckAddress(candidate.Uri, descriptorUri, out depFileName);
                if (refused != null)
                {
                    return Block(plan, refused, "dependency " + candidate.Name + " " + candidate.Uri);
                }
                if (!names.Add(depFileName))
                {
                    return Block(plan, PlanBadFileName, "two packages share the file name " + depFileName);
                }
                plan.Dependencies.Add(new FeedlessDownloadItem
                {
                    Name = candidate.Name,
                    Publisher = candidate.Publisher,
                    Version = candidate.Version,
                    Uri = candidate.Uri,
                    FileName = depFileName
                });
            }
            return plan;
        }

        // Whether a refresh may try Windows' own feed install. Not when the method is overridden to
        // download-only, and not for a target version the feed install has already refused; with
        // no known target version it is always tried.
        public static bool ShouldTryWindowsFeedInstall(
            string methodOverride,
            string refusedFeedVersion,
            Version targetVersion)
        {
            if (string.Equals((methodOverride ?? string.Empty).Trim(), MethodDownloadOnly, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (targetVersion == null)
            {
                return true;
            }
            Version refused;
            return !AppInstallerFeed.TryParseFourPart(refusedFeedVersion, out refused)
                || !refused.Equals(targetVersion);
        }

        // The per-version failure record: "<version>|<local yyyy-MM-dd>|<attempts>".
        public static int FailuresToday(string record, Version targetVersion, DateTime localDate)
        {
            if (string.IsNullOrWhiteSpace(record) || targetVersion == null)
            {
                return 0;
            }
            string[] parts = record.Split('|');
            Version recorded;
            int count;
            if (parts.Length != 3
                || !AppInstallerFeed.TryParseFourPart(parts[0], out recorded)
                || !recorded.Equals(targetVersion))
            {
                return 0;
            }
            string day = localDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (!string.Equals(parts[1], day, StringComparison.Ordinal))
            {
                return 0;
            }
            if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out count))
            {
                return 0;
            }
            return count;
        }

        public static string RecordFailure(string record, Version targetVersion, DateTime localDate)
        {
            int count = FailuresToday(record, targetVersion, localDate) + 1;
            return targetVersion + "|" + localDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|"
                + count.ToString(CultureInfo.InvariantCulture);
        }

        // The bytes-in-flight gate, and nothing else: DICOM receives, an upload session, an ingest
        // pass, a productive ingest in the last minute, and a trial upload batch draining. No
        // apply window, snooze or user-activity check here.
        public static ScheduledUpdateBlockReason BytesInFlightBlocker(
            DateTimeOffset utcNow,
            ScheduledUpdateIdleSignals signals)
        {
            if (signals == null)
            {
                return ScheduledUpdateBlockReason.IngestPassActive;
            }
            if (signals.DicomReceivesInFlight > 0)
            {
                return ScheduledUpdateBlockReason.DicomReceiveInFlight;
            }
            if (ScheduledUpdatePolicy.IsUploadInFlightBlocking(
                    utcNow,
                    signals.UploadsInFlight,
                    signals.NewestUploadProgressUtc,
                    signals.NewestUploadStartedUtc))
            {
                return ScheduledUpdateBlockReason.UploadInFlight;
            }
            if (signals.IngestPassActive
                && signals.LastProductiveIngestUtc != DateTimeOffset.MinValue
                && utcNow - signals.LastProductiveIngestUtc < ScheduledUpdatePolicy.IngestQuietThreshold)
            {
                return ScheduledUpdateBlockReason.IngestPassActive;
            }
            if (signals.LastProductiveIngestUtc != DateTimeOffset.MinValue
                && utcNow - signals.LastProductiveIngestUtc < ClickSettle)
            {
                return ScheduledUpdateBlockReason.IngestRecentlyActive;
            }
            if (signals.TrialDrainInFlight)
            {
                return ScheduledUpdateBlockReason.TrialDrainInFlight;
            }
            return ScheduledUpdateBlockReason.None;
        }

        // The identity *inside* the file, read so it can be compared before anything is replaced.
        // For a bundle it comes from AppxMetadata/AppxBundleManifest.xml, for a single package from
        // AppxManifest.xml; isBundle says which shape was read. The manifest is untrusted input, so
        // DTD processing is prohibited and no resolver is used.
        public static bool TryReadPackageIdentity(
            Stream packageZip,
            out AppInstallerPackageRef identity,
            out bool isBundle,
            out string error)
        {
            identity = null;
            isBundle = false;
            error = null;
            try
            {
                using (var zip = new ZipArchive(packageZip, ZipArchiveMode.Read, true))
                {
                    ZipArchiveEntry entry = zip.GetEntry("AppxMetadata/AppxBundleManifest.xml");
                    isBundle = entry != null;
                    if (entry == null)
                    {
                        entry = zip.GetEntry("AppxManifest.xml");
                    }
                    if (entry == null)
                    {
                        error = "no AppxBundleManifest.xml or AppxManifest.xml in the file";
                        return false;
                    }
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    XElement root;
                    using (Stream zipped = entry.Open())
                        using (XmlReader reader = XmlReader.Create(zipped, settings))
                        {
                            root = XDocument.Load(reader).Root;
                        }
                    // Local names throughout: Identity's namespace differs between the bundle and
                    // the package manifest schemas.
                    XElement identityElement = null;
                    foreach (XElement child in root.Elements())
                    {
                        if (child.Name.LocalName == "Identity")
                        {
                            identityElement = child;
                            break;
                        }
                    }
                    Version version;
                    if (identityElement == null
                        || !AppInstallerFeed.TryParseFourPart((string)identityElement.Attribute("Version"), out version))
                    {
                        error = "the manifest has no Identity with a four-part Version";
                        return false;
                    }
                    identity = new AppInstallerPackageRef
                    {
                        Name = ((string)identityElement.Attribute("Name") ?? string.Empty).Trim(),
                        Publisher = ((string)identityElement.Attribute("Publisher") ?? string.Empty).Trim(),
                        Version = version,
                        ProcessorArchitecture = (string)identityElement.Attribute("ProcessorArchitecture")
                    };
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        // Null when the file is what the feed promised, otherwise why it is not.
        public static string IdentityMismatch(
            FeedlessDownloadItem expected,
            AppInstallerPackageRef found,
            bool foundIsBundle)
        {
            if (expected == null || found == null)
            {
                return "nothing to compare";
            }
            // Name and publisher are compared exactly (ordinal): a file that differs in case, or
            // pads with whitespace, is not this application's update.
            if (!string.Equals(found.Name, expected.Name, StringComparison.Ordinal))
            {
                return "the file is " + found.Name + ", the feed promised " + expected.Name;
            }
            if (!string.Equals(found.Publisher, expected.Publisher, StringComparison.Ordinal))
            {
                return "the file's publisher is " + found.Publisher + ", the feed promised " + expected.Publisher;
            }
            // The exact four-part version, whenever the feed named one.
            if (expected.Version != null && !found.Version.Equals(expected.Version))
            {
                return "the file is version " + found.Version + ", the feed promised " + expected.Version;
            }
            if (expected.IsMain && !foundIsBundle
                && expected.FileName != null
                && expected.FileName.EndsWith("bundle", StringComparison.OrdinalIgnoreCase))
            {
                return "the feed promised a bundle and the file is a single package";
            }
            return null;
        }

        // The second per-version record, for a version that failed to land despite verifying:
        // "<version>|<landingFailureCount>".
        public static int LandingFailures(string record, Version targetVersion)
        {
            if (string.IsNullOrWhiteSpace(record) || targetVersion == null)
            {
                return 0;
            }
            string[] parts = record.Split('|');
            Version recorded;
            int count;
            if (parts.Length != 2
                || !AppInstallerFeed.TryParseFourPart(parts[0], out recorded)
                || !recorded.Equals(targetVersion)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out count))
            {
                return 0;
            }
            return count;
        }

        public static string RecordLandingFailure(string record, Version targetVersion)
        {
            int count = LandingFailures(record, targetVersion) + 1;
            return targetVersion + "|" + count.ToString(CultureInfo.InvariantCulture);
        }

        // Complete only when a positive length was announced and exactly that many bytes arrived.
        public static bool IsCompleteDownload(long? expectedLength, long actualLength)
        {
            return expectedLength.HasValue && expectedLength.Value > 0 && actualLength == expectedLength.Value;
        }

        // The local file name is the URI's last path segment, unescaped; it must match the plain
        // asset-name pattern and contain no "..".
        public static bool TryMakeLocalFileName(Uri uri, out string fileName)
        {
            fileName = null;
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }
            string path = uri.AbsolutePath ?? string.Empty;
            int slash = path.LastIndexOf('/');
            string raw = slash < 0 ? path : path.Substring(slash + 1);
            string leaf = Uri.UnescapeDataString(raw);
            if (!SafeFileName.IsMatch(leaf) || leaf.Contains(".."))
            {
                return false;
            }
            fileName = leaf;
            return true;
        }

        private static string CheckAddress(Uri packageUri, Uri descriptorUri, out string fileName)
        {
            fileName = null;
            if (packageUri == null || !string.Equals(packageUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                return PlanNotHttps;
            }
            if (!string.Equals(packageUri.Host, descriptorUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return PlanOtherHost;
            }
            if (!TryMakeLocalFileName(packageUri, out fileName))
            {
                return PlanBadFileName;
            }
            return null;
        }

        private static bool ArchitectureFits(string listed, string installed)
        {
            // A neutral package fits every architecture.
            if (string.IsNullOrWhiteSpace(listed) || string.Equals(listed, "neutral", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals(listed.Trim(), (installed ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSatisfied(AppInstallerPackageRef dependency, List<InstalledDependency> installed)
        {
            foreach (InstalledDependency info in installed)
            {
                if (info == null || info.Version == null)
                {
                    continue;
                }
                // Names ordinal like every other identity comparison here.
                if (!string.Equals(info.Name, dependency.Name, StringComparison.Ordinal))
                {
                    continue;
                }
                // Normalized like TargetVersion: an installed version with an unset (-1) component
                // would otherwise compare lower than the same feed version.
                if (Normalize(info.Version).CompareTo(dependency.Version) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        private static FeedlessUpdatePlan Block(FeedlessUpdatePlan plan, string reason, string detail)
        {
            plan.BlockReason = reason;
            plan.Detail = detail;
            plan.Main = null;
            plan.Dependencies.Clear();
            return plan;
        }

        // An unset Build or Revision is -1 and the four-part constructor refuses negatives, so
        // every component is clamped to zero.
        private static Version Normalize(Version value)
        {
            return new Version(
                Math.Max(0, value.Major),
                Math.Max(0, value.Minor),
                Math.Max(0, value.Build),
                Math.Max(0, value.Revision));
        }

        // The HResult as "0x" and eight hex digits, e.g. 0x80070005.
        public static string FormatHResult(int hresult)
        {
            return "0x" + hresult.ToString("X8", CultureInfo.InvariantCulture);
        }
    }
}
