#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using LORVIDEX.Core.Dicom;
using AlbeRo.Entities;

namespace AlbeRo.Classes;

/// <summary>
/// Observes storage-confirmation callers and, when a device starts calling from a different
/// address, confirms a running service will answer there and then moves the Registry.
/// A new address is taken only once its host answers C-ECHO on the Registry's port.
/// Only the host moves: the port is the Registry's to decide.
/// </summary>
internal static class DicomDeviceAddressFollower
{
    /// <summary>The addresses callers were last seen on.</summary>
    private static readonly DeviceLatestAddressBook sLatest = new();

    /// <summary>Running and recent address checks and moves, per AE Title.</summary>
    private static readonly DeviceAddressCheckBook sChecks = new();

    /// <summary>Records the caller for <see cref="LatestAddress"/>; failures are ignored.</summary>
    public static void ObserveAssociation(string callingAe, string remoteHost)
    {
        try
        {
            sLatest.Observe(callingAe, remoteHost, DateTimeOffset.UtcNow);
        }
        catch
        {
        }
    }

    /// <summary>The latest recent address seen for the AE Title; null without one or on failure.</summary>
    public static string LatestAddress(string aeTitle)
    {
        try
        {
            return sLatest.Latest(aeTitle, DateTimeOffset.UtcNow,
                DeviceAddressFollow.LatestAddressMaxAge);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Follows a device that called our AE Title from a new address.
    /// Returns true only when it was followed.</summary>
    public static async Task<bool> FollowAsync(string aeTitle, string failedHost, string newHost)
    {
        string address = StorageConfirmationRequestBook.NormalizeHost(newHost);

        DicomRemoteApplicationEntity existing;
        try
        {
            if (!DeviceAddressFollow.ShouldCheckNewAddress(
                    ConfigService.TryResolveEnabledDicomStorageCommitmentCallbackDestination(
                        aeTitle, out existing, out _),
                    existing?.Host, address)
                || !StorageConfirmationRequestBook.SameHost(existing.Host, failedHost))
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                "stage=resolve-failed ae=" + (aeTitle ?? "(none)"), ex);
            return false;
        }

        string oldHost = existing.Host;

        // The one outbound probe burst a device-address decision is allowed.
        if (!sChecks.TryBegin(existing.AETitle, address, DateTimeOffset.UtcNow))
        {
            return false;
        }

        bool verified = false;
        try
        {
            if (sChecks.MovedRecently(existing.AETitle, DateTimeOffset.UtcNow))
            {
                LogCheckFailed(existing.AETitle, oldHost, address, existing.Port, "moved-within-the-hour");
                return false;
            }

            // The Registry entry itself, aimed at the new host; only that host changes.
            DicomRemoteApplicationEntity probe = CopyForProbe(existing);
            probe.Host = address;

            RemoteDicomVerificationResponse echo = await EchoAsync(probe, "DicomDeviceAddress.follow");
            verified = echo is not null && echo.VerificationSucceeded;
            await App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                    $"stage=echo ae={existing.AETitle} storedHost={oldHost} newHost={address} port={probe.Port} answered={verified} detail={echo?.FailureDetail ?? echo?.ResponseStatus ?? "n/a"}");

            if (!verified)
            {
                LogCheckFailed(existing.AETitle, oldHost, address, probe.Port,
                    echo?.FailureDetail ?? echo?.ResponseStatus ?? "no-response");
                return false;
            }

            return await CommitNewAddressAsync(existing.AETitle, oldHost, address, "echo");
        }
        catch (Exception ex)
        {
            App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                "stage=follow-failed ae=" + (aeTitle ?? "(none)") + " newHost=" + (address ?? "(none)"), ex);
            return false;
        }
        finally
        {
            sChecks.Finish(existing.AETitle, address, verified, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>Moves the Registry host to <paramref name="newHost"/>, redirects the device's
    /// outstanding reports to it, logs the move and, unless a person made it, posts it on the
    /// live tower. Returns false when the Registry no longer holds the expected host.</summary>
    internal static async Task<bool> CommitNewAddressAsync(string aeTitle, string expectedOldHost,
        string newHost, string via, Action<DicomRemoteApplicationEntity> update = null)
    {
        string address = StorageConfirmationRequestBook.NormalizeHost(newHost);
        if (address is null)
        {
            return false;
        }

        long gateWaitMs = 0;
        long gateHoldMs = 0;
        DicomRemoteApplicationEntity moved = await Task.Run(() =>
        {
            Stopwatch gate = Stopwatch.StartNew();
            // Nothing slow inside the Registry lock.
            lock (ConfigService.RemoteAeRegistryGate)
            {
                gateWaitMs = gate.ElapsedMilliseconds;
                DicomRemoteApplicationEntity registered = ConfigService.GetRegisteredDicomRemoteApplicationEntity(aeTitle);
                if (registered is null || !string.Equals(
                        StorageConfirmationRequestBook.NormalizeHost(registered.Host) ?? string.Empty,
                        StorageConfirmationRequestBook.NormalizeHost(expectedOldHost) ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // The device was changed meanwhile; the decision was made on an entry
                    // that is no longer here.
                    App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                        $"stage=not-saved ae={aeTitle} expectedHost={expectedOldHost ?? "(none)"} registryHost={registered?.Host ?? "(no source)"} newHost={address} via={via} detail=registry-changed-meanwhile");
                    return null;
                }

                registered.Host = address;
                update?.Invoke(registered);
                ConfigService.UpsertRegisteredDicomRemoteApplicationEntity(registered, registered.AETitle);
                sChecks.RecordMove(registered.AETitle, DateTimeOffset.UtcNow);
                gateHoldMs = gate.ElapsedMilliseconds - gateWaitMs;
                return registered;
            }
        }).ConfigureAwait(false);
        if (moved is null)
        {
            return false;
        }

        int redirected = 0;
        try
        {
            redirected = await LocalDicomStorageCommitmentStore.Instance.RedirectOutstandingReportsAsync(
                moved.AETitle, expectedOldHost, address).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                "stage=redirect-failed ae=" + moved.AETitle, ex);
        }

        try
        {
            App.LogTelemetry("DeviceAddressChanged", null, new Dictionary<string, string>
            {
                ["ae"] = moved.AETitle ?? "(none)",
                ["callingAe"] = moved.AETitle ?? "(none)",
                ["oldHost"] = string.IsNullOrWhiteSpace(expectedOldHost) ? "(none)" : expectedOldHost.Trim(),
                ["newHost"] = address,
                ["port"] = moved.Port.ToString(),
                ["via"] = via ?? "(unknown)",
                ["redirectedReports"] = redirected.ToString(),
                ["registryWaitMs"] = gateWaitMs.ToString(),
                ["registryHoldMs"] = gateHoldMs.ToString()
            });
            App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                $"stage=address-changed ae={moved.AETitle} oldHost={expectedOldHost ?? "(none)"} newHost={address} port={moved.Port} via={via} redirectedReports={redirected} registryWaitMs={gateWaitMs} registryHoldMs={gateHoldMs}");
            if (!string.Equals(via, "person", StringComparison.OrdinalIgnoreCase))
            {
                App.PostLiveTower(false,
                    moved.AETitle + " moved from " + expectedOldHost + " to " + address
                    + ": its storage confirmations now go to " + address, true, true);
            }
        }
        catch
        {
        }

        return true;
    }

    /// <summary>A copy of the Registry entry for the outbound C-ECHO probe.</summary>
    internal static DicomRemoteApplicationEntity CopyForProbe(DicomRemoteApplicationEntity existing)
    {
        return new DicomRemoteApplicationEntity
        {
            FriendlyName = existing.FriendlyName,
            AETitle = existing.AETitle,
            Host = existing.Host,
            Port = existing.Port,
            IsEnabled = existing.IsEnabled,
            UseTls = existing.UseTls
        };
    }

    /// <summary>C-ECHO through the app's shared outbound verification service; null on failure.</summary>
    internal static async Task<RemoteDicomVerificationResponse> EchoAsync(
        DicomRemoteApplicationEntity source, string auditSource)
    {
        try
        {
            return await RemoteDicomQueryRetrieveService.Instance.VerifyAsync(new RemoteDicomVerificationCriteria
            {
                Source = source,
                AuditSource = auditSource
            });
        }
        catch (Exception ex)
        {
            App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                $"stage=echo-failed ae={source?.AETitle} host={source?.Host} port={source?.Port}", ex);
            return null;
        }
    }

    private static void LogCheckFailed(string aeTitle, string oldHost, string newHost, int port, string detail)
    {
        try
        {
            App.LogTelemetry("DeviceAddressCheckFailed", null, new Dictionary<string, string>
            {
                ["ae"] = aeTitle ?? "(none)",
                ["callingAe"] = aeTitle ?? "(none)",
                ["oldHost"] = oldHost ?? "(none)",
                ["newHost"] = newHost ?? "(none)",
                ["port"] = port.ToString(),
                ["detail"] = detail ?? "no-response"
            });
            App.AppendSupportDiagnosticAsync("DicomDeviceAddress",
                $"stage=check-failed ae={aeTitle} storedHost={oldHost} newHost={newHost} port={port} detail={detail}");
        }
        catch
        {
        }
    }
}
