using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVIDEX.Core.ImageNet5;
using Windows.Storage;
using Windows.Storage.AccessCache;

namespace AlbeRo.Classes
{
    /// <summary>What the IMAGEnet settings card asks of the connector: switching it off after a failed step,
    /// a fresh start, a probe of typed settings, and the folder grants chosen on the card.</summary>
    public sealed partial class ImageNet5ConnectorService
    {
        /// <summary>Turns the connector off after a step of the card failed, and says why in the stage log.</summary>
        public void Disable(string reason)
        {
            App.aImageNet5ConnectorEnabled = false;
            StopCore("disabled");
            _ = RecordStageAsync("imagenet5-disabled", "reason=" + SafeDiagnosticText(reason, 300));
        }

        /// <summary>A deliberate new test: forgets what was read of the database and its backoff, so the next
        /// pass reads it at once.</summary>
        public void Reset()
        {
            ResetDatabaseState();
            lock (mRootHandles)
                mRootHandles.Clear();
            Volatile.Write(ref mOctArchiveRoot, null);
            _ = RecordStageAsync("imagenet5-reset", "The card asked for a fresh start.");
        }

        /// <summary>
        /// The connection test for <paramref name="settings"/>: the saved settings run the full probe; typed
        /// settings not saved yet are opened and their database's schema checked.
        /// </summary>
        public async Task<ImageNet5ProbeResult> ProbeAsync(ImageNet5ConnectionSettings settings)
        {
            ImageNet5ConnectionSettings saved = ImageNet5ConnectionSettings.FromApp();
            if (settings == null
                || (string.Equals(settings.Server, saved.Server, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(settings.Database, saved.Database, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(settings.Login, saved.Login, StringComparison.Ordinal)
                    && settings.UsesWindowsAuth == saved.UsesWindowsAuth))
                return await ProbeAsync();

            var result = new ImageNet5ProbeResult { Roots = new List<ImageNet5RootStatus>().AsReadOnly() };
            if (!settings.IsConfigured)
            {
                result.FailureSentence = "Enter the SQL Server, database and login first.";
                return result;
            }
            try
            {
                using (ImageNet5SqlReader reader = await OpenForProbeAsync(settings, result))
                {
                    if (reader == null)
                        return result;
                    result.ServerVersion = reader.ServerVersion;
                    HealthRow health = await reader.ReadHealthAsync();
                    if (health == null)
                    {
                        result.FailureSentence = "The database answered but returned no health row.";
                        return result;
                    }
                    ImageNet5DatabaseDiagnostics diagnostics = ImageNet5DatabaseDiagnostics.From(health,
                        await reader.ReadSchemaColumnsAsync(), await reader.ReadStorageRootsAsync(), await reader.ReadOctPresenceAsync());
                    result.Diagnostics = diagnostics;
                    result.DatabaseName = health.Database;
                    result.Patients = (int)Math.Min(int.MaxValue, health.PatientRows);
                    result.Ok = diagnostics.CanIngest;
                    if (!result.Ok)
                        result.FailureSentence = diagnostics.Errors.Count == 0 ? "The database schema was not recognized." : diagnostics.Errors[0];
                }
            }
            catch (ImageNet5SqlException ex)
            {
                result.Ok = false;
                result.Error = ex;
                result.FailureSentence = DescribeSqlFailure(ex, settings);
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Error = ex;
                result.FailureSentence = "The connection test failed: " + TrimForOperator(ex.Message) + " (" + ex.GetType().Name + ")";
            }
            return result;
        }

        /// <summary>A folder grant is being made for <paramref name="declaredLocation"/>: what was resolved
        /// for it (a root, or the OCT archive folder) is forgotten, so the next read resolves it afresh.</summary>
        public Task BrokerPathForWriteAsync(string declaredLocation)
        {
            string key = ImageNet5PathResolver.RewriteLocation(declaredLocation ?? string.Empty, null);
            lock (mRootHandles)
                mRootHandles.Remove(key);
            RootHandle archive = Volatile.Read(ref mOctArchiveRoot);
            if (archive != null && string.Equals(ImageNet5PathResolver.RewriteLocation(archive.DeclaredLocation, null), key, StringComparison.OrdinalIgnoreCase))
                Volatile.Write(ref mOctArchiveRoot, null);
            return Task.CompletedTask;
        }

        /// <summary>Fills <paramref name="guide"/> with the folder picker's commit text for the folder
        /// <paramref name="declaredLocation"/> names.</summary>
        public void AddComputerBrowseGuide(IDictionary<string, string> guide, string declaredLocation)
        {
            if (guide == null)
                return;
            string leaf = (declaredLocation ?? string.Empty).Trim().TrimEnd('\\', '/');
            int cut = leaf.LastIndexOfAny(new[] { '\\', '/' });
            leaf = cut >= 0 ? leaf.Substring(cut + 1) : leaf;
            guide["commit"] = leaf.Length == 0 ? "Use this folder" : "Use this folder for " + leaf;
        }

        /// <summary>
        /// Keeps the folder picked on the card as the grant for the IMAGEnet folder
        /// <paramref name="declaredLocation"/> (an existing grant stays when <paramref name="preserve"/>);
        /// no folder picked leaves the grants as they were. The root is resolved afresh either way.
        /// </summary>
        public void RegisterBrowsedRoot(string pickedPath, string declaredLocation, string displayName, StorageFolder picked,
            bool preserve, bool typedByHand = false)
        {
            if (string.IsNullOrWhiteSpace(declaredLocation))
                return;
            string token = ConfigService.GetImageNet5RootToken(declaredLocation);
            if (picked != null && !(preserve && StorageApplicationPermissions.FutureAccessList.ContainsItem(token)))
                StorageApplicationPermissions.FutureAccessList.AddOrReplace(token, picked, picked.Path);
            _ = BrokerPathForWriteAsync(declaredLocation);
            _ = RecordStageAsync("imagenet5-root-browsed", "declared=" + SafeDiagnosticText(declaredLocation, 300)
                + " picked=" + (picked == null ? "(none)" : SafeDiagnosticText(pickedPath ?? picked.Path, 300))
                + " name=" + SafeDiagnosticText(displayName, 80) + " typedByHand=" + typedByHand.ToString());
        }

        /// <summary>Notes how a grant on the card ended for <paramref name="declaredLocation"/>; one that did not
        /// end in a grant leaves the folder to be resolved again.</summary>
        public void ResolveReason(string declaredLocation, bool granted)
        {
            if (!granted)
                _ = BrokerPathForWriteAsync(declaredLocation);
            _ = RecordStageAsync("imagenet5-root-grant", "declared=" + SafeDiagnosticText(declaredLocation, 300)
                + " granted=" + granted.ToString());
        }

        /// <summary>The sentence the card shows for a failure.</summary>
        public static string UsefulMessage(Exception ex)
        {
            if (ex == null)
                return "no details";
            var sql = ex as ImageNet5SqlException;
            return sql != null ? DescribeSqlFailure(sql) : TrimForOperator(ex.Message);
        }

        /// <summary>A message made fit for the card: one line, not too long.</summary>
        public static string UsefulMessage(string message)
        {
            return TrimForOperator(message);
        }
    }
}
