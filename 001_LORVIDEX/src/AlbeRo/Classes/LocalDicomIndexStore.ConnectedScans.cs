using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Windows.Storage;

namespace AlbeRo.Classes
{
    internal sealed partial class LocalDicomIndexStore
    {
        /// <summary>How many studies reached this PC's DICOM store since the given time (UTC).</summary>
        public async Task<int> CountStudiesReceivedSinceAsync(DateTimeOffset sinceUtc)
        {
            await InitializeAsync().ConfigureAwait(false);
            StorageFile databaseFile = await EnsureDatabaseFileAsync().ConfigureAwait(false);
            using (SqliteConnection connection = OpenConnection(databaseFile.Path))
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(DISTINCT COALESCE(study_instance_uid, sop_instance_uid)) FROM dicom_instances WHERE received_utc >= $since AND (source_kind IS NULL OR source_kind <> 'imginbox-cache');";
                command.Parameters.AddWithValue("$since", sinceUtc.ToUniversalTime().ToString("O"));
                object count = command.ExecuteScalar();
                return count == null || count is DBNull ? 0 : Convert.ToInt32(count);
            }
        }
    }
}
