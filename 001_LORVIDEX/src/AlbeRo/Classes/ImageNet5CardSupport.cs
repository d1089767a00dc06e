using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;

namespace AlbeRo.Classes
{
    public sealed partial class ImageNet5ConnectionSettings
    {
        /// <summary>What is still missing before a connection can be tried; null once it can.</summary>
        public string Error
        {
            get
            {
                if (Server.Length == 0)
                    return "Enter the SQL Server first.";
                if (Database.Length == 0)
                    return "Enter the IMAGEnet database name first.";
                if (!UsesWindowsAuth && Login.Length == 0)
                    return "Enter the SQL login first.";
                return null;
            }
        }

        /// <summary>
        /// Whether a server name (localhost, .\SQLEXPRESS, tcp:host,1433, this PC's name) or a file path (a drive
        /// path, or \\host\share naming this PC) is on this PC.
        /// </summary>
        public static bool IsLocalMachine(string serverOrPath)
        {
            string value = (serverOrPath ?? string.Empty).Trim();
            if (value.Length == 0)
                return false;
            if (value.StartsWith("\\\\", StringComparison.Ordinal))
            {
                string rest = value.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)
                    ? value.Substring("\\\\?\\UNC\\".Length)
                    : value.StartsWith("\\\\?\\", StringComparison.Ordinal) ? null : value.Substring(2);
                if (rest == null)
                    return true;
                int slash = rest.IndexOf('\\');
                string uncHost = (slash < 0 ? rest : rest.Substring(0, slash)).Trim();
                return uncHost.Length > 0 && SqlServerDiscovery.IsThisMachine(uncHost);
            }
            if (value.Length >= 2 && value[1] == ':' && char.IsLetter(value[0]))
                return true;
            if (ImageNet5SetupCode.IsLocalServerName(value))
                return true;
            string host = value.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? value.Substring(4) : value;
            int cut = host.IndexOfAny(new[] { '\\', ',' });
            host = (cut >= 0 ? host.Substring(0, cut) : host).Trim();
            return host.Length > 0 && SqlServerDiscovery.IsThisMachine(host);
        }
    }

    public sealed partial class DiscoveredSqlServerInstance
    {
        /// <summary>Set when this instance is known to serve the database file picked on the card.</summary>
        public bool HoldsFile { get; set; }

        /// <summary>Set once this instance's database list was read with the saved sign-in.</summary>
        public bool Accessible { get; set; }
    }

    public sealed partial class ImageNet5ProbeResult
    {
        /// <summary>The failure the test ended on, if any.</summary>
        public Exception Error { get; internal set; }

        /// <summary>The SQL failure kind of <see cref="Error"/> (Other when it was no SQL failure).</summary>
        public ImageNet5SqlFailureCategory Category
        {
            get
            {
                var sql = Error as ImageNet5SqlException;
                return sql == null ? ImageNet5SqlFailureCategory.Other : sql.Category;
            }
        }

        /// <summary>The card's sentence for the test: what was found, or why it failed.</summary>
        public string Message
        {
            get
            {
                if (!Ok)
                    return FailureSentence ?? "The connection test failed.";
                string text = "Connected to " + (DatabaseName ?? "the database")
                    + (string.IsNullOrWhiteSpace(ServerVersion) ? string.Empty : " (SQL Server " + ServerVersion + ")")
                    + ": " + Patients.ToString(System.Globalization.CultureInfo.CurrentCulture) + " patients.";
                return string.IsNullOrWhiteSpace(Notice) ? text : text + " " + Notice;
            }
        }

        /// <summary>The connector never attaches a database file (it only reads): nothing to report.</summary>
        public string MissingDatabaseFileAttachStatus { get { return null; } }

        /// <summary>See <see cref="MissingDatabaseFileAttachStatus"/>.</summary>
        public string MissingDatabaseFileAttachError { get { return null; } }
    }

    public sealed partial class ImageNet5ImportOutcome
    {
        /// <summary>The imported item's id as the card's rows key it ("N" form).</summary>
        public string StudyId { get { return Item == null ? string.Empty : Item.Uid.ToString("N"); } }

        public ImageNet5ImportResult Status { get { return Result; } }
    }

    public sealed partial class ImageNet5ImportSummary
    {
        /// <summary>Items IMAGEnet was still writing when their turn came.</summary>
        public int Held { get { return Outcomes.Count(o => o.Result == ImageNet5ImportResult.Held); } }
    }

    /// <summary>Where a listed IMAGEnet item stands for an import.</summary>
    public enum ImageNet5BrowseStatus
    {
        Ready,
        AlreadyImported,
        NeedsGrant,
        Unreachable
    }

    public static class ImageNet5BrowseStatusOf
    {
        public static ImageNet5BrowseStatus Item(ImageNet5BrowseItem item)
        {
            if (item == null)
                return ImageNet5BrowseStatus.Unreachable;
            if (item.AlreadyImported)
                return ImageNet5BrowseStatus.AlreadyImported;
            if (item.FileReachable)
                return ImageNet5BrowseStatus.Ready;
            return item.Reachability == ImageNet5Reachability.NeedsGrant
                ? ImageNet5BrowseStatus.NeedsGrant
                : ImageNet5BrowseStatus.Unreachable;
        }
    }

    /// <summary>Marks listed items that an import brought into DradeZa, so the list offers them as imported.</summary>
    public static class ImageNet5UploadStateStore
    {
        public static void MarkProtected(ImageNet5BrowseItem item, ImageNet5ImportResult status)
        {
            if (item == null || item.ImportedAtUtc != null)
                return;
            if (status == ImageNet5ImportResult.Imported || status == ImageNet5ImportResult.AlreadyImported)
                item.ImportedAtUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Who holds the card's connection test now, so two tests never run at once.</summary>
    public static class ImageNet5SetupPrompt
    {
        private static string sProbing;

        public static string Probing { get { return Volatile.Read(ref sProbing); } }

        /// <summary>Takes the test for <paramref name="owner"/> when nobody holds it.</summary>
        public static bool TryClaimProbe(string owner)
        {
            return Interlocked.CompareExchange(ref sProbing, owner, null) == null;
        }

        public static void ReleaseProbing()
        {
            Volatile.Write(ref sProbing, null);
        }
    }

    /// <summary>What the card does with a picked IMAGEnet database file (.mdf).</summary>
    public enum ImageNet5MdfAttachPlan
    {
        /// <summary>The file is on this PC, as is the server: connect to its database there.</summary>
        ConnectFile,

        /// <summary>Pick the server and database from the lists instead.</summary>
        PickFromList
    }

    /// <summary>
    /// The database-file choice on the card. The connector only reads: it never attaches a file to a server, so a
    /// file is used by the name of the database the server already serves for it.
    /// </summary>
    public static class ImageNet5MdfDatabaseActions
    {
        public const string LocalServerName = "localhost";

        public const string DescribesDropDownInstead =
            "That database file is not on the database server's PC. Pick IMAGEnet's server and database from the lists instead.";

        /// <summary>The saved server's database named as the file is, or null when it serves none (or cannot be asked).</summary>
        public static async Task<string> GetAttachedDatabaseNameAsync(string mdfPath)
        {
            string database = Path.GetFileNameWithoutExtension((mdfPath ?? string.Empty).Trim());
            ImageNet5ConnectionSettings saved = ImageNet5ConnectionSettings.FromApp();
            if (database.Length == 0 || saved.Server.Length == 0)
                return null;
            try
            {
                List<string> names = await ImageNet5SqlReader.ListDatabasesAsync(saved).ConfigureAwait(true);
                return names.FirstOrDefault(name => string.Equals(name, database, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static ImageNet5MdfAttachPlan PlanAttach(string server, string mdfPath)
        {
            return ImageNet5ConnectionSettings.IsLocalMachine(server) && ImageNet5ConnectionSettings.IsLocalMachine(mdfPath)
                ? ImageNet5MdfAttachPlan.ConnectFile
                : ImageNet5MdfAttachPlan.PickFromList;
        }
    }

    /// <summary>The two IMAGEnet lanes as the support log names them.</summary>
    public static class ImageNet5LaneIds
    {
        public const string Photos = "photos";
        public const string Oct = "oct";
    }

    public static class ImageNet5ProvisioningPolicy
    {
        /// <summary>The poll interval the log names while the other lane is on too.</summary>
        public const int PollingIntervalWithOtherLaneMs = 10000;
    }

    /// <summary>An OCT root a retired lane leaves behind (none: the connector keeps nothing on the server).</summary>
    public sealed class ImageNet5OctAppExportJob
    {
        public string Root { get; set; }
    }

    /// <summary>What switching a lane off did.</summary>
    public sealed class ImageNet5LaneDeprovisionResult
    {
        public ImageNet5LaneDeprovisionResult()
        {
            Warnings = new List<string>();
            RetiredUploadJobs = new List<ImageNet5OctAppExportJob>();
        }

        public List<string> Warnings { get; private set; }
        public IReadOnlyList<ImageNet5OctAppExportJob> RetiredUploadJobs { get; private set; }
    }

    /// <summary>
    /// Switching an IMAGEnet lane on or off. The connector only reads IMAGEnet's database (the connection is
    /// opened with ApplicationIntent.ReadOnly): a lane switched on starts the watcher, one switched off stops it
    /// when no lane is left; nothing is written to or removed from the server.
    /// </summary>
    public static class ImageNet5LaneProvisioning
    {
        /// <summary>Starts the watcher for the lane (only when the cloud says this host is served, as
        /// ConfigPage.stopOctIfNotLicensedAsync requires); true when the other lane is on as well.</summary>
        public static bool Provision(bool photoLane)
        {
            if (CellChekConnectorService.HostSaysServed(CellChekConnectorService.Instance.CloudLicenseState))
                ImageNet5ConnectorService.Instance.Start();
            return photoLane ? App.aImageNet5OctEnabled : App.aImageNet5ConnectorEnabled;
        }

        /// <summary>Stops the watcher when <paramref name="sharedServer"/> says no other lane still reads.</summary>
        public static ImageNet5LaneDeprovisionResult Deprovision(bool photoLane, bool sharedServer)
        {
            if (!sharedServer)
                ImageNet5ConnectorService.Instance.Stop();
            var result = new ImageNet5LaneDeprovisionResult();
            result.Warnings.Add((photoLane ? "IMAGEnet photo watching is off." : "IMAGEnet OCT watching is off.")
                + " Nothing was changed on the IMAGEnet server (DradeZa only reads from it).");
            return result;
        }

        /// <summary>Notes in the support log whether a database file was attached (never, by this connector).</summary>
        public static void RecordAttached(bool attached)
        {
            _ = App.AppendSupportDiagnosticAsync("ImageNet5Connector", "database file attached=" + attached.ToString());
        }

        /// <summary>
        /// A connection to IMAGEnet's data on this PC tested good: it is kept in the app's storage (server,
        /// database, login and sign-in kind; the password stays in the credential vault), so a later switch-on
        /// can revive it (<see cref="ImageNet5LocalStorageSync.TryReviveFromMirrorAsync"/>) when the saved
        /// settings no longer reach the database.
        /// </summary>
        public static Task MirrorLocalDataToAppStorageAsync(ImageNet5ConnectionSettings settings)
        {
            if (settings == null || !settings.IsConfigured)
                return Task.CompletedTask;
            Windows.Storage.ApplicationData.Current.LocalSettings.Values[ImageNet5LocalStorageSync.MirrorSetting] =
                string.Join("\n", settings.Server, settings.Database, settings.Login, settings.AuthMode);
            return App.AppendSupportDiagnosticAsync("ImageNet5Connector",
                "local IMAGEnet connection kept in app storage target=" + settings.TargetLabel);
        }
    }

    /// <summary>The IMAGEnet connection on this PC kept in the app's storage, and its revival.</summary>
    public static class ImageNet5LocalStorageSync
    {
        /// <summary>The app setting that holds the kept connection: server, database, login, sign-in kind, one a line.</summary>
        public const string MirrorSetting = "imagenet5-local-mirror";

        /// <summary>
        /// When the saved IMAGEnet settings no longer reach their database (not set, or their server does not
        /// serve it) while the connection kept by <see cref="ImageNet5LaneProvisioning.MirrorLocalDataToAppStorageAsync"/>
        /// still does, the saved settings are put back to the kept ones. True when they were.
        /// </summary>
        public static async Task<bool> TryReviveFromMirrorAsync()
        {
            object raw;
            string[] kept = Windows.Storage.ApplicationData.Current.LocalSettings.Values.TryGetValue(MirrorSetting, out raw) && raw is string text
                ? text.Split('\n')
                : null;
            if (kept == null || kept.Length != 4)
                return false;
            var mirror = new ImageNet5ConnectionSettings(kept[0], kept[1], kept[2], kept[3]);
            ImageNet5ConnectionSettings saved = ImageNet5ConnectionSettings.FromApp();
            if (!mirror.IsConfigured || string.Equals(saved.TargetLabel, mirror.TargetLabel, StringComparison.OrdinalIgnoreCase)
                || (saved.IsConfigured && await ServesAsync(saved).ConfigureAwait(false))
                || !await ServesAsync(mirror).ConfigureAwait(false))
                return false;
            App.aImageNet5Server = mirror.Server;
            App.aImageNet5Database = mirror.Database;
            App.aImageNet5Login = mirror.Login;
            App.aImageNet5AuthMode = mirror.AuthMode;
            await App.AppendSupportDiagnosticAsync("ImageNet5Connector",
                "local IMAGEnet connection revived from app storage was=" + saved.TargetLabel + " now=" + mirror.TargetLabel).ConfigureAwait(false);
            return true;
        }

        /// <summary>Whether the server of <paramref name="settings"/> lists its database; false when it cannot be asked.</summary>
        private static async Task<bool> ServesAsync(ImageNet5ConnectionSettings settings)
        {
            try
            {
                List<string> names = await ImageNet5SqlReader.ListDatabasesAsync(settings).ConfigureAwait(false);
                return names.Any(name => string.Equals(name, settings.Database, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>The card's sentence when a lane could not be switched on because its connection test failed.</summary>
    public static class ImageNet5PhotosToggleFailureMessage
    {
        public static string Build(ImageNet5ConnectionSettings settings, string message, ImageNet5SqlFailureCategory category,
            string attachStatus, string attachError, bool localData)
        {
            string server = settings == null ? string.Empty : settings.Server;
            string lead;
            switch (category)
            {
                case ImageNet5SqlFailureCategory.Unreachable:
                    lead = "Can't reach SQL Server " + server + (localData
                        ? ". Check that IMAGEnet's SQL Server is running on this PC."
                        : ". Check the name and that IMAGEnet's PC is on and sharing.");
                    break;
                case ImageNet5SqlFailureCategory.InstanceNotResolved:
                    lead = "SQL Server " + server + " is running but can't be reached over TCP. Run CONNECT-ImageNet.cmd on that PC and paste its setup code.";
                    break;
                case ImageNet5SqlFailureCategory.LoginFailed:
                    lead = "SQL Server " + server + " rejected the login or the database name.";
                    break;
                default:
                    lead = "The connection test failed.";
                    break;
            }
            string text = lead + (string.IsNullOrWhiteSpace(message) ? string.Empty : " (" + message + ")");
            if (!string.IsNullOrWhiteSpace(attachStatus))
                text += " " + attachStatus;
            if (!string.IsNullOrWhiteSpace(attachError))
                text += " " + attachError;
            return text + " The lane stays off.";
        }
    }

    /// <summary>SQL error 1808: the database file sits on a disk whose sector size the server cannot use.</summary>
    public static class ImageNet5BytesPerSectorActions
    {
        /// <summary>
        /// Making that disk usable is administering IMAGEnet's SQL Server (its sector-size setting on the server's
        /// own PC), which only that PC's server can do; the connector only reads. What this does: it tests the saved
        /// connection again and says whether the database opens now, or what still stops it.
        /// </summary>
        public static async Task<string> RefreshReadyStatusAsync()
        {
            ImageNet5ConnectionSettings settings = ImageNet5ConnectionSettings.FromApp();
            if (!settings.IsConfigured)
                return " " + settings.Error;
            ImageNet5ProbeResult probe = await ImageNet5ConnectorService.Instance.ProbeAsync(settings);
            if (probe.Ok)
                return " A new test reaches the database now (" + probe.Message + "); switch the lane on again.";
            var sql = probe.Error as ImageNet5SqlException;
            if (sql != null && sql.Number == 1808)
                return " The IMAGEnet database file is on a disk whose sector size this SQL Server cannot use;"
                    + " IMAGEnet's SQL Server has to be set up for it on that PC (Microsoft: SQL Server on disks with more than 4 KB sectors).";
            return " A new test: " + probe.Message;
        }
    }

    /// <summary>When a setting was last changed on this PC, so a later sync can tell local changes from remote ones.</summary>
    public static class MutationFingerprint
    {
        private static long sLastLocalMutationTicks;

        public static DateTimeOffset? LastLocalMutationUtc
        {
            get
            {
                long ticks = Interlocked.Read(ref sLastLocalMutationTicks);
                return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
            }
        }

        public static void NoteLocalMutation()
        {
            Interlocked.Exchange(ref sLastLocalMutationTicks, DateTimeOffset.UtcNow.UtcTicks);
        }
    }

    /// <summary>How a folder path pasted into the picker ended: kept as pasted, or changed by hand. Kept for the
    /// support log.</summary>
    public static class SmartPaste
    {
        public enum Verdict
        {
            Accepted,
            Changed
        }

        public static void Remember(string declaredLocation, Verdict verdict)
        {
            _ = App.AppendSupportDiagnosticAsync("ImageNet5Connector",
                "folder paste " + verdict.ToString().ToLowerInvariant() + " declared=" + (declaredLocation ?? string.Empty));
        }
    }
}
