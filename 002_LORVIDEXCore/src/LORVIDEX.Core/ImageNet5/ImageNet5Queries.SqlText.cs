using System;
using System.Globalization;
using System.Text;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// Parameterised read-only SQL for the IMAGEnet 5 SQL Server database (schema established from a live
    /// instance - do not guess). Every query is SELECT-only with @ parameters; literals in the shapes below are
    /// fixed constants, never built from caller input.
    /// </summary>
    public static class ImageNet5Queries
    {
        /// <summary>
        /// Cursor poll: media rows with timestamp strictly greater than @cursor, ordered oldest-first (the
        /// channel orders and advances by its own in-memory watermark, not by trusting this order).
        /// </summary>
        public const string Poll =
            "SELECT TOP (@top) m.MediaUid, m.PatientUid, m.StoragePathUid, " +
            "RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, " +
            "m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, " +
            "m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.Media m WHERE m.[timestamp] > @cursor ORDER BY m.[timestamp] ASC;";

        /// <summary>
        /// A poll of the rows between @cursor and a known upper bound (@upper, exclusive), newest first, so the
        /// most recent rows below the bound come back within the @top limit.
        /// </summary>
        public const string PollNewestFirst =
            "SELECT TOP (@top) m.MediaUid, m.PatientUid, m.StoragePathUid, " +
            "RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, " +
            "m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, " +
            "m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.Media m WHERE m.[timestamp] > @cursor AND m.[timestamp] < @upper ORDER BY m.[timestamp] DESC;";

        private const string PollSelect =
            "SELECT TOP (@top) m.MediaUid, m.PatientUid, m.StoragePathUid, " +
            "RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, " +
            "m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, " +
            "m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.Media m ";

        private const string PhotoColumns =
            "m.MediaUid, m.PatientUid, m.StoragePathUid, " +
            "RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, " +
            "m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, " +
            "m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion ";

        /// <summary>
        /// A cheap inventory for the bounded full-walk fallback: durable source version, row identity,
        /// patient and source time, but not filenames or metadata.
        /// </summary>
        public const string PhotoWalkList =
            "SELECT CAST(m.[timestamp] AS binary(8)) AS rowVersion, m.MediaUid, m.PatientUid, m.CreateDate " +
            "FROM dbo.Media m WHERE m.[timestamp] <= @end;";

        /// <summary>
        /// The matching bounded OCT inventory for the same first-to-last full-walk fallback.
        /// </summary>
        public const string OctWalkList =
            "SELECT CAST(o.[timestamp] AS binary(8)) AS rowVersion, o.OCTDatasetUid, o.PatientUid, " +
            "o.MeasurementDateTime, o.SessionDate " +
            "FROM dbo.OCTDS o WHERE o.[timestamp] <= @end;";

        private const string OctArchiveColumns =
            "o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, RTRIM(o.DataTypeCode) AS dataTypeCode, " +
            "RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, o.SessionDate, o.MeasurementDateTime, " +
            // If-Archive state: Archive=1 means the dataset is not online, so its live folder may be empty.
            "RTRIM(o.MachineSerialNumber) AS machineSerialNumber, r.octRoot, " +
            "CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
            ", o.Archive AS archive, o.DiskNumber AS diskNumber ";

        /// <summary>Count of archived OCT datasets ([OCTDS] Archive=1).</summary>
        public const string OctArchiveCount =
            "SELECT COUNT(*) AS archived FROM dbo.OCTDS WHERE Archive = 1;";

        /// <summary>
        /// Count of finished preview photos (Usage=0/Status=1/Display=1) with a .png, .bmp, .tif or .tiff
        /// extension; when @octLane is non-zero, rows whose procedure is 3DOCT00 are left out.
        /// </summary>
        public const string AddedPhotoTypeCount =
            "SELECT COUNT_BIG(*) AS total FROM dbo.Media m " +
            "WHERE m.Usage = 0 AND m.Status = 1 AND m.Display = 1 " +
            "AND LOWER(RTRIM(m.FileExt)) IN ('.png', '.bmp', '.tif', '.tiff') " +
            "AND (@octLane = 0 OR RTRIM(m.ProcedureName) IS NULL OR UPPER(RTRIM(m.ProcedureName)) <> '3DOCT00');";

        /// <summary>
        /// OCT cursor poll with the OCT archive root resolved relationally:
        /// StoragePaths.Usage = 5 is the archive row. If Usage 5 ever has more than one row, TOP (1) picks the
        /// most available one, then the lowest StoragePathUid.
        /// </summary>
        public const string PollOct =
            "SELECT TOP (@top) o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, " +
            "RTRIM(o.DataTypeCode) AS dataTypeCode, RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, " +
            "o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, " +
            "r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r " +
            "WHERE o.[timestamp] > @cursor ORDER BY o.[timestamp] ASC;";

        /// <summary>Bounded, newest-first poll of rows between @cursor and the captured upper bound (exclusive).</summary>
        public const string PollOctNewestFirst =
            "SELECT TOP (@top) o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, " +
            "RTRIM(o.DataTypeCode) AS dataTypeCode, RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, " +
            "o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, " +
            "r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r " +
            "WHERE o.[timestamp] > @cursor AND o.[timestamp] < @upper ORDER BY o.[timestamp] DESC;";

        private const string PollOctSelect =
            "SELECT TOP (@top) o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, " +
            "RTRIM(o.DataTypeCode) AS dataTypeCode, RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, " +
            "o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, " +
            "r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r ";

        private const string OctColumns =
            "o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, " +
            "RTRIM(o.DataTypeCode) AS dataTypeCode, RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, " +
            "o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, " +
            "r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion ";

        private const string OctFrom =
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r ";

        /// <summary>Fresh identity fetch (existing patients have no rowversion, so freshness is by fetch).</summary>
        public const string Identity =
            "SELECT pa.PatientUid AS patientUid, pe.PersonUid AS personUid, " +
            "RTRIM(pa.PatientIdentifier) AS mrn, RTRIM(pe.SurName) AS lastname, RTRIM(pe.ForeName) AS firstname, " +
            "pe.BirthDate AS dob, pe.Gender AS gender " +
            "FROM dbo.Patients pa LEFT JOIN dbo.Persons pe ON pe.PersonUid = pa.PersonUid " +
            "WHERE pa.PatientUid = @patientUid;";

        public const string OctIdentity =
            "SELECT pa.PatientUid AS patientUid, pe.PersonUid AS personUid, " +
            "RTRIM(pa.PatientIdentifier) AS mrn, RTRIM(pe.SurName) AS lastname, RTRIM(pe.ForeName) AS firstname, " +
            "pe.BirthDate AS dob, pe.Gender AS gender " +
            "FROM dbo.Patients pa LEFT JOIN dbo.Persons pe ON pe.PersonUid = pa.PersonUid " +
            "WHERE pa.PatientUid = @patientUid;";

        /// <summary>Resolve one media row to its storage location plus file name (extension driven by FileExt).</summary>
        public const string Resolve =
            "SELECT RTRIM(sp.Location) AS location, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt " +
            "FROM dbo.Media m JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid " +
            "WHERE m.MediaUid = @mediaUid;";

        /// <summary>
        /// Database health/identification shape: server/db identification, collation, row counts of Media and
        /// Patients and the MAX over [Media].[timestamp].
        /// No WITH (NOLOCK) (read-committed only).
        /// </summary>
        public const string Health =
            "SELECT DB_NAME() AS db, @@SERVERNAME AS srv, d.create_date AS createDate, d.collation_name AS collationName, " +
            "(SELECT COUNT(*) FROM dbo.Media) AS mediaRows, (SELECT COUNT(*) FROM dbo.Patients) AS patientRows, " +
            "(SELECT CAST(MAX(CAST([timestamp] AS bigint)) AS binary(8)) FROM dbo.Media) AS maxRowVersion " +
            "FROM sys.databases d WHERE d.database_id = DB_ID();";

        /// <summary>
        /// Preview-channel-scoped session/significance check: only rows AdmitChange could actually admit
        /// (Usage=0/Status=1/Display=1), so a session probe never surfaces non-preview monitor activity. n = 0 is
        /// significant, so first_/last_ stay null on an empty result set rather than falling back to whole-table bounds.
        /// </summary>
        public const string PreviewSince =
            "SELECT COUNT(*) AS n, MIN(CreateDate) AS first_, MAX(CreateDate) AS last_ " +
            "FROM dbo.Media WHERE Usage = 0 AND Status = 1 AND Display = 1 AND CreateDate >= @since;";

        /// <summary>
        /// Storage root inventory: the whole (small) StoragePaths set in numeric Usage order, with
        /// location (path root) and available (free-space gate).
        /// </summary>
        public const string StorageRoots =
            "SELECT Usage, RTRIM(Location) AS location, Available FROM dbo.StoragePaths ORDER BY Usage;";

        /// <summary>
        /// OCT presence probe: a bare COUNT(*) + MAX(SessionDate) over OCTDS, with no @-params.
        /// </summary>
        public const string OctPresence =
            "SELECT COUNT(*) AS octDatasets, MAX(SessionDate) AS lastOct FROM dbo.OCTDS;";

        /// <summary>
        /// Per-table schema-signature probe: returns the column names on the five tables the queries project,
        /// in table and ordinal order. @-free.
        /// </summary>
        public const string SchemaColumns =
            "SELECT TABLE_NAME AS tableName, COLUMN_NAME AS columnName " +
            "FROM INFORMATION_SCHEMA.COLUMNS " +
            "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME IN ('Media', 'Patients', 'Persons', 'StoragePaths', 'OCTDS') " +
            "ORDER BY TABLE_NAME, ORDINAL_POSITION;";

        /// <summary>
        /// IMAGEnet library view: a UNION of finished preview photos (Usage=0/Status=1/Display=1, image extensions
        /// only) and all OCT datasets, projected as one row shape and filtered by @q (MRN/name)
        /// and @since (captured >= threshold), then ranked newest-first over the whole filtered set; the outer
        /// SELECT keeps only the @skip/@take page window. ORDER BY x.captured DESC, x.uid is a deterministic
        /// tie-break for page boundaries when rows share capture timestamps.
        /// </summary>
        public const string ImageList =
            "SELECT i.kind, i.uid, i.patientUid, i.mrn, i.lastname, i.firstname, i.captured, " +
            "i.eyeType, i.eyeText, i.descr, i.location, i.fileName, i.fileExt, i.datasetIdent FROM (" +
            "SELECT x.kind, x.uid, x.patientUid, RTRIM(pa.PatientIdentifier) AS mrn, RTRIM(pe.SurName) AS lastname, " +
            "RTRIM(pe.ForeName) AS firstname, x.captured, x.eyeType, x.eyeText, x.descr, x.location, x.fileName, x.fileExt, x.datasetIdent, " +
            "ROW_NUMBER() OVER (ORDER BY x.captured DESC, x.uid) AS rowNumber FROM (" +
            "SELECT 'photo' AS kind, m.MediaUid AS uid, m.PatientUid AS patientUid, m.CreateDate AS captured, " +
            "m.EyeType AS eyeType, CAST(NULL AS nvarchar(8)) AS eyeText, RTRIM(m.ProcedureName) AS descr, RTRIM(sp.Location) AS location, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, CAST(NULL AS int) AS datasetIdent " +
            "FROM dbo.Media m LEFT JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid " +
            "WHERE m.Usage = 0 AND m.Status = 1 AND m.Display = 1 AND LOWER(RTRIM(m.FileExt)) IN ('.jpg', '.jpeg', '.png', '.bmp', '.tif', '.tiff') " +
            "UNION ALL " +
            "SELECT 'oct', o.OCTDatasetUid, o.PatientUid, COALESCE(o.MeasurementDateTime, o.SessionDate), " +
            "CAST(NULL AS int), RTRIM(o.Eye), RTRIM(o.ScanMode), r.octRoot, CAST(NULL AS nvarchar(255)), CAST(NULL AS nvarchar(16)), o.DatasetIdent " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r) x " +
            "JOIN dbo.Patients pa ON pa.PatientUid = x.patientUid LEFT JOIN dbo.Persons pe ON pe.PersonUid = pa.PersonUid " +
            "WHERE (@since IS NULL OR x.captured >= @since) " +
            "AND (@q IS NULL OR RTRIM(pa.PatientIdentifier) LIKE @q OR RTRIM(pe.SurName) LIKE @q OR RTRIM(pe.ForeName) LIKE @q)) i " +
            "WHERE i.rowNumber > @skip AND i.rowNumber <= @skip + @take ORDER BY i.rowNumber;";

        /// <summary>Total match count under the same union and filter as ImageList, so the UI can page.</summary>
        public const string ImageListCount =
            "SELECT COUNT_BIG(*) AS total FROM (" +
            "SELECT 'photo' AS kind, m.MediaUid AS uid, m.PatientUid AS patientUid, m.CreateDate AS captured, " +
            "m.EyeType AS eyeType, CAST(NULL AS nvarchar(8)) AS eyeText, RTRIM(m.ProcedureName) AS descr, RTRIM(sp.Location) AS location, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, CAST(NULL AS int) AS datasetIdent " +
            "FROM dbo.Media m LEFT JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid " +
            "WHERE m.Usage = 0 AND m.Status = 1 AND m.Display = 1 AND LOWER(RTRIM(m.FileExt)) IN ('.jpg', '.jpeg', '.png', '.bmp', '.tif', '.tiff') " +
            "UNION ALL " +
            "SELECT 'oct', o.OCTDatasetUid, o.PatientUid, COALESCE(o.MeasurementDateTime, o.SessionDate), " +
            "CAST(NULL AS int), RTRIM(o.Eye), RTRIM(o.ScanMode), r.octRoot, CAST(NULL AS nvarchar(255)), CAST(NULL AS nvarchar(16)), o.DatasetIdent " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r) x " +
            "JOIN dbo.Patients pa ON pa.PatientUid = x.patientUid LEFT JOIN dbo.Persons pe ON pe.PersonUid = pa.PersonUid " +
            "WHERE (@since IS NULL OR x.captured >= @since) " +
            "AND (@q IS NULL OR RTRIM(pa.PatientIdentifier) LIKE @q OR RTRIM(pe.SurName) LIKE @q OR RTRIM(pe.ForeName) LIKE @q);";

        private const string ImageUnion =
            "SELECT 'photo' AS kind, m.MediaUid AS uid, m.PatientUid AS patientUid, m.CreateDate AS captured, " +
            "m.EyeType AS eyeType, CAST(NULL AS nvarchar(8)) AS eyeText, RTRIM(m.ProcedureName) AS descr, RTRIM(sp.Location) AS location, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, CAST(NULL AS int) AS datasetIdent " +
            "FROM dbo.Media m LEFT JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid " +
            "WHERE m.Usage = 0 AND m.Status = 1 AND m.Display = 1 AND LOWER(RTRIM(m.FileExt)) IN ('.jpg', '.jpeg', '.png', '.bmp', '.tif', '.tiff') " +
            "UNION ALL " +
            "SELECT 'oct', o.OCTDatasetUid, o.PatientUid, COALESCE(o.MeasurementDateTime, o.SessionDate), " +
            "CAST(NULL AS int), RTRIM(o.Eye), RTRIM(o.ScanMode), r.octRoot, CAST(NULL AS nvarchar(255)), CAST(NULL AS nvarchar(16)), o.DatasetIdent " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r";

        /// <summary>A patient's own preview photos, across every procedure/session, newest first.</summary>
        public const string PatientPhotos =
            "SELECT m.MediaUid, m.PatientUid, m.StoragePathUid, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, " +
            "m.CreateDate, m.SessionDate, m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, " +
            "m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion, RTRIM(sp.Location) AS location " +
            "FROM dbo.Media m LEFT JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid " +
            "WHERE m.PatientUid = @patientUid AND m.Usage = 0 AND m.Status = 1 AND m.Display = 1 " +
            "ORDER BY m.CreateDate DESC, m.MediaUid;";

        /// <summary>A patient's own OCT datasets, for picking the scan to export; newest measurement first.</summary>
        public const string PatientOctScans =
            "SELECT o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, RTRIM(o.DataTypeCode) AS dataTypeCode, " +
            "RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, " +
            "r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r " +
            "WHERE o.PatientUid = @patientUid " +
            "ORDER BY o.MeasurementDateTime DESC, o.SessionDate DESC, o.OCTDatasetUid;";

        /// <summary>Media rows by explicit identity, shaped exactly as the polled listener receives a current row.</summary>
        public static string PhotoRowsByUid(int count)
        {
            return
                "SELECT m.MediaUid, m.PatientUid, m.StoragePathUid, " +
                "RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, m.CreateDate, m.SessionDate, " +
                "m.EyeType, m.EyeField, m.Usage, m.Status, m.Display, RTRIM(m.ProcedureName) AS procedureName, " +
                "m.Width, m.Height, m.Size, CAST(m.[timestamp] AS binary(8)) AS rowVersion " +
                "FROM dbo.Media m WHERE m.MediaUid IN (" + UidList(count) + ");";
        }

        /// <summary>OCT datasets by explicit identity, shaped exactly as the polled listener receives one.</summary>
        public static string OctRowsByUid(int count)
        {
            return OctRowsByUid(count, false);
        }

        /// <summary>
        /// OCT cursor poll with optional If-Archive attributes. The additive Archive and DiskNumber
        /// columns make archived items explicit instead of constraining every view to Archive=0.
        /// </summary>
        public static string PollOctFor(bool archiveColumns)
        {
            if (!archiveColumns) return PollOct;
            return
                "SELECT TOP (@top) o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, RTRIM(o.DataTypeCode) AS dataTypeCode, " +
                "RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, o.SessionDate, o.MeasurementDateTime, " +
                "RTRIM(o.MachineSerialNumber) AS machineSerialNumber, r.octRoot, " +
                "CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
                ", o.Archive AS archive, o.DiskNumber AS diskNumber " +
                "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
                "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r " +
                "WHERE o.[timestamp] > @cursor ORDER BY o.[timestamp] ASC;";
        }

        /// <summary>The archive-aware bounded newest-first poll; otherwise exactly PollOctNewestFirst.</summary>
        public static string PollOctNewestFirstFor(bool archiveColumns)
        {
            if (!archiveColumns) return PollOctNewestFirst;
            return
                "SELECT TOP (@top) o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, RTRIM(o.DataTypeCode) AS dataTypeCode, " +
                "RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, o.SessionDate, o.MeasurementDateTime, " +
                "RTRIM(o.MachineSerialNumber) AS machineSerialNumber, r.octRoot, " +
                "CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
                ", o.Archive AS archive, o.DiskNumber AS diskNumber " +
                "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
                "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r " +
                "WHERE o.[timestamp] > @cursor AND o.[timestamp] < @upper ORDER BY o.[timestamp] DESC;";
        }

        /// <summary>
        /// OCT datasets by explicit identity with optional If-Archive attributes.
        /// </summary>
        public static string OctRowsByUid(int count, bool archiveColumns)
        {
            return
                "SELECT " + (archiveColumns ? OctArchiveColumns : OctColumns) + "FROM dbo.OCTDS o " +
                "OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
                "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r " +
                "WHERE o.OCTDatasetUid IN (" + UidList(count) + ");";
        }

        /// <summary>A signature-column count query for a validated, bracket-escaped database name.</summary>
        public static string SchemaSignatureCount(string database)
        {
            if (string.IsNullOrWhiteSpace(database) || database.Length > 128)
                throw new ArgumentException("A database name of 1..128 characters is required.", "database");
            var pairs = new StringBuilder();
            foreach (var pair in ImageNet5DatabaseDiagnostics.SignatureColumns)
            {
                if (pairs.Length != 0) pairs.Append(", ");
                pairs.Append("'").Append(pair).Append("'");
            }
            return "SELECT COUNT(*) AS cols FROM [" + database.Replace("]", "]]") + "]." +
                "INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME + '.' + COLUMN_NAME IN (" +
                pairs + ");";
        }

        /// <summary>Archive-aware rows for the IMAGEnet library; otherwise the plain ImageList query.</summary>
        public static string ImageListFor(bool archiveColumns)
        {
            return archiveColumns ? ImageListWithArchive : ImageList;
        }

        /// <summary>Archive-aware patient OCT scans; otherwise the plain PatientOctScans query.</summary>
        public static string PatientOctScansFor(bool archiveColumns)
        {
            return archiveColumns ? PatientOctScansWithArchive : PatientOctScans;
        }

        /// <summary>Positional parameter names for UID-batch queries (@u0..@un), stable for fixture recording.</summary>
        public static string WalkUidParameter(int index)
        {
            return "@u" + index.ToString(CultureInfo.InvariantCulture);
        }

        private static string UidList(int count)
        {
            if (count <= 0) throw new ArgumentOutOfRangeException("count");
            var parameters = new string[count];
            for (var index = 0; index < count; index++) parameters[index] = WalkUidParameter(index);
            return string.Join(", ", parameters);
        }

        // Archive-aware spellings of the library queries. The literal parts stay readable and the only
        // inserted text is the Archive-state projections.
        private static readonly string ImageListWithArchive = WithArchiveColumns(
            "SELECT i.kind, i.uid, i.patientUid, i.mrn, i.lastname, i.firstname, i.captured, " +
            "i.eyeType, i.eyeText, i.descr, i.location, i.fileName, i.fileExt, i.datasetIdent FROM (" +
            "SELECT x.kind, x.uid, x.patientUid, RTRIM(pa.PatientIdentifier) AS mrn, RTRIM(pe.SurName) AS lastname, " +
            "RTRIM(pe.ForeName) AS firstname, x.captured, x.eyeType, x.eyeText, x.descr, x.location, x.fileName, x.fileExt, x.datasetIdent, " +
            "ROW_NUMBER() OVER (ORDER BY x.captured DESC, x.uid) AS rowNumber FROM (" +
            "SELECT 'photo' AS kind, m.MediaUid AS uid, m.PatientUid AS patientUid, m.CreateDate AS captured, " +
            "m.EyeType AS eyeType, CAST(NULL AS nvarchar(8)) AS eyeText, RTRIM(m.ProcedureName) AS descr, RTRIM(sp.Location) AS location, RTRIM(m.FileName) AS fileName, RTRIM(m.FileExt) AS fileExt, CAST(NULL AS int) AS datasetIdent " +
            "FROM dbo.Media m LEFT JOIN dbo.StoragePaths sp ON sp.StoragePathUid = m.StoragePathUid " +
            "WHERE m.Usage = 0 AND m.Status = 1 AND m.Display = 1 AND LOWER(RTRIM(m.FileExt)) IN ('.jpg', '.jpeg', '.png', '.bmp', '.tif', '.tiff') " +
            "UNION ALL " +
            "SELECT 'oct', o.OCTDatasetUid, o.PatientUid, COALESCE(o.MeasurementDateTime, o.SessionDate), " +
            "CAST(NULL AS int), RTRIM(o.Eye), RTRIM(o.ScanMode), r.octRoot, CAST(NULL AS nvarchar(255)), CAST(NULL AS nvarchar(16)), o.DatasetIdent " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r) x " +
            "JOIN dbo.Patients pa ON pa.PatientUid = x.patientUid LEFT JOIN dbo.Persons pe ON pe.PersonUid = pa.PersonUid " +
            "WHERE (@since IS NULL OR x.captured >= @since) " +
            "AND (@q IS NULL OR RTRIM(pa.PatientIdentifier) LIKE @q OR RTRIM(pe.SurName) LIKE @q OR RTRIM(pe.ForeName) LIKE @q)) i " +
            "WHERE i.rowNumber > @skip AND i.rowNumber <= @skip + @take ORDER BY i.rowNumber;");
        private static readonly string PatientOctScansWithArchive = ReplaceOnce(
            "SELECT o.OCTDatasetUid, o.PatientUid, o.DatasetIdent, RTRIM(o.DataTypeCode) AS dataTypeCode, " +
            "RTRIM(o.Eye) AS eye, RTRIM(o.ScanMode) AS scanMode, o.SessionDate, o.MeasurementDateTime, RTRIM(o.MachineSerialNumber) AS machineSerialNumber, " +
            "r.octRoot, CAST(o.[timestamp] AS binary(8)) AS rowVersion " +
            "FROM dbo.OCTDS o OUTER APPLY (SELECT TOP (1) RTRIM(sp.Location) AS octRoot FROM dbo.StoragePaths sp " +
            "WHERE sp.Usage = 5 ORDER BY sp.Available DESC, sp.StoragePathUid) r " +
            "WHERE o.PatientUid = @patientUid ORDER BY o.MeasurementDateTime DESC, o.SessionDate DESC, o.OCTDatasetUid;",
            "CAST(o.[timestamp] AS binary(8)) AS rowVersion ",
            "CAST(o.[timestamp] AS binary(8)) AS rowVersion, o.Archive AS archive, o.DiskNumber AS diskNumber ");

        /// <summary>
        /// Splices the archive projections into the library rows. Any future original-query drift then
        /// fails at startup instead of silently changing the query.
        /// </summary>
        private static string WithArchiveColumns(string imageList)
        {
            return ReplaceOnce(
                ReplaceOnce(
                    ReplaceOnce(
                        ReplaceOnce(
                            imageList,
                            "i.datasetIdent FROM (", "i.datasetIdent, i.archive, i.diskNumber FROM ("),
                        "x.datasetIdent, ROW_NUMBER()", "x.datasetIdent, x.archive, x.diskNumber, ROW_NUMBER()"),
                    "CAST(NULL AS int) AS datasetIdent ",
                    "CAST(NULL AS int) AS datasetIdent, CAST(NULL AS int) AS archive, CAST(NULL AS int) AS diskNumber "),
                "o.DatasetIdent FROM dbo.OCTDS o",
                "o.DatasetIdent, o.Archive, o.DiskNumber FROM dbo.OCTDS o");
        }

        private static string ReplaceOnce(string text, string oldValue, string newValue)
        {
            var index = text.IndexOf(oldValue, StringComparison.Ordinal);
            if (index < 0 || text.IndexOf(oldValue, index + 1, StringComparison.Ordinal) >= 0)
                throw new InvalidOperationException("IMAGEnet query text drifted; cannot splice the archive columns at '" + oldValue + "'.");
            return text.Substring(0, index) + newValue + text.Substring(index + oldValue.Length);
        }
    }
}
