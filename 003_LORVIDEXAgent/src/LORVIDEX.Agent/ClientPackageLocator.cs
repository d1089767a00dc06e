/*
 * Finds the installed package behind the configured AUMID and its LocalState folder, and reports a
 * compatibility verdict with a ReasonCode. ResolveAsync takes the family name from the AUMID and
 * picks the newest non-resource package of that family. It then checks the package's status and
 * app list entries. When no package is found or the query throws, FallbackFromFileSystem looks for
 * a LocalState folder under the local Packages directory; if neither works, Unavailable builds the
 * failure result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Management.Deployment;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

internal sealed class ClientPackageLocation
{
    public ClientPackageCompatibility Compatibility { get; set; }

    /// <summary>
    /// True only when the package manager returned the package; a file-system fallback is
    /// Compatible with this false, which makes ClientProcessObserver.Observe answer Unknown.
    /// </summary>
    public bool Installed { get; set; }

    public string? PackageFamilyName { get; set; }

    public string? AppUserModelId { get; set; }

    public string? PackageVersion { get; set; }

    public string? LocalStatePath { get; set; }

    public string ReasonCode { get; set; } = null!;

    public bool Servicing { get; set; }
}

internal sealed class ClientPackageLocator : IClientPackageLocator
{
    public async Task<ClientPackageLocation> ResolveAsync(ClientSupervisionSettings settings)
    {
        var aumid = settings?.AppUserModelId;
        // Everything before the last '!' is the family name: for "Pkg_abc!App" the separator is at
        // 7, giving "Pkg_abc". A null settings object or AUMID yields -1.
        var familySeparator = aumid?.LastIndexOf('!') ?? -1;
        // Rejects a missing separator, a leading one ("!App", index 0) and a trailing one ("Pkg!",
        // index Length - 1), so both halves are non-empty.
        if (familySeparator <= 0 || familySeparator >= aumid!.Length - 1)
        {
            return Unavailable(ClientPackageCompatibility.Incompatible, "aumid-invalid");
        }

        var expectedFamily = aumid[..familySeparator];
        try
        {
            var packageManager = new PackageManager();
            var candidates = packageManager.FindPackagesForUser(string.Empty)
                .Where(candidate => string.Equals(candidate.Id.FamilyName, expectedFamily, StringComparison.OrdinalIgnoreCase))
                .Where(candidate => !candidate.IsResourcePackage)
                .OrderByDescending(candidate => candidate.Id.Version.Major)
                .ThenByDescending(candidate => candidate.Id.Version.Minor)
                .ThenByDescending(candidate => candidate.Id.Version.Build)
                .ThenByDescending(candidate => candidate.Id.Version.Revision)
                .ToArray();
            var package = candidates.FirstOrDefault();
            if (package is null)
            {
                return FallbackFromFileSystem(expectedFamily, aumid, ClientPackageCompatibility.PackageMissing, "package-not-installed");
            }

            var statusNotOk = !package.Status.VerifyIsOK();
            var servicing = false;
            try
            {
                servicing = package.Status.DeploymentInProgress || package.Status.Servicing;
            }
            catch
            {
                servicing = false;
            }

            // AppListEntry proves that the discovered family exposes the configured AUMID
            // without invoking a shell or using an arbitrary user-writable path.
            string entryOutcome;
            // Only an explicit mismatch rejects the package; an empty list or a query error is
            // kept in the ReasonCode and the package still counts as compatible.
            try
            {
                var entries = await package.GetAppListEntriesAsync();
                entryOutcome = ClassifyAppListOutcome(entries?.Select(entry => entry.AppUserModelId), aumid);
            }
            catch
            {
                entryOutcome = "inconclusive-error";
            }

            if (entryOutcome == "mismatch")
            {
                return Unavailable(ClientPackageCompatibility.Incompatible, "aumid-not-in-package", expectedFamily);
            }

            var localStatePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages",
                expectedFamily,
                "LocalState");
            var packageVersion = package.Id.Version;
            // ReasonCode priority: a bad status wins over the app list outcome, a match gives
            // plain package-compatible, and an inconclusive outcome is appended, e.g.
            // package-compatible-applist-inconclusive-error.
            return new ClientPackageLocation
            {
                Compatibility = ClientPackageCompatibility.Compatible,
                Installed = true,
                PackageFamilyName = expectedFamily,
                AppUserModelId = aumid,
                PackageVersion = $"{packageVersion.Major}.{packageVersion.Minor}.{packageVersion.Build}.{packageVersion.Revision}",
                LocalStatePath = localStatePath,
                Servicing = servicing,
                ReasonCode = statusNotOk
                    ? "package-compatible-status-not-ok"
                    : entryOutcome == "match"
                        ? "package-compatible"
                        : "package-compatible-applist-" + entryOutcome
            };
        }
        catch
        {
            // Any other failure, such as PackageManager throwing, still tries the file-system
            // fallback but with an Unknown verdict instead of PackageMissing.
            return FallbackFromFileSystem(expectedFamily, aumid!, ClientPackageCompatibility.Unknown, "package-query-failed");
        }
    }

    /// <summary>
    /// Compares case-insensitively and stops at the first match. A null or empty sequence is
    /// inconclusive-empty; a non-empty list without the AUMID, even one holding only null entries,
    /// is mismatch.
    /// </summary>
    internal static string ClassifyAppListOutcome(IEnumerable<string>? entryAppUserModelIds, string expectedAppUserModelId)
    {
        if (entryAppUserModelIds is null)
        {
            return "inconclusive-empty";
        }

        var any = false;
        foreach (var aumid in entryAppUserModelIds)
        {
            any = true;
            if (string.Equals(aumid, expectedAppUserModelId, StringComparison.OrdinalIgnoreCase))
            {
                return "match";
            }
        }

        return any ? "mismatch" : "inconclusive-empty";
    }

    /// <summary>
    /// Returns null on a blank or missing root, on any I/O exception and when no folder fits. The
    /// wildcard search counts only when it finds exactly one folder; two or more yield null rather
    /// than a guess.
    /// </summary>
    internal static string? TryResolveLocalStateFallback(string packagesRoot, string expectedFamily)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(packagesRoot) || !Directory.Exists(packagesRoot))
            {
                return null;
            }

            // Prefer the exact family; fall back to FensaRia.DradeZa_*.
            var exact = Path.Combine(packagesRoot, expectedFamily, "LocalState");
            if (Directory.Exists(exact))
            {
                return exact;
            }

            var candidates = Directory.GetDirectories(packagesRoot, "FensaRia.DradeZa_*");
            if (candidates.Length == 1)
            {
                var localState = Path.Combine(candidates[0], "LocalState");
                return Directory.Exists(localState) ? localState : null;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a failed package lookup into a LocalState-only result when the folder exists,
    /// prefixing the reason, e.g. package-filesystem-fallback-package-not-installed; otherwise
    /// returns Unavailable with the given verdict.
    /// </summary>
    private ClientPackageLocation FallbackFromFileSystem(string expectedFamily, string appUserModelId, ClientPackageCompatibility failureCompatibility, string failureReason)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var packagesRoot = Path.Combine(localAppData, "Packages");
        var localState = TryResolveLocalStateFallback(packagesRoot, expectedFamily);
        if (localState is null)
        {
            return Unavailable(failureCompatibility, failureReason, expectedFamily);
        }

        return new ClientPackageLocation
        {
            Compatibility = ClientPackageCompatibility.Compatible,
            Installed = false,
            PackageFamilyName = expectedFamily,
            AppUserModelId = appUserModelId,
            PackageVersion = null,
            LocalStatePath = localState,
            ReasonCode = "package-filesystem-fallback-" + failureReason
        };
    }

    private static ClientPackageLocation Unavailable(ClientPackageCompatibility compatibility, string reasonCode, string? familyName = null) => new()
    {
        Compatibility = compatibility,
        Installed = false,
        PackageFamilyName = familyName,
        ReasonCode = reasonCode
    };
}
