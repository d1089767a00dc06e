/*
 * Runs read-only SQL Server queries against an IMAGEnet 5 database over one connection that is
 * opened by OpenAsync and owned until Dispose. Each public query builds its statement and typed
 * parameters, then passes them to ReadSingleAsync or ReadListAsync. Those two helpers create the
 * command through CreateCommand, map each record with a delegate, and convert SqlException into
 * ImageNet5SqlException. Media and OCTDS rows are paged by their 8-byte rowversion, ascending or
 * newest-first. The static helpers open a second reader on the master catalog to list databases or
 * probe them for the IMAGEnet 5 schema.
 */
using LORVIDEX.Core.ImageNet5;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace AlbeRo.Classes;

/// <summary>
/// Sealed wrapper around an already-open connection. The private constructor means every instance
/// comes from OpenAsync, so queries never have to open the connection themselves.
/// </summary>
public sealed class ImageNet5SqlReader : IDisposable
{
    /// <summary>
    /// Applied by CreateCommand to every query command. The schema scan's probes use their own
    /// shorter SchemaScanQuerySeconds instead.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;

    /// <summary>
    /// Owned by this instance and released in Dispose. FindImageNetSchemaDatabasesAsync also reads
    /// this field on the reader it creates, to run its probes outside CreateCommand.
    /// </summary>
    private readonly System.Data.SqlClient.SqlConnection mConnection;

    private ImageNet5SqlReader(System.Data.SqlClient.SqlConnection connection)
    {
        mConnection = connection;
    }

    public string ServerVersion
    {
        // Any exception from the property, such as reading it after the connection has closed, is
        // swallowed and turned into null.
        get { try { return mConnection.ServerVersion; } catch { return null; } }
    }

    /// <summary>
    /// Checks the settings, fetches a stored password only for SQL authentication, and opens the
    /// connection. An instance is returned only once the connection is open; otherwise the
    /// connection is disposed and an exception is thrown.
    /// </summary>
    public static async Task<ImageNet5SqlReader> OpenAsync(ImageNet5ConnectionSettings settings)
    {
        if (settings == null) throw new ArgumentNullException("settings");
        if (!settings.IsConfigured) throw new InvalidOperationException("The IMAGEnet 5 connection is not configured.");

        // Stays null under Windows authentication, and BuildConnectionString receives it as null
        // in that case.
        string password = null;
        if (!settings.UsesWindowsAuth && !ImageNet5Credentials.TryGet(settings.Login, out password))
        {
            throw new InvalidOperationException("The IMAGEnet 5 SQL password is not stored.");
        }

        // Nothing owns the connection until the constructor runs, so each catch below must dispose
        // it before rethrowing.
        var connection = new System.Data.SqlClient.SqlConnection(settings.BuildConnectionString(password));
        try
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }
        catch (System.Data.SqlClient.SqlException ex)
        {
            connection.Dispose();
            // SQL errors raised while opening are translated the same way the query helpers
            // translate theirs.
            throw ImageNet5SqlException.From(ex);
        }
        catch (InvalidOperationException ex)
        {
            connection.Dispose();
            // An InvalidOperationException from opening is reported as the Unreachable failure
            // category, with the original exception kept as the inner exception.
            throw new ImageNet5SqlException(ImageNet5SqlFailureCategory.Unreachable, -1, ex);
        }
        catch
        {
            // Any other exception is rethrown unchanged once the connection has been released.
            connection.Dispose();
            throw;
        }

        return new ImageNet5SqlReader(connection);
    }

    public Task<HealthRow> ReadHealthAsync()
    {
        // Always one row, because the filter picks the current database from sys.databases. The
        // rowversion is cast to bigint so MAX can compare it numerically, then cast back to
        // binary(8) so it has the same 8-byte shape as the cursor parameters. With an empty Media
        // table, maxRowVersion is NULL.
        return ReadSingleAsync("SELECT DB_NAME() AS db, @@SERVERNAME AS srv, d.create_date AS createDate, d.collation_name AS collationName, (SELECT COUNT(*) FROM dbo.Media) AS mediaRows, (SELECT COUNT(*) FROM dbo.Patients) AS patientRows, (SELECT CAST(MAX(CAST([timestamp] AS bigint)) AS binary(8)) FROM dbo.Media) AS maxRowVersion FROM sys.databases d WHERE d.database_id = DB_ID();", null, HealthRow.From);
    }

    /// <summary>
    /// Only the column names of the Media, Patients, Persons, StoragePaths, and OCTDS
    /// tables, so a missing column can be detected before the data queries run.
    /// </summary>
    public Task<List<SchemaColumnRow>> ReadSchemaColumnsAsync()
    {
        // Ordering by ORDINAL_POSITION keeps each table's columns in declared order, grouped by
        // table name.
        return ReadListAsync("SELECT TABLE_NAME AS tableName, COLUMN_NAME AS columnName FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME IN ('Media', 'Patients', 'Persons', 'StoragePaths', 'OCTDS') ORDER BY TABLE_NAME, ORDINAL_POSITION;", null, SchemaColumnRow.From);
    }

    /// <summary>
    /// Every StoragePaths row - Usage code, trimmed Location, Available - so a media
    /// row can be resolved to a storage root.
    /// </summary>
    public Task<List<StoragePathRow>> ReadStorageRootsAsync()
    {
        // RTRIM removes trailing blanks from Location before it is combined with file names.
        return ReadListAsync("SELECT Usage, RTRIM(Location) AS location, Available FROM dbo.StoragePaths ORDER BY Usage;", null, StoragePathRow.From);
    }

    public Task<OctPresenceRow> ReadOctPresenceAsync()
    {
        // COUNT always yields one row, so the result is non-null; lastOct is NULL when OCTDS is
        // empty.
        return ReadSingleAsync("SELECT COUNT(*) AS octDatasets, MAX(SessionDate) AS lastOct FROM dbo.OCTDS;", null, OctPresenceRow.From);
    }

    public Task<PreviewRow> ReadPreviewSinceAsync(DateTime since)
    {
        // The Usage, Status and Display values are fixed in the statement. When no rows match, n
        // is 0 and both dates are NULL.
        var sql = "SELECT COUNT(*) AS n, MIN(CreateDate) AS first_, MAX(CreateDate) AS last_ FROM dbo.Media WHERE Usage = 0 AND Status = 1 AND Display = 1 AND CreateDate >= @since;";

        var parameters = new[]
        {
            new System.Data.SqlClient.SqlParameter("@since", SqlDbType.DateTime)
            {
                // The SQL datetime type cannot hold dates before 1753-01-01. A since of
                // DateTime.MinValue is sent as 1753-01-01, which in effect matches every row.
                Value = ClampSqlDateTime(since)
            }
        };

        return ReadSingleAsync(sql, parameters, PreviewRow.From);
    }

    /// <summary>
    /// Keyset paging. Rows with a rowversion strictly greater than the cursor come back in
    /// ascending order, at most top of them. Passing the last row's rowVersion as the next cursor
    /// continues the page without repeating that row.
    /// </summary>
    public Task<List<MediaRow>> PollAsync(ImageNet5Cursor cursor, int top)
    {
        return ReadListAsync("SELECT TOP (@top) m.MediaUid, m.PatientUid, m.StoragePathUid, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion FROM dbo.Media m WHERE m.[timestamp] > @cursor ORDER BY m.[timestamp] ASC;", PageParameters(cursor, top), MediaRow.From);
    }

    public Task<List<OctDatasetRow>> PollOctAsync(ImageNet5Cursor cursor, int top)
    {
        // OUTER APPLY picks at most one StoragePaths row with Usage 5, preferring the higher
        // Available value and then the lower StoragePathUid. Datasets are still returned with
        // octRoot NULL when no such row exists.
        return ReadListAsync("SELECT TOP (@top) o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, RTRIM(o.DataTypeCode) AS dataTypeCode, RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r WHERE o.[timestamp] > @cursor ORDER BY o.[timestamp] ASC;", PageParameters(cursor, top), OctDatasetRow.From);
    }

    /// <summary>
    /// Page ordered newest-first within the open `(low, upper)` window.
    /// </summary>
    public Task<List<MediaRow>> PollNewestFirstAsync(ImageNet5Cursor low, ImageNet5Cursor upper, int top)
    {
        // Both bounds are exclusive, and rows come newest first. For example, with low 100 and
        // upper 200, rows 199 down to 101 qualify. Passing the smallest rowVersion of a page as
        // the next upper continues downward.
        return ReadListAsync("SELECT TOP (@top) m.MediaUid, m.PatientUid, m.StoragePathUid, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion FROM dbo.Media m WHERE m.[timestamp] > @cursor AND m.[timestamp] < @upper ORDER BY m.[timestamp] DESC;",
            NewestFirstPageParameters(low, upper, top), MediaRow.From);
    }

    /// <summary>
    /// OCT counterpart of PollNewestFirstAsync. It uses the same exclusive window and the same
    /// storage-root choice as PollOctAsync.
    /// </summary>
    public Task<List<OctDatasetRow>> PollOctNewestFirstAsync(ImageNet5Cursor low, ImageNet5Cursor upper, int top)
    {
        return ReadListAsync("SELECT TOP (@top) o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, RTRIM(o.DataTypeCode) AS dataTypeCode, RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r WHERE o.[timestamp] > @cursor AND o.[timestamp] < @upper ORDER BY o.[timestamp] DESC;",
            NewestFirstPageParameters(low, upper, top), OctDatasetRow.From);
    }

    /// <summary>
    /// One narrow query returning every Media row `<= end` with its row version,
    /// identity, patient, and capture date - no storage or blob columns.
    /// </summary>
    public Task<List<ImageNet5WalkRow>> ReadPhotoWalkListAsync(ImageNet5Cursor end)
    {
        // Unlike the polls, this walk is inclusive at end and has no ORDER BY, so rows arrive in
        // no guaranteed order. Column 0 is read as byte[] because of the binary(8) cast.
        return ReadListAsync(
            "SELECT CAST(m.[timestamp] AS binary(8)) AS rowVersion, m.MediaUid, m.PatientUid, m.CreateDate FROM dbo.Media m WHERE m.[timestamp] <= @end;",
            new[] { WalkEndParameter(end) },
            record => new ImageNet5WalkRow(
                ImageNet5Cursor.FromBytes((byte[])record.GetValue(0)),
                record.GetGuid(1),
                record.IsDBNull(2) ? null : record.GetGuid(2),
                record.IsDBNull(3) ? null : record.GetDateTime(3)));
    }

    public Task<List<ImageNet5WalkRow>> ReadOctWalkListAsync(ImageNet5Cursor end)
    {
        // The capture date falls back from MeasurementDateTime to SessionDate, and is null only
        // when both are NULL.
        return ReadListAsync(
            "SELECT CAST(o.[timestamp] AS binary(8)) AS rowVersion, o.OCTDatasetUid, o.PatientUid, o.MeasurementDateTime, o.SessionDate FROM dbo.OCTDS o WHERE o.[timestamp] <= @end;",
            new[] { WalkEndParameter(end) },
            record => new ImageNet5WalkRow(
                ImageNet5Cursor.FromBytes((byte[])record.GetValue(0)),
                record.GetGuid(1),
                record.IsDBNull(2) ? null : record.GetGuid(2),
                // MeasurementDateTime, else SessionDate.
                record.IsDBNull(3) ? (record.IsDBNull(4) ? null : record.GetDateTime(4))
                    : record.GetDateTime(3)));
    }

    private static System.Data.SqlClient.SqlParameter WalkEndParameter(ImageNet5Cursor end)
    {
        // Sent as binary(8), matching the CAST applied to the timestamp column in the walk
        // queries.
        return new System.Data.SqlClient.SqlParameter("@end", SqlDbType.Binary, 8)
        {
            Value = end.ToBytes()
        };
    }

    /// <summary>
    /// Named UID parameters for the ImageNet5Queries walk detail lookups.
    /// </summary>
    private static System.Data.SqlClient.SqlParameter[] WalkUidParameters(IReadOnlyList<Guid> uids)
    {
        // One uniqueidentifier parameter is created per UID, named by its index. The statement
        // builders receive uids.Count, so the parameter names and the statement agree only when
        // both are built from the same list.
        var parameters = new System.Data.SqlClient.SqlParameter[uids.Count];
        for (var i = 0; i < uids.Count; i++)
        {
            parameters[i] = new System.Data.SqlClient.SqlParameter(ImageNet5Queries.WalkUidParameter(i), SqlDbType.UniqueIdentifier)
            {
                Value = uids[i]
            };
        }
        return parameters;
    }

    /// <summary>
    /// Batched detail lookup by MediaUid; an empty or null list answers an empty
    /// result without a query.
    /// </summary>
    public Task<List<MediaRow>> ReadPhotoRowsAsync(IReadOnlyList<Guid> uids)
    {
        // The empty case returns a completed task and never touches the connection, which avoids
        // building a statement with zero parameters.
        return uids != null && uids.Count > 0
            ? ReadListAsync(ImageNet5Queries.PhotoRowsByUid(uids.Count), WalkUidParameters(uids), MediaRow.From)
            : Task.FromResult(new List<MediaRow>());
    }

    public Task<List<OctDatasetRow>> ReadOctRowsAsync(IReadOnlyList<Guid> uids)
    {
        return uids != null && uids.Count > 0
            ? ReadListAsync(ImageNet5Queries.OctRowsByUid(uids.Count), WalkUidParameters(uids), OctDatasetRow.From)
            : Task.FromResult(new List<OctDatasetRow>());
    }

    /// <summary>
    /// Live-schema twins of the base overloads: <paramref name="archiveColumns"/>
    /// selects statements that also read the OCT archive columns.
    /// </summary>
    public Task<List<OctDatasetRow>> PollOctAsync(ImageNet5Cursor cursor, int top, bool archiveColumns)
    {
        // archiveColumns only chooses which prepared statement runs. Paging and cursor validation
        // are the same as in the other PollOctAsync.
        return ReadListAsync(
            ImageNet5Queries.PollOctFor(archiveColumns), PageParameters(cursor, top), OctDatasetRow.From);
    }

    public Task<List<OctDatasetRow>> ReadOctRowsAsync(IReadOnlyList<Guid> uids, bool archiveColumns)
    {
        return uids != null && uids.Count > 0
            ? ReadListAsync(
                ImageNet5Queries.OctRowsByUid(uids.Count, archiveColumns), WalkUidParameters(uids),
                OctDatasetRow.From)
            : Task.FromResult(new List<OctDatasetRow>());
    }

    /// <summary>
    /// The number of archived OCT scans, or null when the count is unavailable.
    /// Best-effort - errors degrade to null.
    /// </summary>
    public async Task<long?> ReadOctArchivedCountAsync()
    {
        try
        {
            // ReadSingleAsync requires a reference type, so the long count is wrapped in a
            // one-element array. Convert.ToInt64 accepts the int that COUNT returns.
            var row = await ReadSingleAsync("SELECT COUNT(*) AS archived FROM dbo.OCTDS WHERE Archive = 1;", null,
                record => new[] { Convert.ToInt64(record.GetValue(0), CultureInfo.InvariantCulture) });
            return row == null ? null : row[0];
        }
        catch
        {
            // Every failure, including a translated SQL error, becomes null instead of
            // propagating.
            return null;
        }
    }

    /// <summary>
    /// The count of displayed photo-type media files, or null on any read problem.
    /// </summary>
    public async Task<long?> ReadAddedPhotoTypeCountAsync(bool octLane)
    {
        try
        {
            // With octLane 0 every displayed file with one of these extensions is counted. With 1,
            // rows whose trimmed ProcedureName equals 3DOCT00 ignoring case are left out. The IS
            // NULL test keeps rows with no procedure name, which the <> comparison alone would
            // drop. Unlike CountImagesAsync, .jpg and .jpeg are not in this list.
            var sql = "SELECT COUNT_BIG(*) AS total FROM dbo.Media m WHERE m.Usage = 0 AND m.Status = 1 AND m.Display = 1 AND LOWER(RTRIM(m.FileExt)) IN ('.png', '.bmp', '.tif', '.tiff') AND (@octLane = 0 OR RTRIM(m.ProcedureName) IS NULL OR UPPER(RTRIM(m.ProcedureName)) <> '3DOCT00');";

            var parameters = new[]
            {
                new System.Data.SqlClient.SqlParameter("@octLane", SqlDbType.Bit) { Value = octLane }
            };

            var row = await ReadSingleAsync(sql, parameters, CountRow.From);
            // row is null only if no row came back; any read problem lands in the catch below and
            // also yields null.
            return row == null ? null : row.Total;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public Task<PatientIdentityRow> ReadIdentityAsync(Guid patientUid)
    {
        // The LEFT JOIN keeps a patient without a Persons row, with the name, birth date and
        // gender columns NULL. An unknown patientUid yields null.
        var sql = "SELECT pa.PatientUid AS patientUid, pe.PersonUid AS personUid, RTRIM(pa.PatientIdentifier) AS mrn, RTRIM(pe.SurName) AS lastname, RTRIM(pe.ForeName) AS firstname, pe.BirthDate AS dob, pe.Gender AS gender FROM dbo.Patients pa LEFT JOIN dbo.Persons pe ON pe.PersonUid = pa.PersonUid WHERE pa.PatientUid = @patientUid;";

        var parameters = new[]
        {
            new System.Data.SqlClient.SqlParameter("@patientUid", SqlDbType.UniqueIdentifier) { Value = patientUid }
        };

        return ReadSingleAsync(sql, parameters, PatientIdentityRow.From);
    }

    public async Task<long> CountImagesAsync(string likePattern, DateTime? sinceLocal)
    {
        // Counts photos and OCT datasets together through UNION ALL. The inner join to Patients
        // drops items with no patient row. A NULL @since or @q disables that filter, and @q is
        // matched against the identifier, surname and forename.
        var count = await ReadSingleAsync("SELECT COUNT_BIG(*) AS total FROM (SELECT 'photo' AS kind, m.MediaUid AS uid, m.PatientUid AS patientUid, m.CreateDate AS captured, m.EyeType AS eyeType, CAST(NULL AS nvarchar(8)) AS eyeText, RTRIM(m.ProcedureName) AS descr, RTRIM(sp.Location) AS location, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, CAST(NULL AS int) AS datasetIdent FROM dbo.Media m LEFT JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid WHERE m.Usage = 0 AND m.Status = 1 AND m.Display = 1 AND LOWER(RTRIM(m.FileExt)) IN ('.jpg', '.jpeg', '.png', '.bmp', '.tif', '.tiff') UNION ALL SELECT 'oct', o.OCTDatasetUid, o.PatientUid, COALESCE(o.MeasurementDateTime, o.SessionDate), CAST(NULL AS int), RTRIM(o.Eye), RTRIM(o.ScanMode), r.octRoot, CAST(NULL AS nvarchar(255)), CAST(NULL AS nvarchar(16)), o.DatasetIdent FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r) x JOIN dbo.Patients pa ON pa.PatientUid = x.patientUid LEFT JOIN dbo.Persons pe ON pe.PersonUid = pa.PersonUid WHERE (@since IS NULL OR x.captured >= @since) AND (@q IS NULL OR RTRIM(pa.PatientIdentifier) LIKE @q OR RTRIM(pe.SurName) LIKE @q OR RTRIM(pe.ForeName) LIKE @q);",
            new[] { LikeParameter(likePattern), SinceParameter(sinceLocal) }, CountRow.From).ConfigureAwait(false);
        // COUNT_BIG always returns a row, and the null check falls back to 0.
        return count == null ? 0L : count.Total;
    }

    public Task<List<ImageListRow>> ListImagesAsync(string likePattern, DateTime? sinceLocal, int skip, int take, bool archiveColumns)
    {
        // These checks run before any task exists, so invalid arguments throw straight from the
        // call rather than through the returned task.
        if (skip < 0) throw new ArgumentOutOfRangeException("skip");
        if (take <= 0) throw new ArgumentOutOfRangeException("take");

        var sql = ImageNet5Queries.ImageListFor(archiveColumns);

        var parameters = new[]
        {
            LikeParameter(likePattern),
            SinceParameter(sinceLocal),
            new System.Data.SqlClient.SqlParameter("@skip", SqlDbType.Int) { Value = skip },
            new System.Data.SqlClient.SqlParameter("@take", SqlDbType.Int) { Value = take }
        };

        return ReadListAsync(sql, parameters, ImageListRow.From);
    }

    private static System.Data.SqlClient.SqlParameter SinceParameter(DateTime? sinceLocal)
    {
        // Without a date, DBNull makes the @since IS NULL branch true, so no date filter applies.
        return new System.Data.SqlClient.SqlParameter("@since", SqlDbType.DateTime)
        {
            Value = sinceLocal.HasValue ? ClampSqlDateTime(sinceLocal.Value) : DBNull.Value
        };
    }

    public Task<List<PatientPhotoRow>> ReadPatientPhotosAsync(Guid patientUid)
    {
        // MediaUid breaks ties between equal CreateDate values, so rows captured at the same
        // moment keep a stable order.
        var sql = "SELECT m.MediaUid, m.PatientUid, m.StoragePathUid, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion, RTRIM(sp.Location) AS location FROM dbo.Media m LEFT JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid WHERE m.PatientUid = @patientUid AND m.Usage = 0 AND m.Status = 1 AND m.Display = 1 ORDER BY m.CreateDate DESC, m.MediaUid;";

        var parameters = new[]
        {
            new System.Data.SqlClient.SqlParameter("@patientUid", SqlDbType.UniqueIdentifier) { Value = patientUid }
        };

        return ReadListAsync(sql, parameters, PatientPhotoRow.From);
    }

    /// <summary>
    /// archiveColumns chooses between statements built by ImageNet5Queries; both run with the same
    /// single patient parameter.
    /// </summary>
    public Task<List<OctDatasetRow>> ReadPatientOctScansAsync(Guid patientUid, bool archiveColumns)
    {
        var sql = ImageNet5Queries.PatientOctScansFor(archiveColumns);

        var parameters = new[]
        {
            new System.Data.SqlClient.SqlParameter("@patientUid", SqlDbType.UniqueIdentifier) { Value = patientUid }
        };

        return ReadListAsync(sql, parameters, OctDatasetRow.From);
    }

    private static System.Data.SqlClient.SqlParameter LikeParameter(string likePattern)
    {
        // A null or empty pattern becomes DBNull, which switches off the name and identifier
        // filter. Otherwise the pattern is sent as given, so it carries its own LIKE wildcards.
        return new System.Data.SqlClient.SqlParameter("@q", SqlDbType.NVarChar, 128)
        {
            Value = !string.IsNullOrEmpty(likePattern) ? likePattern : DBNull.Value
        };
    }

    public Task<ResolvedFileRow> ResolveAsync(Guid mediaUid)
    {
        // The inner join means a media row with no matching StoragePaths row resolves to null, the
        // same as an unknown mediaUid.
        var sql = "SELECT RTRIM(sp.Location) AS location, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt FROM dbo.Media m JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid WHERE m.MediaUid = @mediaUid;";

        var parameters = new[]
        {
            new System.Data.SqlClient.SqlParameter("@mediaUid", SqlDbType.UniqueIdentifier) { Value = mediaUid }
        };

        return ReadSingleAsync(sql, parameters, ResolvedFileRow.From);
    }

    /// <summary>
    /// Lists the user databases on a server for the source picker. Connects to the
    /// master catalog and reads sys.databases: user databases only (database_id > 4
    /// excludes master, tempdb, model, msdb) that are ONLINE, ordered by name.
    /// </summary>
    public static async Task<List<string>> ListDatabasesAsync(ImageNet5ConnectionSettings settings)
    {
        if (settings == null) throw new ArgumentNullException("settings");
        if (settings.Server.Length == 0) throw new InvalidOperationException("The IMAGEnet 5 SQL Server is not set.");

        // The settings are copied with the catalog swapped for master and the server, login and
        // auth mode kept. The using disposes the temporary reader once the names are read.
        using (var reader = await OpenAsync(new ImageNet5ConnectionSettings(
                settings.Server, ListDatabasesCatalog,
                settings.Login, settings.AuthMode)).ConfigureAwait(false))
        {
            return await reader.ReadListAsync(
                ListDatabasesSql, null,
                record => record.GetString(0)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The catalog a database-list fetch connects to.
    /// </summary>
    private const string ListDatabasesCatalog = "master";

    /// <summary>
    /// Command timeout, in seconds, of each schema signature probe.
    /// </summary>
    private const int SchemaScanQuerySeconds = 5;

    /// <summary>
    /// The schema scan's wall-clock budget; once it is spent the scan stops and
    /// reports itself incomplete.
    /// </summary>
    private static readonly TimeSpan SchemaScanBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// User databases that are ONLINE and that the login can access.
    /// </summary>
    private const string OpenableDatabasesSql =
        "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' AND HAS_DBACCESS(name) = 1";

    /// <summary>
    /// User databases that are ONLINE, ordered by name.
    /// </summary>
    internal const string ListDatabasesSql =
        @"SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' ORDER BY name";

    /// <summary>
    /// The schema scan: probes each accessible candidate database (up to
    /// <paramref name="limit"/> and within SchemaScanBudget) for the IMAGEnet 5
    /// signature columns, with a SchemaScanQuerySeconds timeout per probe. A SQL error
    /// on a probe counts as no match; a closed connection stops the scan as incomplete.
    /// </summary>
    public static async Task<ImageNet5SchemaScan> FindImageNetSchemaDatabasesAsync(
        ImageNet5ConnectionSettings settings, IEnumerable<string> candidates, int limit)
    {
        if (settings == null) throw new ArgumentNullException("settings");

        var result = new ImageNet5SchemaScan();
        // Without a server or a candidate list, the fresh result is returned and no connection is
        // opened.
        if (settings.Server.Length == 0 || candidates == null) return result;

        List<string> databases;
        using (var reader = await OpenAsync(new ImageNet5ConnectionSettings(
                settings.Server, ListDatabasesCatalog,
                settings.Login, settings.AuthMode)).ConfigureAwait(false))
        {
            // Only databases the login can access are kept, so a probe never targets a database
            // that would refuse access.
            databases = await reader.ReadListAsync(OpenableDatabasesSql, null,
                record => record.GetString(0)).ConfigureAwait(false);

            // Case-insensitive, so a candidate matches the server's database name regardless of
            // letter case.
            var names = new HashSet<string>(databases, StringComparer.OrdinalIgnoreCase);
            // Started after the listing query, so the 20-second budget covers only the probes.
            var deadline = Stopwatch.StartNew();

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                // 128 is the maximum length of a sysname. Skipped candidates do not count toward
                // Looked or the limit.
                if (candidate.Length > 128 || !names.Contains(candidate)) continue;

                // Checked before each probe. With limit 3 and five eligible candidates, three are
                // probed and the fourth marks the scan incomplete. A probe already running can
                // pass the budget by up to its own timeout. A limit of zero or less stops at the
                // first eligible candidate.
                if (result.Looked >= limit || deadline.Elapsed > SchemaScanBudget)
                {
                    result.Complete = false;
                    break;
                }

                result.Looked += 1;

                try
                {
                    // The signature probe counts every signature column; only a complete
                    // set marks the database as carrying the schema.
                    var sql = ImageNet5Queries.SchemaSignatureCount(candidate);

                    // Runs on the temporary reader's connection with the 5-second probe timeout
                    // instead of the 30 seconds CreateCommand would apply.
                    using (var command = new System.Data.SqlClient.SqlCommand(sql, reader.mConnection))
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandTimeout = SchemaScanQuerySeconds;

                        var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
                        // ExecuteScalarAsync returns a boxed object, so the match needs a boxed
                        // int equal to the signature column count. A NULL or a differently typed
                        // value counts as no match.
                        if (value is int && (int)value == ImageNet5DatabaseDiagnostics.SignatureColumns.Count)
                        {
                            result.WithTables.Add(candidate);
                        }
                    }
                }
                catch (System.Data.SqlClient.SqlException)
                {
                    // Any per-database refusal: not a signature database.
                }
                catch (InvalidOperationException)
                {
                    // The shared connection is closed, so every remaining candidate
                    // would fail as well.
                    result.Complete = false;
                    // Leaves the loop while the using still owns the connection, so the connection
                    // is released before the partial result is returned.
                    break;
                }
            }
        }

        return result;
    }

    public void Dispose()
    {
        // Exceptions while releasing the connection are discarded, so Dispose never throws.
        try { mConnection.Dispose(); } catch { }
    }

    private static System.Data.SqlClient.SqlParameter[] PageParameters(ImageNet5Cursor cursor, int top)
    {
        // The callers are not async, so these checks throw directly from PollAsync and the others
        // instead of through the returned task.
        if (cursor == null) throw new ArgumentNullException("cursor");
        if (top <= 0) throw new ArgumentOutOfRangeException("top");

        return new[]
        {
            new System.Data.SqlClient.SqlParameter("@top", SqlDbType.Int) { Value = top },
            new System.Data.SqlClient.SqlParameter("@cursor", SqlDbType.Binary, 8)
            {
                Value = cursor.ToBytes()
            }
        };
    }

    private static System.Data.SqlClient.SqlParameter[] NewestFirstPageParameters(
        ImageNet5Cursor low, ImageNet5Cursor upper, int top)
    {
        if (upper == null) throw new ArgumentNullException("upper");

        // Reuses PageParameters so low and top get the same validation, with @cursor carrying the
        // lower bound.
        var baseParameters = PageParameters(low, top);
        return new[]
        {
            baseParameters[0],
            baseParameters[1],
            new System.Data.SqlClient.SqlParameter("@upper", SqlDbType.Binary, 8) { Value = upper.ToBytes() }
        };
    }

    private static DateTime ClampSqlDateTime(DateTime value)
    {
        // 1753-01-01 is the earliest value the SQL datetime type accepts. The comparison ignores
        // Kind, so local and UTC inputs clamp alike.
        var min = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
        return value < min ? min : value;
    }

    /// <summary>
    /// The class constraint lets null mean that no row came back. CommandBehavior.SingleRow asks
    /// for only the first row; any further rows are ignored.
    /// </summary>
    private async Task<T> ReadSingleAsync<T>(string sql, System.Data.SqlClient.SqlParameter[] parameters,
        Func<IDataRecord, T> map) where T : class
    {
        try
        {
            using (var command = CreateCommand(sql, parameters))
            using (var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
            {
                // An empty result maps to null without calling map, so map never sees a reader
                // that is not on a row.
                if (!await reader.ReadAsync().ConfigureAwait(false)) return null;
                return map(reader);
            }
        }
        catch (System.Data.SqlClient.SqlException ex)
        {
            // Only SqlException is translated; mapping errors and other exceptions pass through
            // unchanged.
            throw ImageNet5SqlException.From(ex);
        }
    }

    private async Task<List<T>> ReadListAsync<T>(string sql, System.Data.SqlClient.SqlParameter[] parameters,
        Func<IDataRecord, T> map)
    {
        try
        {
            // Every row is read into memory before returning, and an empty result gives an empty
            // list rather than null.
            var list = new List<T>();
            using (var command = CreateCommand(sql, parameters))
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    list.Add(map(reader));
                }
            }
            return list;
        }
        catch (System.Data.SqlClient.SqlException ex)
        {
            throw ImageNet5SqlException.From(ex);
        }
    }

    private System.Data.SqlClient.SqlCommand CreateCommand(string sql, System.Data.SqlClient.SqlParameter[] parameters)
    {
        // Each call site builds fresh parameter objects, since a SqlParameter that already belongs
        // to another command's collection cannot be added again.
        var command = new System.Data.SqlClient.SqlCommand(sql, mConnection);
        command.CommandType = CommandType.Text;
        command.CommandTimeout = CommandTimeoutSeconds;

        if (parameters != null)
        {
            foreach (var parameter in parameters)
            {
                command.Parameters.Add(parameter);
            }
        }

        return command;
    }
}
