/*
 * Reads IMAGEnet SQL result rows into immutable typed row objects, and parses the setup code that
 * carries connection details. ImageNet5RecordReader converts one named column at a time. Database
 * NULL and blank text become null, GUIDs are accepted as Guid, 16-byte arrays or text, and
 * rowversions come out as 8-byte arrays. Each row class's static From reads its columns through
 * the reader and hands them to a constructor, which trims text through MediaRow.Clean and keeps
 * its own copy of any rowversion; Cursor properties turn that rowversion into an ImageNet5Cursor
 * on demand. ImageNet5SetupCode.TryParse unwraps the Base64 JSON payload and validates it,
 * reporting each failure as a sentence the user can act on.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// Typed reading of an ordinal <see cref="IDataRecord"/>.
    ///
    /// <para>A database NULL reads as null; text values are trimmed and an empty string
    /// reads as null.</para>
    /// </summary>
    internal static class ImageNet5RecordReader
    {
        /// <summary>
        /// Whether <paramref name="column"/> is in the result set — a server build that left a
        /// column out must not fail the whole enumeration, just leave that element unknown.
        /// </summary>
        public static bool HasColumn(IDataRecord record, string column)
        {
            // A null record or a blank name reports the column as absent instead of throwing. The
            // match ignores case, so "Archive" finds a column named "archive". Each call scans
            // every field, so its cost grows with the column count.
            if (record == null || string.IsNullOrWhiteSpace(column))
                return false;

            for (var index = 0; index < record.FieldCount; index++)
            {
                if (string.Equals(record.GetName(index), column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Every typed getter goes through here, so an unknown column name always ends as an
        /// InvalidOperationException that names it. Optional columns must therefore be checked with
        /// HasColumn first, as OctDatasetRow.From does.
        /// </summary>
        public static object Raw(IDataRecord record, string column)
        {
            if (record == null)
                throw new ArgumentNullException("record");

            int ordinal;
            try
            {
                // A name the record does not hold makes SqlDataReader's GetOrdinal throw
                // IndexOutOfRangeException. That is rewrapped so callers see one exception type
                // for a missing column.
                ordinal = record.GetOrdinal(column);
            }
            catch (IndexOutOfRangeException)
            {
                throw new InvalidOperationException("IMAGEnet result set has no column '" + column + "'.");
            }

            // Covers record implementations that signal a missing column with a negative ordinal
            // rather than an exception.
            if (ordinal < 0)
                throw new InvalidOperationException("IMAGEnet result set has no column '" + column + "'.");

            if (record.IsDBNull(ordinal))
                return null;

            // IsDBNull is checked first, and the DBNull.Value comparison also catches a provider
            // that returns DBNull from GetValue without reporting it through IsDBNull.
            var value = record.GetValue(ordinal);
            return value == DBNull.Value ? null : value;
        }

        public static string GetString(IDataRecord record, string column)
        {
            var value = Raw(record, column);
            if (value == null)
                return null;

            // Non-string values are formatted with the invariant culture, so a decimal 1.5 becomes
            // "1.5" whatever the machine locale. Whitespace-only text such as "   " trims to empty
            // and reads as null.
            var text = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
            text = text == null ? null : text.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        public static Guid? GetGuid(IDataRecord record, string column)
        {
            var value = Raw(record, column);
            if (value == null)
                return null;

            // Three shapes are accepted: a Guid, a 16-byte array handed to the Guid(byte[])
            // constructor, or text that Guid.TryParse accepts. A byte array of any other length,
            // unparseable text or any other type ends in the FormatException below.
            if (value is Guid)
                return (Guid)value;

            var bytes = value as byte[];
            if (bytes != null && bytes.Length == 16)
                return new Guid(bytes);

            var text = value as string;
            Guid parsed;
            if (text != null && Guid.TryParse(text.Trim(), out parsed))
                return parsed;

            throw new FormatException("Column '" + column + "' is not a uniqueidentifier.");
        }

        /// <summary>
        /// Used for key columns. A NULL value becomes an InvalidOperationException naming the
        /// column, and a FormatException from GetGuid passes through unchanged.
        /// </summary>
        public static Guid GetRequiredGuid(IDataRecord record, string column)
        {
            var value = GetGuid(record, column);
            if (value == null)
                throw new InvalidOperationException("Column '" + column + "' is NULL but required.");

            return value.Value;
        }

        public static int? GetInt32(IDataRecord record, string column)
        {
            var value = Raw(record, column);
            // Convert.ToInt32 throws OverflowException for values outside the int range, such as a
            // bigint 3000000000. Text such as "42" is parsed, and non-numeric text throws
            // FormatException.
            return value == null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static long? GetInt64(IDataRecord record, string column)
        {
            var value = Raw(record, column);
            return value == null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null means the database held NULL; code that needs a definite answer must
        /// treat null as neither.
        /// </summary>
        public static bool? GetBoolean(IDataRecord record, string column)
        {
            var value = Raw(record, column);
            if (value == null)
                return null;

            // Checked in order: a real bool, then the words "true" and "false" in any case, then
            // any numeric value, where 0 is false and every other number is true. So a bit or
            // tinyint 1 reads true, and the text "1" reads true through Convert. Text like "yes"
            // throws FormatException.
            if (value is bool)
                return (bool)value;

            var text = value as string;
            if (text != null)
            {
                text = text.Trim();
                if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
        }

        public static DateTime? GetDateTime(IDataRecord record, string column)
        {
            var value = Raw(record, column);
            if (value == null)
                return null;

            if (value is DateTime)
                return (DateTime)value;

            // The offset is dropped and the clock time kept, so 10:00 +02:00 reads as 10:00 with
            // DateTimeKind.Unspecified.
            if (value is DateTimeOffset)
                return ((DateTimeOffset)value).DateTime;

            var text = value as string;
            if (text != null)
                return DateTime.Parse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None);

            throw new FormatException("Column '" + column + "' is not a datetime.");
        }

        /// <summary>
        /// Returns a new 8-byte array, or null for NULL. A binary value shorter than 8 bytes is
        /// right-aligned with zeros in front, so {0x01, 0x02} becomes 00 00 00 00 00 00 01 02. A
        /// value longer than 8 bytes throws.
        /// </summary>
        public static byte[] GetRowVersion(IDataRecord record, string column)
        {
            var value = Raw(record, column);
            if (value == null)
                return null;

            var bytes = value as byte[];
            if (bytes != null)
            {
                if (bytes.Length > 8)
                    throw new FormatException("Column '" + column + "' holds " + bytes.Length + " bytes; a rowversion is 8.");

                // An adapter that folds the leading zeros off loses nothing from the front.
                var padded = new byte[8];
                Array.Copy(bytes, 0, padded, 8 - bytes.Length, bytes.Length);
                return padded;
            }

            // A rowversion read through CONVERT(bigint, …) comes back as a number.
            if (value is long || value is int || value is short || value is ulong || value is uint || value is decimal)
                return ImageNet5Cursor.FromInt64(Convert.ToInt64(value, CultureInfo.InvariantCulture)).ToBytes();

            throw new FormatException("Column '" + column + "' is not a rowversion.");
        }
    }

    /// <summary>
    /// One row of the IMAGEnet media table.
    /// </summary>
    public sealed class MediaRow
    {
        /// <summary>
        /// The rowversion must be exactly 8 bytes because Cursor is built from it. The array is
        /// cloned, so later changes to the caller's array do not reach the row. Text fields go
        /// through Clean, so they are trimmed or null, never empty.
        /// </summary>
        public MediaRow(
            Guid mediaUid,
            Guid? patientUid,
            Guid? storagePathUid,
            string fileName,
            string fileExt,
            DateTime? createDate,
            DateTime? sessionDate,
            int? eyeType,
            int? eyeField,
            int? usage,
            int? status,
            bool? display,
            string procedureName,
            int? width,
            int? height,
            long? size,
            byte[] rowVersion)
        {
            if (rowVersion == null || rowVersion.Length != 8)
                throw new ArgumentException("A media row needs an 8-byte rowversion.", "rowVersion");

            MediaUid = mediaUid;
            PatientUid = patientUid;
            StoragePathUid = storagePathUid;
            FileName = Clean(fileName);
            FileExt = Clean(fileExt);
            CreateDate = createDate;
            SessionDate = sessionDate;
            EyeType = eyeType;
            EyeField = eyeField;
            Usage = usage;
            Status = status;
            Display = display;
            ProcedureName = Clean(procedureName);
            Width = width;
            Height = height;
            Size = size;
            RowVersion = (byte[])rowVersion.Clone();
        }

        public Guid MediaUid { get; }
        public Guid? PatientUid { get; }
        public Guid? StoragePathUid { get; }
        public string FileName { get; }
        public string FileExt { get; }
        public DateTime? CreateDate { get; }
        public DateTime? SessionDate { get; }
        public int? EyeType { get; }
        public int? EyeField { get; }
        public int? Usage { get; }
        public int? Status { get; }
        public bool? Display { get; }
        public string ProcedureName { get; }
        public int? Width { get; }
        public int? Height { get; }
        public long? Size { get; }
        public byte[] RowVersion { get; }

        /// <summary>
        /// These derived properties are worked out on every access from the stored columns by
        /// ImageNet5Codes. Nothing is cached, so they always agree with the stored values.
        /// </summary>
        public bool IsPhoto
        {
            get { return ImageNet5Codes.IsPhoto(Usage, FileExt); }
        }

        public bool IsLive
        {
            get { return ImageNet5Codes.IsLive(Status, Display); }
        }

        public bool IsOctSessionPhoto
        {
            get { return ImageNet5Codes.IsOctSessionPhoto(ProcedureName); }
        }

        public string Eye
        {
            get { return ImageNet5Codes.EyeType(EyeType); }
        }

        /// <summary>
        /// A new cursor is built from RowVersion on each read.
        /// </summary>
        public ImageNet5Cursor Cursor
        {
            get { return ImageNet5Cursor.FromBytes(RowVersion); }
        }

        /// <summary>
        /// Every column here is read through Raw, so a result set lacking any of them throws
        /// InvalidOperationException. A NULL MediaUid or rowVersion also throws; every other NULL
        /// just becomes a null property.
        /// </summary>
        public static MediaRow From(IDataRecord record)
        {
            return new MediaRow(
                ImageNet5RecordReader.GetRequiredGuid(record, "MediaUid"),
                ImageNet5RecordReader.GetGuid(record, "PatientUid"),
                ImageNet5RecordReader.GetGuid(record, "StoragePathUid"),
                ImageNet5RecordReader.GetString(record, "fileName"),
                ImageNet5RecordReader.GetString(record, "fileExt"),
                ImageNet5RecordReader.GetDateTime(record, "CreateDate"),
                ImageNet5RecordReader.GetDateTime(record, "SessionDate"),
                ImageNet5RecordReader.GetInt32(record, "EyeType"),
                ImageNet5RecordReader.GetInt32(record, "EyeField"),
                ImageNet5RecordReader.GetInt32(record, "Usage"),
                ImageNet5RecordReader.GetInt32(record, "Status"),
                ImageNet5RecordReader.GetBoolean(record, "Display"),
                ImageNet5RecordReader.GetString(record, "procedureName"),
                ImageNet5RecordReader.GetInt32(record, "Width"),
                ImageNet5RecordReader.GetInt32(record, "Height"),
                ImageNet5RecordReader.GetInt64(record, "Size"),
                RequireRowVersion(ImageNet5RecordReader.GetRowVersion(record, "rowVersion")));
        }

        /// <summary>
        /// GetRowVersion returns null for NULL. This turns that null into an error that names the
        /// column, before the row constructor would reject it with a less specific
        /// ArgumentException.
        /// </summary>
        internal static byte[] RequireRowVersion(byte[] rowVersion)
        {
            if (rowVersion == null)
                throw new InvalidOperationException("Column 'rowVersion' is NULL but required.");
            return rowVersion;
        }

        /// <summary>
        /// Trims the value and maps empty results to null, so "  " becomes null and " a.jpg "
        /// becomes "a.jpg". Constructors apply it even to values GetString has already trimmed,
        /// which keeps the same rule for rows built directly.
        /// </summary>
        internal static string Clean(string value)
        {
            if (value == null)
                return null;
            var trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }
    }

    /// <summary>
    /// One OCT session. Its <see cref="RowVersion"/> is the cursor element for OCT.
    /// </summary>
    public sealed class OctDatasetRow
    {
        /// <summary>
        /// Same 8-byte rowversion rule and clone as MediaRow. archive and diskNumber default to
        /// null so callers without those columns can leave them out.
        /// </summary>
        public OctDatasetRow(
            Guid octDatasetUid,
            Guid? patientUid,
            int? datasetIdent,
            string dataTypeCode,
            string eye,
            string scanMode,
            DateTime? sessionDate,
            DateTime? measurementDateTime,
            string machineSerialNumber,
            string octRoot,
            byte[] rowVersion,
            int? archive = null,
            int? diskNumber = null)
        {
            if (rowVersion == null || rowVersion.Length != 8)
                throw new ArgumentException("An OCT dataset row needs an 8-byte rowversion.", "rowVersion");

            Archive = archive;
            DiskNumber = diskNumber;
            OctDatasetUid = octDatasetUid;
            PatientUid = patientUid;
            DatasetIdent = datasetIdent;
            DataTypeCode = MediaRow.Clean(dataTypeCode);
            Eye = MediaRow.Clean(eye);
            ScanMode = MediaRow.Clean(scanMode);
            SessionDate = sessionDate;
            MeasurementDateTime = measurementDateTime;
            MachineSerialNumber = MediaRow.Clean(machineSerialNumber);
            OctRoot = MediaRow.Clean(octRoot);
            RowVersion = (byte[])rowVersion.Clone();
        }

        public Guid OctDatasetUid { get; }
        public Guid? PatientUid { get; }
        public int? DatasetIdent { get; }
        public string DataTypeCode { get; }
        public string Eye { get; }
        public string ScanMode { get; }
        public DateTime? SessionDate { get; }
        public DateTime? MeasurementDateTime { get; }
        public string MachineSerialNumber { get; }
        public string OctRoot { get; }
        public byte[] RowVersion { get; }

        /// <summary>
        /// Archive flag and disk number of a session whose scans live in an IMAGEnet archive;
        /// null when the result set has no such column.
        /// </summary>
        public int? Archive { get; }
        public int? DiskNumber { get; }

        public bool IsArchived
        {
            // Needs Archive to be exactly 1 and a disk number of at least 1. Archive 1 with
            // DiskNumber 0 or null is not archived, and a null Archive (column absent) is always
            // false.
            get { return Archive == 1 && DiskNumber.HasValue && DiskNumber.Value >= 1; }
        }

        public string Laterality
        {
            get { return ImageNet5Codes.OctEye(Eye); }
        }

        public ImageNet5Cursor Cursor
        {
            get { return ImageNet5Cursor.FromBytes(RowVersion); }
        }

        public static OctDatasetRow From(IDataRecord record)
        {
            var octDatasetUid = ImageNet5RecordReader.GetRequiredGuid(record, "OCTDatasetUid");
            var patientUid = ImageNet5RecordReader.GetGuid(record, "PatientUid");
            var datasetIdent = ImageNet5RecordReader.GetInt32(record, "DatasetIdent");
            var dataTypeCode = ImageNet5RecordReader.GetString(record, "dataTypeCode");
            var eye = ImageNet5RecordReader.GetString(record, "eye");
            var scanMode = ImageNet5RecordReader.GetString(record, "scanMode");
            var sessionDate = ImageNet5RecordReader.GetDateTime(record, "SessionDate");
            var measurementDateTime = ImageNet5RecordReader.GetDateTime(record, "MeasurementDateTime");
            var machineSerial = ImageNet5RecordReader.GetString(record, "machineSerialNumber");
            var octRoot = ImageNet5RecordReader.GetString(record, "octRoot");
            var rowVersion = MediaRow.RequireRowVersion(ImageNet5RecordReader.GetRowVersion(record, "rowVersion"));
            // These two columns are read only when the result set has them, so a server build
            // without them yields null instead of failing the whole read in Raw.
            var archive = ImageNet5RecordReader.HasColumn(record, "archive")
                ? ImageNet5RecordReader.GetInt32(record, "archive") : null;
            var diskNumber = ImageNet5RecordReader.HasColumn(record, "diskNumber")
                ? ImageNet5RecordReader.GetInt32(record, "diskNumber") : null;

            return new OctDatasetRow(
                octDatasetUid,
                patientUid,
                datasetIdent,
                dataTypeCode,
                eye,
                scanMode,
                sessionDate,
                measurementDateTime,
                machineSerial,
                octRoot,
                rowVersion,
                archive,
                diskNumber);
        }
    }

    /// <summary>
    /// The patient a media row is filed under, read for identity scoring.
    /// </summary>
    public sealed class PatientIdentityRow
    {
        /// <summary>
        /// No argument is validated here. Only patientUid is non-nullable, and From requires it
        /// through GetRequiredGuid.
        /// </summary>
        public PatientIdentityRow(
            Guid patientUid,
            Guid? personUid,
            string mrn,
            string lastName,
            string firstName,
            DateTime? birthDate,
            int? gender)
        {
            PatientUid = patientUid;
            PersonUid = personUid;
            Mrn = MediaRow.Clean(mrn);
            LastName = MediaRow.Clean(lastName);
            FirstName = MediaRow.Clean(firstName);
            BirthDate = birthDate;
            Gender = gender;
        }

        public Guid PatientUid { get; }
        public Guid? PersonUid { get; }
        public string Mrn { get; }
        public string LastName { get; }
        public string FirstName { get; }
        public DateTime? BirthDate { get; }
        public int? Gender { get; }

        /// <summary>
        /// False for a patient with no person row.
        /// </summary>
        public bool HasPerson
        {
            // Depends only on PersonUid; the name, birth date and gender fields are not consulted.
            get { return PersonUid != null; }
        }

        public static PatientIdentityRow From(IDataRecord record)
        {
            return new PatientIdentityRow(
                ImageNet5RecordReader.GetRequiredGuid(record, "patientUid"),
                ImageNet5RecordReader.GetGuid(record, "personUid"),
                ImageNet5RecordReader.GetString(record, "mrn"),
                ImageNet5RecordReader.GetString(record, "lastname"),
                ImageNet5RecordReader.GetString(record, "firstname"),
                ImageNet5RecordReader.GetDateTime(record, "dob"),
                ImageNet5RecordReader.GetInt32(record, "gender"));
        }
    }

    public sealed class ResolvedFileRow
    {
        /// <summary>
        /// Nothing is required: any of the three values may come out null after Clean.
        /// </summary>
        public ResolvedFileRow(string location, string fileName, string fileExt)
        {
            Location = MediaRow.Clean(location);
            FileName = MediaRow.Clean(fileName);
            FileExt = MediaRow.Clean(fileExt);
        }

        public string Location { get; }
        public string FileName { get; }
        public string FileExt { get; }

        public static ResolvedFileRow From(IDataRecord record)
        {
            return new ResolvedFileRow(
                ImageNet5RecordReader.GetString(record, "location"),
                ImageNet5RecordReader.GetString(record, "fileName"),
                ImageNet5RecordReader.GetString(record, "fileExt"));
        }
    }

    public sealed class StoragePathRow
    {
        /// <summary>
        /// Available keeps GetBoolean's three states: null when the column held NULL.
        /// </summary>
        public StoragePathRow(int? usage, string location, bool? available)
        {
            Usage = usage;
            Location = MediaRow.Clean(location);
            Available = available;
        }

        public int? Usage { get; }
        public string Location { get; }
        public bool? Available { get; }

        public static StoragePathRow From(IDataRecord record)
        {
            return new StoragePathRow(
                ImageNet5RecordReader.GetInt32(record, "Usage"),
                ImageNet5RecordReader.GetString(record, "location"),
                ImageNet5RecordReader.GetBoolean(record, "Available"));
        }
    }

    public sealed class HealthRow
    {
        public HealthRow(
            string database,
            string server,
            DateTime? createDate,
            string collationName,
            long mediaRows,
            long patientRows,
            byte[] maxRowVersion)
        {
            // A null maxRowVersion is allowed and makes MaxCursor null. From always passes 8 bytes
            // or null, because GetRowVersion pads short values and rejects long ones.
            if (maxRowVersion != null && maxRowVersion.Length != 8)
                throw new ArgumentException("maxRowVersion must be 8 bytes or null.", "maxRowVersion");

            Database = MediaRow.Clean(database);
            Server = MediaRow.Clean(server);
            CreateDate = createDate;
            CollationName = MediaRow.Clean(collationName);
            MediaRows = mediaRows;
            PatientRows = patientRows;
            MaxRowVersion = maxRowVersion == null ? null : (byte[])maxRowVersion.Clone();
        }

        public string Database { get; }
        public string Server { get; }
        public DateTime? CreateDate { get; }
        public string CollationName { get; }
        public long MediaRows { get; }
        public long PatientRows { get; }
        public byte[] MaxRowVersion { get; }

        public ImageNet5Cursor MaxCursor
        {
            get { return MaxRowVersion == null ? null : ImageNet5Cursor.FromBytes(MaxRowVersion); }
        }

        public static HealthRow From(IDataRecord record)
        {
            // A NULL row count reads as 0, so MediaRows and PatientRows are never null.
            return new HealthRow(
                ImageNet5RecordReader.GetString(record, "db"),
                ImageNet5RecordReader.GetString(record, "srv"),
                ImageNet5RecordReader.GetDateTime(record, "createDate"),
                ImageNet5RecordReader.GetString(record, "collationName"),
                ImageNet5RecordReader.GetInt64(record, "mediaRows") ?? 0,
                ImageNet5RecordReader.GetInt64(record, "patientRows") ?? 0,
                ImageNet5RecordReader.GetRowVersion(record, "maxRowVersion"));
        }
    }

    public sealed class PreviewRow
    {
        public PreviewRow(long count, DateTime? first, DateTime? last)
        {
            Count = count;
            First = first;
            Last = last;
        }

        public long Count { get; }
        public DateTime? First { get; }
        public DateTime? Last { get; }

        public static PreviewRow From(IDataRecord record)
        {
            // A NULL count reads as 0, while the first and last dates stay null.
            return new PreviewRow(
                ImageNet5RecordReader.GetInt64(record, "n") ?? 0,
                ImageNet5RecordReader.GetDateTime(record, "first_"),
                ImageNet5RecordReader.GetDateTime(record, "last_"));
        }
    }

    /// <summary>
    /// Whether the OCT element has anything to enumerate.
    /// </summary>
    public sealed class OctPresenceRow
    {
        public OctPresenceRow(long octDatasets, DateTime? lastOct)
        {
            OctDatasets = octDatasets;
            LastOct = lastOct;
        }

        public long OctDatasets { get; }
        public DateTime? LastOct { get; }

        public static OctPresenceRow From(IDataRecord record)
        {
            // A NULL count becomes 0. A caller can read OctDatasets of 0 as "nothing to enumerate"
            // without a null check.
            return new OctPresenceRow(
                ImageNet5RecordReader.GetInt64(record, "octDatasets") ?? 0,
                ImageNet5RecordReader.GetDateTime(record, "lastOct"));
        }
    }

    public sealed class SchemaColumnRow
    {
        public SchemaColumnRow(string tableName, string columnName)
        {
            // Both names are trimmed and may be null when the column was NULL or blank.
            TableName = MediaRow.Clean(tableName);
            ColumnName = MediaRow.Clean(columnName);
        }

        public string TableName { get; }
        public string ColumnName { get; }

        public static SchemaColumnRow From(IDataRecord record)
        {
            return new SchemaColumnRow(
                ImageNet5RecordReader.GetString(record, "tableName"),
                ImageNet5RecordReader.GetString(record, "columnName"));
        }
    }

    /// <summary>
    /// The one-paste connection code <c>CONNECT-ImageNet.cmd</c> prints at the end of its run.
    /// It carries the SQL Server server, database and login.
    ///
    /// <para>Format: <c>IMAGENET1:</c> followed by unpadded URL-safe Base64 of one UTF-8 JSON
    /// object.</para>
    /// </summary>
    public sealed class ImageNet5SetupCode
    {
        /// <summary>
        /// Compared ignoring case wherever it is checked, so "imagenet1:" is accepted too.
        /// </summary>
        public const string Prefix = "IMAGENET1:";

        private ImageNet5SetupCode(
            int version,
            string server,
            string database,
            string login,
            string password,
            string madeOnPc,
            DateTime? madeUtc)
        {
            Version = version;
            Server = server;
            Database = database;
            Login = login;
            Password = password;
            MadeOnPc = madeOnPc;
            MadeUtc = madeUtc;
        }

        public int Version { get; }
        public string Server { get; }
        public string Database { get; }
        public string Login { get; }
        public string Password { get; }
        public string MadeOnPc { get; }
        public DateTime? MadeUtc { get; }

        public bool HasPassword
        {
            // TryParse stores an empty string when the password is missing or not a JSON string,
            // so that case reports false here.
            get { return !string.IsNullOrEmpty(Password); }
        }

        /// <summary>
        /// True when the code names a local server and was printed on a DIFFERENT PC.
        ///
        /// <para>Only a local server can be another PC's; a code that names a remote
        /// SQL Server is never reported.</para>
        /// </summary>
        public bool IsForAnotherPc(string thisPc)
        {
            // If either name is blank, the answer is false, so a code without a "pc" entry never
            // reports another PC.
            if (string.IsNullOrWhiteSpace(MadeOnPc) || string.IsNullOrWhiteSpace(thisPc))
                return false;

            return IsLocalServerName(Server) && !SamePcName(MadeOnPc, thisPc);
        }

        /// <summary>
        /// Whether two PC names denote the same computer, ignoring case and surrounding spaces.
        /// </summary>
        public static bool SamePcName(string a, string b)
        {
            // Names match ignoring case and outer spaces. If exactly one side is 15 characters
            // long and the other is longer, the 15-character one only has to be its prefix. So
            // "WORKSTATION-ABC" matches "WORKSTATION-ABCDEF", while two names both longer than 15
            // must be equal.
            var left = (a ?? string.Empty).Trim();
            var right = (b ?? string.Empty).Trim();

            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;

            // Windows truncates the NetBIOS name stored in a code made on a long-named PC.
            if (left.Length == 15 && right.Length > 15)
                return right.StartsWith(left, StringComparison.OrdinalIgnoreCase);

            return right.Length == 15 && left.Length > 15
                && left.StartsWith(right, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLocalServerName(string server)
        {
            var text = (server ?? string.Empty).Trim();

            if (text.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);

            var stop = text.IndexOfAny(new[] { '\\', ',' });
            var host = (stop < 0 ? text : text.Substring(0, stop)).Trim();

            return host == "."
                || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "(local)", StringComparison.OrdinalIgnoreCase)
                || host == "127.0.0.1"
                || host == "::1" || host == "[::1]";
        }

        /// <summary>True when <paramref name="text"/> starts with the setup-code prefix.</summary>
        public static bool LooksLikeSetupCode(string text)
        {
            // Only outer whitespace is trimmed here, while TryParse removes whitespace everywhere.
            // So text with a space inside the prefix fails this check but can still parse.
            return (text ?? string.Empty).Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses a setup code. On failure <paramref name="code"/> is null and
        /// <paramref name="problem"/> says, in plain words, what is wrong with it.
        /// </summary>
        public static bool TryParse(string text, out ImageNet5SetupCode code, out string problem)
        {
            code = null;
            problem = null;

            // Removes every whitespace character, not just the ends, so a code broken across lines
            // by a wrapping window still decodes.
            var compact = new StringBuilder();
            foreach (var ch in text ?? string.Empty)
            {
                if (!char.IsWhiteSpace(ch))
                    compact.Append(ch);
            }

            var trimmed = compact.ToString();
            if (trimmed.Length == 0)
            {
                problem = "Paste the setup code first. CONNECT-ImageNet.cmd shows it at the end and copies it to the clipboard.";
                return false;
            }

            if (!trimmed.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                problem = "That is not a setup code (it starts with IMAGENET1:). Copy the whole green line from the CONNECT-ImageNet.cmd window.";
                return false;
            }

            // Converts URL-safe Base64 back to the standard alphabet and restores the padding from
            // the length modulo 4. A remainder of 2 gets "==" (22 characters become 24), 3 gets
            // "=", and 0 needs nothing. A remainder of 1 can never be valid Base64, so it is
            // reported as a truncated code.
            var body = trimmed.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
            switch (body.Length % 4)
            {
                case 2: body += "=="; break;
                case 3: body += "="; break;
                case 1:
                    problem = "The setup code is cut short. Copy the whole green line again (it is on the clipboard right after CONNECT-ImageNet.cmd finishes).";
                    return false;
            }

            JObject json;
            try
            {
                // Base64 decoding, UTF-8 decoding and JSON loading share one try block. A bad
                // character, malformed JSON or a top-level value that is not an object all end in
                // the same "damaged" message.
                using (var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(Convert.FromBase64String(body)))))
                {
                    // The date is kept as the text it was written.
                    reader.DateParseHandling = DateParseHandling.None;
                    json = JObject.Load(reader);
                }
            }
            catch (Exception)
            {
                problem = "The setup code is damaged or cut short. Copy the whole green line again.";
                return false;
            }

            // A missing or non-numeric "v" reads as 0. Anything below 1 counts as damage, and 2 or
            // more is reported as a newer code.
            var version = ReadInt(json, "v");
            if (version < 1)
            {
                problem = "The setup code is damaged or cut short. Copy the whole green line again.";
                return false;
            }

            if (version != 1)
            {
                problem = "This setup code is from a newer setup file than this DradeZa understands. Update DradeZa (About > Check for updates), then paste it again.";
                return false;
            }

            var server = ReadString(json, "server");
            var database = ReadString(json, "database");
            var login = ReadString(json, "login");
            // ReadString trims, so a value that is only whitespace counts as missing too.
            if (server.Length == 0 || database.Length == 0 || login.Length == 0)
            {
                problem = "The setup code is missing the server, database or login. Run CONNECT-ImageNet.cmd again and copy the new code.";
                return false;
            }

            // "made" is optional. AssumeUniversal treats text without an offset as UTC, and
            // AdjustToUniversal converts text with an offset to UTC. Text that does not parse
            // leaves MadeUtc null without failing the code.
            DateTime? made = null;
            var madeText = ReadString(json, "made");
            DateTime parsed;
            if (madeText.Length != 0 && DateTime.TryParse(madeText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                made = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);

            // The password is taken only from a JSON string and, unlike the other fields, is not
            // trimmed, so leading or trailing spaces are kept. A missing or non-string value
            // becomes an empty string.
            var passwordToken = json["password"];
            var password = passwordToken != null && passwordToken.Type == JTokenType.String
                ? (string)passwordToken
                : string.Empty;

            code = new ImageNet5SetupCode(version, server, database, login, password, ReadString(json, "pc"), made);
            return true;
        }

        public override string ToString()
        {
            // The password text is never included, only whether one is present.
            return "ImageNet5SetupCode(server=" + Server
                + ", database=" + Database
                + ", login=" + Login
                + ", password=" + (HasPassword ? "present" : "none")
                + ", pc=" + MadeOnPc + ")";
        }

        /// <summary>
        /// JSON null or a missing key gives an empty string. Any other non-string token gives its
        /// text, so the number 5 becomes "5".
        /// </summary>
        private static string ReadString(JObject json, string name)
        {
            var token = json[name];
            if (token == null || token.Type == JTokenType.Null)
                return string.Empty;
            // A value that is not a string is taken as its text.
            return token.Type == JTokenType.String ? ((string)token).Trim() : token.ToString().Trim();
        }

        /// <summary>
        /// A missing key reads as 0. An integer token is cast directly. Anything else is parsed
        /// from its text with the invariant culture, so the string "1" gives 1 and text that does
        /// not parse gives 0.
        /// </summary>
        private static int ReadInt(JObject json, string name)
        {
            var token = json[name];
            if (token == null)
                return 0;
            if (token.Type == JTokenType.Integer)
                return (int)token;
            int parsed;
            return int.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }
    }
}
