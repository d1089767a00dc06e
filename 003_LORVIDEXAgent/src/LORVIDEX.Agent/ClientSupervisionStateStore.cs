/*
 * Persists client supervision state as JSON in a client-supervision folder under the data root,
 * keeping the previous file as a backup. Load, Save and Update each take a session-wide named
 * mutex, waiting up to five seconds, so that processes in the same session do not interleave reads
 * and writes. The Unsafe helpers assume that lock is already held. Writes go to a temporary file
 * that then replaces the state file. Reads fall back from the state file to the backup and then to
 * a fresh default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using LORVIDEX.Core.Hosting;

namespace LORVIDEX.Agent;

internal sealed class ClientSupervisionPersistentState
{
    public string SchemaVersion { get; set; } = "1";

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public bool MaintenanceIndefinite { get; set; }

    public DateTimeOffset? MaintenanceUntilUtc { get; set; }

    public bool MaintenanceOverrideSet { get; set; }

    public ClientSupervisionAttemptState AttemptState { get; set; } = new();

    /// <summary>
    /// Fills in nulls that deserialization can leave, so callers can use AttemptState and its
    /// LaunchAttemptsUtc list without checks.
    /// </summary>
    public void Normalize()
    {
        AttemptState ??= new ClientSupervisionAttemptState();
        AttemptState.LaunchAttemptsUtc ??= new List<DateTimeOffset>();
    }
}

internal sealed class ClientSupervisionStateStore
{
    private const string StateFolderName = "client-supervision";
    private const string StateFileName = "state.json";
    private const string BackupFileName = "state.backup.json";
    private const string StateMutexName = @"Local\LORVIDEX.ClientSupervisionState";

    private readonly string folderPath;
    private readonly string statePath;
    private readonly string backupPath;

    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    public ClientSupervisionStateStore(string dataRoot)
    {
        folderPath = Path.Combine(dataRoot, StateFolderName);
        statePath = Path.Combine(folderPath, StateFileName);
        backupPath = Path.Combine(folderPath, BackupFileName);
    }

    public ClientSupervisionPersistentState Load()
    {
        using var mutex = new Mutex(false, StateMutexName);
        var locked = TryAcquire(mutex);
        try
        {
            return LoadUnsafe();
        }
        finally
        {
            if (locked)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    public void Save(ClientSupervisionPersistentState state)
    {
        if (state is null)
        {
            state = new ClientSupervisionPersistentState();
        }

        state.Normalize();
        state.UpdatedAtUtc = DateTimeOffset.UtcNow;
        using var mutex = new Mutex(false, StateMutexName);
        var locked = TryAcquire(mutex);
        try
        {
            SaveUnsafe(state);
        }
        finally
        {
            if (locked)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Read, change and write happen under one hold of the mutex, so no other holder can save
    /// between the load and the save. The state is written only when the callback returns true and
    /// is returned either way.
    /// </summary>
    public ClientSupervisionPersistentState Update(Func<ClientSupervisionPersistentState, bool> update)
    {
        if (update is null)
        {
            throw new ArgumentNullException(nameof(update));
        }

        using var mutex = new Mutex(false, StateMutexName);
        var locked = TryAcquire(mutex);
        try
        {
            var state = LoadUnsafe();
            var changed = update(state);
            if (changed)
            {
                SaveUnsafe(state);
            }

            return state;
        }
        finally
        {
            if (locked)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    public string ToJson(ClientSupervisionPersistentState state) => JsonSerializer.Serialize(state, SerializerOptions);

    public string ToStatusJson(ClientSupervisionPersistentState state, ClientSupervisionSettings settings, DateTimeOffset nowUtc)
    {
        if (state is null)
        {
            state = new ClientSupervisionPersistentState();
        }

        state.Normalize();
        // An override in the state wins over settings: indefinite means on; otherwise the end time
        // must be strictly after now, and equal counts as off. Without an override, settings
        // decide, and null settings mean off.
        var effectiveMaintenance = state.MaintenanceOverrideSet
            ? state.MaintenanceIndefinite || (state.MaintenanceUntilUtc.HasValue && state.MaintenanceUntilUtc.Value > nowUtc)
            : settings?.IsMaintenanceActive(nowUtc) ?? false;
        return JsonSerializer.Serialize(new
        {
            SchemaVersion = "1",
            Enabled = settings?.Enabled ?? false,
            Mode = settings?.Mode.ToString() ?? "Disabled",
            MaintenanceActive = effectiveMaintenance,
            State = state
        }, SerializerOptions);
    }

    private ClientSupervisionPersistentState LoadUnsafe()
    {
        // A missing, unreadable or wrong-schema state file falls back to the backup and then to
        // defaults, so bad file content does not make loading throw.
        var state = TryRead(statePath) ?? TryRead(backupPath) ?? new ClientSupervisionPersistentState();
        state.Normalize();
        return state;
    }

    private void SaveUnsafe(ClientSupervisionPersistentState state)
    {
        if (state is null)
        {
            state = new ClientSupervisionPersistentState();
        }

        state.Normalize();
        state.UpdatedAtUtc = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(folderPath);
        var tempPath = statePath + ".tmp";
        // Writing to .tmp first means a failed write leaves the existing state file untouched.
        // File.Replace swaps the new file in and moves the old state to the backup path; the first
        // save, with no state file yet, just moves it.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(state, SerializerOptions));
        try
        {
            if (File.Exists(statePath))
            {
                File.Replace(tempPath, statePath, backupPath);
            }
            else
            {
                File.Move(tempPath, statePath);
            }
        }
        finally
        {
            // If Replace or Move threw, the temporary file is removed so the next save starts
            // clean; on success it no longer exists.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private static ClientSupervisionPersistentState? TryRead(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var state = JsonSerializer.Deserialize<ClientSupervisionPersistentState>(File.ReadAllText(path), SerializerOptions);
            // Only schema version "1" is accepted; a file with any other version, or one that
            // deserializes to null, counts as unreadable.
            return string.Equals(state?.SchemaVersion, "1", StringComparison.Ordinal) ? state : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryAcquire(Mutex mutex)
    {
        try
        {
            // A wait longer than five seconds reaches the caller of Load, Save or Update as a
            // TimeoutException, so this method either returns true or throws.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(5)))
            {
                throw new TimeoutException("Client supervision state is busy.");
            }

            return true;
        }
        catch (AbandonedMutexException)
        {
            // The previous holder died without releasing the mutex - safe to
            // continue because every state write is atomic write+replace.
            return true;
        }
    }

    private static JsonSerializerOptions CreateSerializerOptions() => new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
