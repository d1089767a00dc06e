using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>
    /// The decoded, in-memory result of one Jet database read.
    /// </summary>
    /// <remarks>
    /// Pure data: every value has already been decoded, so consumers never see a page, a tag
    /// or a storage detail. Table names are looked up ignoring case.
    /// </remarks>
    public sealed class JetMdbSnapshot
    {
        private readonly IReadOnlyDictionary<string, JetTableData> tables;

        internal JetMdbSnapshot(
            string jetVersionLabel,
            IEnumerable<JetTableData> tables)
        {
            if (jetVersionLabel == null)
                throw new ArgumentNullException("jetVersionLabel");
            if (tables == null)
                throw new ArgumentNullException("tables");

            JetVersionLabel = jetVersionLabel;

            var data = tables.ToList();
            var byName = new Dictionary<string, JetTableData>(StringComparer.OrdinalIgnoreCase);
            foreach (JetTableData table in data)
            {
                if (table == null || byName.ContainsKey(table.Name))
                    throw new ArgumentException(
                        "Table names must be non-null and unique ignoring case.",
                        "tables");
                byName.Add(table.Name, table);
            }

            TableNames = new ReadOnlyCollection<string>(
                data.Select(table => table.Name).ToList());
            this.tables = new ReadOnlyDictionary<string, JetTableData>(byName);
        }

        /// <summary>The file-format version label of the open MDB.</summary>
        public string JetVersionLabel { get; }

        /// <summary>Every table of the snapshot, in the order it was handed in.</summary>
        public IReadOnlyList<string> TableNames { get; }

        public bool TryGetTable(string name, out JetTableData table)
        {
            if (name == null)
            {
                table = null;
                return false;
            }
            return tables.TryGetValue(name, out table);
        }
    }

    /// <summary>
    /// One decoded table from a <see cref="JetMdbSnapshot"/>: its catalog name, its column
    /// catalog and its rows.
    /// </summary>
    public sealed class JetTableData
    {
        internal JetTableData(
            string name,
            IEnumerable<string> columnNames,
            IEnumerable<IReadOnlyDictionary<string, object>> rows)
            : this(name, columnNames, rows, true)
        {
        }

        internal JetTableData(
            string name,
            IEnumerable<string> columnNames,
            IEnumerable<IReadOnlyDictionary<string, object>> rows,
            bool rowsParsed)
            : this(name, columnNames, rows, rowsParsed, null)
        {
        }

        internal JetTableData(
            string name,
            IEnumerable<string> columnNames,
            IEnumerable<IReadOnlyDictionary<string, object>> rows,
            bool rowsParsed,
            int? declaredRowCount)
        {
            RowsParsed = rowsParsed;
            DeclaredRowCount = declaredRowCount;

            if (name == null)
                throw new ArgumentNullException("name");
            if (columnNames == null)
                throw new ArgumentNullException("columnNames");
            if (rows == null)
                throw new ArgumentNullException("rows");

            Name = name;
            ColumnNames = new ReadOnlyCollection<string>(columnNames.ToList());
            Rows = new ReadOnlyCollection<IReadOnlyDictionary<string, object>>(rows.ToList());
        }

        public string Name { get; }

        /// <summary>Columns in the order they were handed in.</summary>
        public IReadOnlyList<string> ColumnNames { get; }

        /// <summary>
        /// Rows, each keyed by column name.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<string, object>> Rows { get; }

        /// <summary>
        /// False when the row data was not decoded; the column catalog is still usable.
        /// </summary>
        public bool RowsParsed { get; }

        /// <summary>
        /// The table's declared row count when known.
        /// </summary>
        public int? DeclaredRowCount { get; }
    }
}
