using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.ImageNet5
{
    /// <summary>
    /// One StoragePaths row: where a kind of file lives, identified by <see cref="Usage"/>.
    /// </summary>
    public sealed partial class ImageNet5StorageRoot
    {
        internal ImageNet5StorageRoot(int? usage, string? location, bool? available)
        {
            Usage = usage;
            UsageName = usage == null ? "Unknown" : ImageNet5Codes.StorageUsageName(usage.Value);
            Location = location;
            Available = available;
        }

        /// <summary>The numeric code, as stored. Null when the column is NULL.</summary>
        public int? Usage { get; }

        public string UsageName { get; }

        public string? Location { get; }

        /// <summary>
        /// Null when the Available column is NULL. Null is not treated as false.
        /// </summary>
        public bool? Available { get; }
    }

    /// <summary>
    /// What an IMAGEnet 5 card offers, built from raw rows WITHOUT trusting the database to be complete.
    /// StorageRoots is a list, since data may live under several roots.
    /// </summary>
    public sealed class ImageNet5DatabaseDiagnostics
    {
        private ImageNet5DatabaseDiagnostics(
            string? server,
            string? database,
            string? fingerprint,
            bool schemaRecognized,
            bool octSchemaRecognized,
            IEnumerable<string> missingColumns,
            long mediaRowCount,
            long patientRowCount,
            string? maxRowVersionHex,
            long octDatasetCount,
            DateTime? lastOctSessionDate,
            IEnumerable<ImageNet5StorageRoot> storageRoots,
            IEnumerable<string> errors,
            IEnumerable<string> warnings,
            bool octArchiveColumnsPresent,
            long octArchivedCount)
        {
            OctArchiveColumnsPresent = octArchiveColumnsPresent;
            OctArchivedCount = octArchivedCount;
            Server = server;
            Database = database;
            Fingerprint = fingerprint;
            SchemaRecognized = schemaRecognized;
            OctSchemaRecognized = octSchemaRecognized;
            MissingColumns = new ReadOnlyCollection<string>(missingColumns.ToList());
            MediaRowCount = mediaRowCount;
            PatientRowCount = patientRowCount;
            MaxRowVersionHex = maxRowVersionHex;
            OctDatasetCount = octDatasetCount;
            LastOctSessionDate = lastOctSessionDate;
            StorageRoots = new ReadOnlyCollection<ImageNet5StorageRoot>(storageRoots.ToList());
            Errors = new ReadOnlyCollection<string>(errors.ToList());
            Warnings = new ReadOnlyCollection<string>(warnings.ToList());
        }

        public string? Server { get; }

        public string? Database { get; }

        /// <summary>Null when the Health row lacks the server, the database or the create date.</summary>
        public string? Fingerprint { get; }

        /// <summary>
        /// All required columns present. A false here is an ERROR: an unrecognised schema would
        /// otherwise sync empty and look clean.
        /// </summary>
        public bool SchemaRecognized { get; }

        /// <summary>
        /// All the OCTDS columns the OCT lane reads are present. It gates the OCT lane, so the main lane
        /// never touches a table it cannot read. False is not an error.
        /// </summary>
        public bool OctSchemaRecognized { get; }

        public IReadOnlyList<string> MissingColumns { get; }

        public long MediaRowCount { get; }

        public long PatientRowCount { get; }

        /// <summary>Null when the Health row carries no maximum rowversion.</summary>
        public string? MaxRowVersionHex { get; }

        public long OctDatasetCount { get; }

        /// <summary>
        /// True when the OCTDS Archive and DiskNumber columns are both present. False is expected on
        /// cards without them, not an error.
        /// </summary>
        public bool OctArchiveColumnsPresent { get; }

        /// <summary>Archived datasets (Archive = 1), which live under the OCT archive folders.</summary>
        public long OctArchivedCount { get; }

        public DateTime? LastOctSessionDate { get; }

        public IReadOnlyList<ImageNet5StorageRoot> StorageRoots { get; }

        public IReadOnlyList<string> Errors { get; }

        public IReadOnlyList<string> Warnings { get; }

        /// <summary>The main lane's gate: an unrecognised schema syncs nothing.</summary>
        public bool CanIngest => SchemaRecognized && Errors.Count == 0;

        /// <summary>The OCT lane's gate — the main gate plus the OCT table shape AND an OCT root (usage 5).</summary>
        public bool CanIngestOct => CanIngest && OctSchemaRecognized && HasOctRoot;

        /// <summary>Whether StoragePaths grants an OCT data root (usage 5) to resolve files under.</summary>
        public bool HasOctRoot => StorageRoots.Any(root => root.Usage == 5);

        /// <summary>
        /// Build the report from raw rows. Missing <paramref name="octPresence"/> means the read failed,
        /// which is different from "there are no OCT datasets", so it degrades to zero rather than
        /// pretending to know.
        /// </summary>
        public static ImageNet5DatabaseDiagnostics From(
            HealthRow health,
            IEnumerable<SchemaColumnRow>? schemaColumns,
            IEnumerable<StoragePathRow>? storageRoots,
            OctPresenceRow? octPresence)
            => From(health, schemaColumns, storageRoots, octPresence, null);

        /// <summary>
        /// Same, carrying the archived-dataset count. A null or non-positive octArchived reads as zero
        /// with no warning.
        /// </summary>
        public static ImageNet5DatabaseDiagnostics From(
            HealthRow health,
            IEnumerable<SchemaColumnRow>? schemaColumns,
            IEnumerable<StoragePathRow>? storageRoots,
            OctPresenceRow? octPresence,
            long? octArchived)
        {
            if (health == null) throw new ArgumentNullException(nameof(health));

            var errors = new List<string>();
            var warnings = new List<string>();

            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (schemaColumns != null)
            {
                foreach (SchemaColumnRow column in schemaColumns)
                {
                    if (column == null || column.TableName == null || column.ColumnName == null) continue;
                    present.Add(Key(column.TableName, column.ColumnName));
                }
            }

            List<string> missing = Missing(RequiredColumns, present);
            List<string> octMissing = Missing(OctColumns, present);
            bool schemaRecognized = missing.Count == 0;
            bool octSchemaRecognized = octMissing.Count == 0;

            if (!schemaRecognized)
                errors.Add("Schema not recognized; missing " + missing.Count + " required column(s): "
                           + string.Join(", ", missing) + ".");

            if (health.MediaRows == 0) errors.Add("Media has no rows.");
            if (health.PatientRows == 0) errors.Add("Patients has no rows.");

            string? fingerprint = null;
            if (!string.IsNullOrWhiteSpace(health.Server)
                && !string.IsNullOrWhiteSpace(health.Database)
                && health.CreateDate != null)
            {
                fingerprint = ImageNet5CursorState.Fingerprint(health.Server!, health.Database!, health.CreateDate!.Value);
            }
            else
            {
                errors.Add("Health row lacks server, database or create date; the cursor fingerprint cannot be formed.");
            }

            string? maxRowVersionHex = health.MaxRowVersion == null
                ? null
                : ImageNet5Cursor.FromBytes(health.MaxRowVersion).ToHex();
            if (health.MediaRows > 0 && maxRowVersionHex == null)
                warnings.Add("Media has rows but no maximum rowversion; the poll cursor cannot be validated.");

            var roots = new List<ImageNet5StorageRoot>();
            int rootsUnavailable = 0;
            int rootsWithoutLocation = 0;
            if (storageRoots != null)
            {
                foreach (StoragePathRow row in storageRoots)
                {
                    if (row == null) continue;
                    if (row.Location == null)
                    {
                        rootsWithoutLocation++;
                        continue;
                    }
                    if (row.Available == false) rootsUnavailable++;
                    roots.Add(new ImageNet5StorageRoot(row.Usage, row.Location, row.Available));
                }
            }

            if (roots.Count == 0)
                warnings.Add("StoragePaths has no rows with a location; no file root can be granted.");
            else if (!roots.Any(root => root.Usage == 0 || root.Usage == 1))
                warnings.Add("StoragePaths has no Main (0) or Reference (1) root; photo rows will park on resolve.");
            if (rootsWithoutLocation > 0)
                warnings.Add("StoragePaths has " + rootsWithoutLocation + " row(s) with a blank location.");
            if (rootsUnavailable > 0)
                warnings.Add("StoragePaths flags " + rootsUnavailable + " root(s) as unavailable; files under them park until reachable.");

            long octDatasets = octPresence?.OctDatasets ?? 0;
            DateTime? lastOct = octPresence?.LastOct;
            bool hasOctRoot = roots.Any(root => root.Usage == 5);
            if (octDatasets > 0 && !hasOctRoot)
                warnings.Add("OCTDS has " + octDatasets + " dataset(s) but StoragePaths has no OCT DATA (5) root; the OCT lane cannot resolve files.");
            if (octDatasets > 0 && !octSchemaRecognized)
                warnings.Add("OCTDS is missing " + octMissing.Count + " column(s) the OCT lane needs: "
                             + string.Join(", ", octMissing) + ".");

            // Archived OCT datasets are a warning, not an error.
            bool octArchiveColumnsPresent = HasOctArchiveColumns(schemaColumns);
            long archived = octArchived == null || octArchived.Value <= 0 ? 0 : octArchived.Value;
            if (archived > 0)
                warnings.Add("OCTDS has " + archived + " archived dataset(s) (Archive = 1) of "
                             + octDatasets + "; they live under the OCT archive folder (Folder_0001, Folder_0002 ...), which the card must be given, or they are skipped.");

            return new ImageNet5DatabaseDiagnostics(
                health.Server, health.Database, fingerprint, schemaRecognized, octSchemaRecognized, missing,
                health.MediaRows, health.PatientRows, maxRowVersionHex, octDatasets, lastOct, roots, errors, warnings,
                octArchiveColumnsPresent, archived);
        }

        /// <summary>Multi-line detail for support.</summary>
        public string ToSupportText()
        {
            var sb = new StringBuilder();
            sb.Append("IMAGEnet 5 database diagnostics").Append('\n');
            sb.Append("server=").Append(Server ?? "?").Append(" database=").Append(Database ?? "?").Append('\n');
            sb.Append("fingerprint=").Append(Fingerprint ?? "(none)").Append('\n');
            sb.Append("schemaRecognized=").Append(SchemaRecognized)
              .Append(" octSchemaRecognized=").Append(OctSchemaRecognized)
              .Append(" canIngest=").Append(CanIngest)
              .Append(" canIngestOct=").Append(CanIngestOct).Append('\n');
            sb.Append("mediaRows=").Append(MediaRowCount.ToString(CultureInfo.InvariantCulture))
              .Append(" patientRows=").Append(PatientRowCount.ToString(CultureInfo.InvariantCulture))
              .Append(" maxRowVersion=").Append(MaxRowVersionHex ?? "(none)").Append('\n');
            // Archived datasets get their own line, apart from octDatasets.
            sb.Append("octArchived=").Append(OctArchivedCount.ToString(CultureInfo.InvariantCulture))
              .Append(" octArchiveColumns=").Append(OctArchiveColumnsPresent ? "present" : "absent").Append('\n');
            sb.Append("octDatasets=").Append(OctDatasetCount.ToString(CultureInfo.InvariantCulture))
              .Append(" lastOctSession=")
              .Append(LastOctSessionDate != null ? LastOctSessionDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "(none)")
              .Append('\n');
            sb.Append("storageRoots=").Append(StorageRoots.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (ImageNet5StorageRoot root in StorageRoots)
            {
                sb.Append("  [").Append(root.Usage?.ToString(CultureInfo.InvariantCulture) ?? "?")
                  .Append(' ').Append(root.UsageName).Append("] ").Append(root.Location)
                  .Append(root.Available == false ? " (unavailable)" : string.Empty).Append('\n');
            }
            AppendList(sb, "errors", Errors);
            AppendList(sb, "warnings", Warnings);
            return sb.ToString();
        }

        private static void AppendList(StringBuilder sb, string label, IReadOnlyList<string> items)
        {
            sb.Append(label).Append('=').Append(items.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (string item in items)
                sb.Append("  - ").Append(item).Append('\n');
        }

        private static readonly string[][] RequiredColumns = new[]
        {
            new[] { "Media",       "MediaUid" },
            new[] { "Media",       "PatientUid" },
            new[] { "Media",       "StoragePathUid" },
            new[] { "Media",       "FileName" },
            new[] { "Media",       "FileExt" },
            new[] { "Media",       "CreateDate" },
            new[] { "Media",       "EyeType" },
            new[] { "Media",       "Usage" },
            new[] { "Media",       "Status" },
            new[] { "Media",       "Display" },
            new[] { "Media",       "timestamp" },
            new[] { "Patients",    "PatientIdentifier" },
            new[] { "Patients",    "PersonUid" },
            new[] { "Persons",     "SurName" },
            new[] { "Persons",     "ForeName" },
            new[] { "Persons",     "BirthDate" },
            new[] { "Persons",     "Gender" },
            new[] { "StoragePaths","Location" },
            new[] { "StoragePaths","Usage" },
        };

        /// <summary>The columns the main lane needs, "Table.Column", for the Schema indicator to echo.</summary>
        public static readonly IReadOnlyList<string> SignatureColumns = new ReadOnlyCollection<string>(
            RequiredColumns.Select(pair => pair[0] + "." + pair[1]).ToList());

        /// <summary>
        /// The OCTDS columns the OCT lane reads. The Archive and DiskNumber columns are not demanded
        /// here: their absence is reported rather than refused.
        /// </summary>
        private static readonly string[][] OctColumns = new[]
        {
            new[] { "OCTDS", "OCTDatasetUid" },
            new[] { "OCTDS", "PatientUid" },
            new[] { "OCTDS", "DatasetIdent" },
            new[] { "OCTDS", "DataTypeCode" },
            new[] { "OCTDS", "Eye" },
            new[] { "OCTDS", "SessionDate" },
            new[] { "OCTDS", "timestamp" },
        };

        private static List<string> Missing(string[][] required, HashSet<string> present)
        {
            var missing = new List<string>();
            foreach (var pair in required)
            {
                if (!present.Contains(Key(pair[0], pair[1])))
                    missing.Add(pair[0] + "." + pair[1]);
            }
            return missing;
        }

        private static string Key(string table, string column) => table.Trim() + "." + column.Trim();

        /// <summary>
        /// Whether the archive columns are both present on OCTDS: Archive and DiskNumber.
        /// Pure over the schema rows; false on a null or empty list. Table and column names are
        /// compared case-insensitively.
        /// </summary>
        public static bool HasOctArchiveColumns(IEnumerable<SchemaColumnRow>? schemaColumns)
        {
            bool archive = false;
            bool diskNumber = false;
            if (schemaColumns != null)
            {
                foreach (SchemaColumnRow column in schemaColumns)
                {
                    if (column == null || column.TableName == null || column.ColumnName == null) continue;
                    if (!string.Equals(column.TableName.Trim(), "OCTDS", StringComparison.OrdinalIgnoreCase)) continue;
                    string c = column.ColumnName.Trim();
                    if (string.Equals(c, "Archive", StringComparison.OrdinalIgnoreCase)) archive = true;
                    if (string.Equals(c, "DiskNumber", StringComparison.OrdinalIgnoreCase)) diskNumber = true;
                }
            }
            return archive && diskNumber;
        }
    }
}
