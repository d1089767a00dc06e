using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORVIDEX.Core.Ingest;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
// Reads the OptosAdvance image index (SQL Server, NILDB by default) over one
// connection. No Optos Advance SQL exists in this repository: the schema below
// (dbo.Patient, dbo.Study, dbo.Image and their columns) is inferred from the
// callers (the connector's reads) and from Core's OptosAdvanceIndexRow,
// OptosAdvanceVisitRow and OptosAdvanceIndexPlanner.
public sealed partial class OptosAdvanceIndexReader : IDisposable
{
	private const int CommandTimeoutSeconds = 30;

	// One photo row with its visit and patient.
	private const string RowSelect =
		"SELECT i.ImageDbId, i.StudyDbId, s.StudyInstanceUid, i.FilePath, i.CapturedAt, i.StoredAt, " +
		"p.AdvanceCode, p.PatientId, p.FamilyName, p.GivenName, p.BirthDate, " +
		"i.IsCompanion, i.IsOffline, i.IsRejected " +
		"FROM dbo.Image i JOIN dbo.Study s ON s.StudyDbId = i.StudyDbId JOIN dbo.Patient p ON p.PatientDbId = s.PatientDbId ";

	// A visit matches the search by patient name, id or Optos code.
	private const string SearchWhere =
		"(@search IS NULL OR p.FamilyName LIKE @search OR p.GivenName LIKE @search OR p.PatientId LIKE @search OR p.AdvanceCode LIKE @search)";

	private readonly SqlConnection mConnection;

	private OptosAdvanceIndexReader(SqlConnection connection)
	{
		mConnection = connection;
	}

	// The index database's data file, when SQL Server reports it.
	public string StoreDatabasePath { get; private set; }

	// The folder Optos Advance stores its photos in (the common folder of its newest files).
	public string StoreFolderPath { get; private set; }

	// The root the index's file paths are resolved against.
	public string RootPath
	{
		get { return StoreFolderPath; }
	}

	public sealed class HealthRow
	{
		public long Instances { get; internal set; }
		public DateTime? Newest { get; internal set; }
	}

	public static async Task<OptosAdvanceIndexReader> OpenAsync(OptosAdvanceIndexConnectionSettings settings)
	{
		if (settings == null) throw new ArgumentNullException("settings");
		SqlConnection connection = await ConnectAsync(settings).ConfigureAwait(false);
		var reader = new OptosAdvanceIndexReader(connection);
		try
		{
			reader.StoreDatabasePath = await reader.ReadScalarAsync<string>(
				"SELECT TOP 1 physical_name FROM sys.database_files WHERE type = 0", null).ConfigureAwait(false);
			List<string> newest = await reader.ReadNewestPathsAsync().ConfigureAwait(false);
			reader.StoreFolderPath = CommonFolderOf(newest);
		}
		catch
		{
			reader.Dispose();
			throw;
		}
		return reader;
	}

	// The databases of the server that are online, by name.
	public static async Task<List<string>> ListDatabasesAsync(OptosAdvanceIndexConnectionSettings settings)
	{
		if (settings == null) throw new ArgumentNullException("settings");
		using (SqlConnection connection = await ConnectAsync(settings.WithDatabase("master")).ConfigureAwait(false))
		using (var reader = new OptosAdvanceIndexReader(connection))
		{
			return await reader.ReadListAsync(
				"SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' ORDER BY name",
				null, record => record.GetString(0)).ConfigureAwait(false);
		}
	}

	private static async Task<SqlConnection> ConnectAsync(OptosAdvanceIndexConnectionSettings settings)
	{
		string password = null;
		if (!settings.UsesWindowsAuth && !OptosAdvanceCredentials.TryGet(settings.Login, out password))
			throw new InvalidOperationException("The OptosAdvance SQL password is not stored.");
		var connection = new SqlConnection(settings.BuildConnectionString(password));
		try
		{
			await connection.OpenAsync().ConfigureAwait(false);
		}
		catch (SqlException ex)
		{
			// The failure categories the connector's diagnosis words its causes by.
			connection.Dispose();
			throw ImageNet5SqlException.From(ex);
		}
		catch
		{
			connection.Dispose();
			throw;
		}
		return connection;
	}

	public Task<HealthRow> ReadHealthAsync()
	{
		return ReadSingleAsync("SELECT COUNT_BIG(*), MAX(CapturedAt) FROM dbo.Image WHERE IsCompanion = 0", null,
			record => new HealthRow
			{
				Instances = record.IsDBNull(0) ? 0L : Convert.ToInt64(record.GetValue(0), CultureInfo.InvariantCulture),
				Newest = NullableDate(record, 1)
			});
	}

	// The file paths of the newest stored photos, newest first.
	public Task<List<string>> ReadNewestPathsAsync()
	{
		return ReadListAsync("SELECT TOP 20 FilePath FROM dbo.Image WHERE FilePath IS NOT NULL ORDER BY ImageDbId DESC", null,
			record => record.GetString(0));
	}

	// [0] the photo rows of the index, [1] the newest photo id: the source side of the transfer census.
	public async Task<long[]> ReadTransferSourceAsync()
	{
		long[] source = await ReadSingleAsync("SELECT COUNT_BIG(*), ISNULL(MAX(ImageDbId), 0) FROM dbo.Image WHERE IsCompanion = 0", null,
			record => new long[] { Convert.ToInt64(record.GetValue(0), CultureInfo.InvariantCulture), Convert.ToInt64(record.GetValue(1), CultureInfo.InvariantCulture) })
			.ConfigureAwait(false);
		return source ?? new long[] { 0L, 0L };
	}

	// Walks every visit up to the ceiling id taken since sinceLocal, handing on its capture
	// time, its ingest folder and whether Optos accepted and copied it.
	public async Task ReadTransferCensusAsync(long ceiling, DateTime sinceLocal, Action<DateTime, string, bool, bool> visit)
	{
		if (visit == null) throw new ArgumentNullException("visit");
		List<object[]> rows = await ReadListAsync(
			"SELECT s.StudyDateTime, s.IngestFolder, s.Accepted, s.Copied FROM dbo.Study s " +
			"WHERE s.StudyDateTime >= @since AND EXISTS (SELECT 1 FROM dbo.Image i WHERE i.StudyDbId = s.StudyDbId AND i.ImageDbId <= @ceiling) " +
			"ORDER BY s.StudyDbId",
			new[] { SinceParameter(sinceLocal), new SqlParameter("@ceiling", SqlDbType.BigInt) { Value = ceiling } },
			record => new object[] { NullableDate(record, 0), record.IsDBNull(1) ? null : record.GetString(1), Flag(record, 2), Flag(record, 3) })
			.ConfigureAwait(false);
		foreach (object[] row in rows)
		{
			if (row[0] == null) continue;
			visit((DateTime)row[0], (string)row[1], (bool)row[2], (bool)row[3]);
		}
	}

	// The photo rows of one visit.
	public Task<List<OptosAdvanceIndexRow>> ReadVisitFilesAsync(int studyDbId)
	{
		return ReadListAsync(RowSelect + "WHERE i.StudyDbId = @study ORDER BY i.ImageDbId",
			new[] { new SqlParameter("@study", SqlDbType.Int) { Value = studyDbId } }, MapRow);
	}

	// The photos of a visit by its study UID (companion files are not photos).
	public async Task<int> CountStudyPhotosAsync(string studyInstanceUid)
	{
		long? count = await ReadScalarAsync<long?>(
			"SELECT COUNT_BIG(*) FROM dbo.Image i JOIN dbo.Study s ON s.StudyDbId = i.StudyDbId WHERE s.StudyInstanceUid = @uid AND i.IsCompanion = 0",
			new[] { new SqlParameter("@uid", SqlDbType.NVarChar, 128) { Value = (object)studyInstanceUid ?? DBNull.Value } })
			.ConfigureAwait(false);
		return (int)Math.Min(int.MaxValue, count ?? 0L);
	}

	// The rows of the given photo ids (ids no longer in the index are left out).
	public async Task<List<OptosAdvanceIndexRow>> ReadBackfillRowsAsync(List<long> ids)
	{
		var rows = new List<OptosAdvanceIndexRow>();
		if (ids == null || ids.Count == 0) return rows;
		const int chunk = 500;
		for (int start = 0; start < ids.Count; start += chunk)
		{
			string list = string.Join(",", ids.Skip(start).Take(chunk).Select(id => id.ToString(CultureInfo.InvariantCulture)));
			rows.AddRange(await ReadListAsync(RowSelect + "WHERE i.ImageDbId IN (" + list + ")", null, MapRow).ConfigureAwait(false));
		}
		return rows;
	}

	// Every photo up to the ceiling id taken since sinceLocal, as history walk entries.
	public Task<List<HistoryWalkEntry>> ReadBackfillManifestAsync(long ceiling, DateTime sinceLocal)
	{
		return ReadListAsync(RowSelect + "WHERE i.ImageDbId <= @ceiling AND i.CapturedAt >= @since AND i.IsCompanion = 0 ORDER BY i.ImageDbId",
			new[] { new SqlParameter("@ceiling", SqlDbType.BigInt) { Value = ceiling }, SinceParameter(sinceLocal) },
			record =>
			{
				OptosAdvanceIndexRow row = MapRow(record);
				return new HistoryWalkEntry(row.Id,
					OptosAdvanceIndexPlanner.PatientKeyOf(row.PatientId, row.PatientFamilyName, row.PatientGivenName, row.PatientDateOfBirth),
					row.CapturedAt ?? DateTime.MinValue);
			});
	}

	// The visits since sinceLocal matching the search.
	public async Task<long> CountVisitsAsync(DateTime sinceLocal, string search)
	{
		long? count = await ReadScalarAsync<long?>(
			"SELECT COUNT_BIG(*) FROM dbo.Study s JOIN dbo.Patient p ON p.PatientDbId = s.PatientDbId WHERE s.StudyDateTime >= @since AND " + SearchWhere,
			new[] { SinceParameter(sinceLocal), SearchParameter(search) }).ConfigureAwait(false);
		return count ?? 0L;
	}

	// One page of the visits since sinceLocal matching the search, newest first.
	public Task<List<OptosAdvanceVisitRow>> ReadVisitsAsync(DateTime sinceLocal, string search, int skip, int take)
	{
		return ReadListAsync(
			"SELECT s.StudyDbId, s.StudyInstanceUid, p.FamilyName, p.GivenName, p.PatientId, p.BirthDate, p.Sex, s.StudyDateTime, " +
			"(SELECT COUNT(*) FROM dbo.Image i WHERE i.StudyDbId = s.StudyDbId AND i.IsCompanion = 0), s.OriginName " +
			"FROM dbo.Study s JOIN dbo.Patient p ON p.PatientDbId = s.PatientDbId WHERE s.StudyDateTime >= @since AND " + SearchWhere +
			" ORDER BY s.StudyDateTime DESC, s.StudyDbId DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY",
			new[]
			{
				SinceParameter(sinceLocal), SearchParameter(search),
				new SqlParameter("@skip", SqlDbType.Int) { Value = Math.Max(0, skip) },
				new SqlParameter("@take", SqlDbType.Int) { Value = Math.Max(1, take) }
			},
			record => new OptosAdvanceVisitRow(record.GetInt32(0), Text(record, 1), Text(record, 2), Text(record, 3), Text(record, 4),
				NullableDate(record, 5), Text(record, 6), NullableDate(record, 7), Convert.ToInt32(record.GetValue(8), CultureInfo.InvariantCulture), Text(record, 9)));
	}

	public void Dispose()
	{
		try { mConnection.Dispose(); } catch { }
	}

	private static OptosAdvanceIndexRow MapRow(IDataRecord record)
	{
		return new OptosAdvanceIndexRow
		{
			Id = Convert.ToInt64(record.GetValue(0), CultureInfo.InvariantCulture),
			StudyDbId = Convert.ToInt32(record.GetValue(1), CultureInfo.InvariantCulture),
			StudyInstanceUid = Text(record, 2),
			FilePath = Text(record, 3),
			CapturedAt = NullableDate(record, 4),
			StoredAt = NullableDate(record, 5),
			AdvanceCode = Text(record, 6),
			PatientId = Text(record, 7),
			PatientFamilyName = Text(record, 8),
			PatientGivenName = Text(record, 9),
			PatientDateOfBirth = NullableDate(record, 10),
			IsCompanion = Flag(record, 11),
			IsOffline = Flag(record, 12),
			IsRejected = Flag(record, 13)
		};
	}

	private static string Text(IDataRecord record, int i)
	{
		return record.IsDBNull(i) ? null : Convert.ToString(record.GetValue(i), CultureInfo.InvariantCulture);
	}

	private static DateTime? NullableDate(IDataRecord record, int i)
	{
		return record.IsDBNull(i) ? null : record.GetDateTime(i);
	}

	private static bool Flag(IDataRecord record, int i)
	{
		return !record.IsDBNull(i) && Convert.ToBoolean(record.GetValue(i), CultureInfo.InvariantCulture);
	}

	private static SqlParameter SinceParameter(DateTime sinceLocal)
	{
		DateTime min = new DateTime(1753, 1, 1);
		return new SqlParameter("@since", SqlDbType.DateTime) { Value = sinceLocal < min ? min : sinceLocal };
	}

	private static SqlParameter SearchParameter(string search)
	{
		string text = (search ?? string.Empty).Trim();
		object value = text.Length == 0 ? DBNull.Value
            : "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
		return new SqlParameter("@search", SqlDbType.NVarChar, 256) { Value = value };
	}

	// The longest folder all the paths share.
	private static string CommonFolderOf(List<string> paths)
	{
		List<string> folders = (paths ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p))
			.Select(p => Path.GetDirectoryName(p.Trim())).Where(f => !string.IsNullOrEmpty(f)).ToList();
		if (folders.Count == 0) return null;
		string common = folders[0];
		foreach (string folder in folders.Skip(1))
		{
			while (common != null && !(folder.Equals(common, StringComparison.OrdinalIgnoreCase)
				|| folder.StartsWith(common.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase)
				|| folder.StartsWith(common.TrimEnd('\\', '/') + "/", StringComparison.OrdinalIgnoreCase)))
			{
				common = Path.GetDirectoryName(common);
			}
		}
		return string.IsNullOrEmpty(common) ? null : common;
	}

	private async Task<T> ReadScalarAsync<T>(string sql, SqlParameter[] parameters)
	{
		using (SqlCommand command = CreateCommand(sql, parameters))
		{
			object value = await command.ExecuteScalarAsync().ConfigureAwait(false);
			if (value == null || value is DBNull) return default(T);
			Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}
	}

	private async Task<T> ReadSingleAsync<T>(string sql, SqlParameter[] parameters, Func<IDataRecord, T> map) where T : class
	{
		using (SqlCommand command = CreateCommand(sql, parameters))
		using (SqlDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow).ConfigureAwait(false))
		{
			if (!await reader.ReadAsync().ConfigureAwait(false)) return null;
			return map(reader);
		}
	}

	private async Task<List<T>> ReadListAsync<T>(string sql, SqlParameter[] parameters, Func<IDataRecord, T> map)
	{
		var list = new List<T>();
		using (SqlCommand command = CreateCommand(sql, parameters))
		using (SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
		{
			while (await reader.ReadAsync().ConfigureAwait(false))
			{
				list.Add(map(reader));
			}
		}
		return list;
	}

	private SqlCommand CreateCommand(string sql, SqlParameter[] parameters)
	{
		var command = new SqlCommand(sql, mConnection);
		command.CommandType = CommandType.Text;
		command.CommandTimeout = CommandTimeoutSeconds;
		if (parameters != null)
		{
			foreach (SqlParameter parameter in parameters) command.Parameters.Add(parameter);
		}
		return command;
	}
}
}
