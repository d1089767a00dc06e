using System;
using System.Collections.Generic;
using Windows.Foundation.Collections;
using Windows.Storage;
using LORVIDEX.Core.Transfers;

namespace AlbeRo.Classes;

/// <summary>
/// Keeps historical transfer state in the app's local settings: trackers, the shelf of transfer
/// records, and how often each caller re-reads the shelf.
/// </summary>
internal static class HistoryTransferHost
{
    /// <summary>"patient-newest" or "patient-oldest", after the app's newest-first setting.</summary>
    internal static string OrderWord => App.aProcessNewestFirst ? "patient-newest" : "patient-oldest";

    /// <summary>
    /// A tracker kept in the local settings under <paramref name="settingPrefix"/>.
    /// </summary>
    internal static HistoryTransferTracker NewTracker(string settingPrefix)
    {
        return new HistoryTransferTracker(settingPrefix, ReadSetting, WriteSetting);
    }

    /// <summary>
    /// Puts a record on the shelf. A failure to write must not throw out of the worker.
    /// </summary>
    internal static void Shelve(HistoryTransferRecord record)
    {
        try { sShelf.Put(record); }
        catch (Exception)
        {
        }
    }

    // How often ShelfRefreshDue answers true for one caller.
    private static readonly TimeSpan ShelfRefreshEvery = TimeSpan.FromMinutes(10);
    private static readonly TransferRecordShelf sShelf =
        new TransferRecordShelf("transfer-shelf", ReadSetting, WriteSetting);

    // The last refresh by who asked.
    private static readonly Dictionary<string, long> sShelfRefreshed = new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>
    /// True when <paramref name="who"/> last had a refresh this long ago or longer, or never - and notes
    /// <paramref name="nowUtcTicks"/> as its last one.
    /// </summary>
    internal static bool ShelfRefreshDue(string who, long nowUtcTicks)
    {
        lock (sShelfRefreshed)
        {
            long last;
            if (sShelfRefreshed.TryGetValue(who ?? string.Empty, out last) && nowUtcTicks - last < ShelfRefreshEvery.Ticks)
                return false;
            sShelfRefreshed[who ?? string.Empty] = nowUtcTicks;
            return true;
        }
    }

    /// <summary>Every shelved record, or none when reading them fails.</summary>
    internal static IReadOnlyList<HistoryTransferRecord> ShelvedRecords()
    {
        try { return sShelf.All(); }
        catch (Exception) { return new HistoryTransferRecord[0]; }
    }

    private static string? ReadSetting(string key)
    {
        object value;
        return ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out value) ? value as string : null;
    }

    private static void WriteSetting(string key, string? value)
    {
        IPropertySet settings = ApplicationData.Current.LocalSettings.Values;
        if (value == null) settings.Remove(key);
        else settings[key] = value;
    }
}
