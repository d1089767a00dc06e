/*
 * Parses a Jet 3 (2048-byte page) or Jet 4 (4096-byte page) database image held in memory into a
 * snapshot of user tables, their column names and decoded rows. Each public Read call builds a
 * private Parser. The Parser validates the header to pick a Layout of format offsets, parses the
 * catalog definition on page 2 and reads its rows. Then, for each non-system catalog entry of type
 * 1, it parses that table's definition and, if requested, its rows. Rows are found by following
 * the table's used-pages map to data pages and walking each page's record-offset map, and each
 * record is decoded through its null bitmap, fixed offsets and variable-offset table. Failed
 * structural checks are raised as JetFormatException with a location description, while
 * out-of-range dates and unreadable long values come back as null.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LORVIDEX.Core.OptosLocal
{
    /// <summary>Strictly parses a legacy Jet 3/2048 or Jet 4/4096 MDB snapshot.</summary>
    public static class JetMdbReader
    {
        /// <summary>Reads all readable user tables from the supplied MDB bytes.</summary>
        public static JetMdbSnapshot Read(byte[] mdbBytes)
        {
            // Passing null as the table filter makes every non-system user table load its rows.
            return Read(mdbBytes, null);
        }

        /// <summary>
        /// Reads the catalog and rows for only the listed user tables. Other user tables are retained as
        /// columns-only metadata. Duplicate requested names use case-insensitive matching.
        /// </summary>
        public static JetMdbSnapshot Read(byte[] mdbBytes, IEnumerable<string> rowTables)
        {
            if (mdbBytes == null) throw new ArgumentNullException("mdbBytes");
            // A null filter means all tables. A non-null but empty set loads rows for none, so
            // every user table becomes columns-only metadata.
            HashSet<string> requestedRows = rowTables == null
                ? null
                : new HashSet<string>(rowTables, StringComparer.OrdinalIgnoreCase);
            // A fresh Parser per call holds the layout and the definition cache, so no parse state
            // carries over between calls.
            return new Parser(mdbBytes, requestedRows).Read();
        }

        /// <summary>
        /// Holds one database image plus the state shared across the parse: the layout chosen by
        /// ValidateHeader, the count of whole pages, and a cache of table definitions keyed by
        /// definition page. ValidateHeader must run before anything that reads PageSize or
        /// completePageCount, since both stay unset until then.
        /// </summary>
        private sealed class Parser
        {
            /// <summary>
            /// The whole image. Pages are copied out of it on demand and it is never written.
            /// </summary>
            private readonly byte[] bytes;
            /// <summary>
            /// Null means rows are read for every user table.
            /// </summary>
            private readonly HashSet<string> rowTables;
            /// <summary>
            /// Keyed by definition page, so a page reached twice is parsed once and yields the same
            /// object.
            /// </summary>
            private readonly Dictionary<int, TableDefinition> tableDefinitions = new Dictionary<int, TableDefinition>();
            private Layout layout;
            /// <summary>
            /// Number of whole pages in the image. Page references are checked against it, so bytes
            /// past the last full page are never read.
            /// </summary>
            private int completePageCount;

            // Day offsets from 1899-12-30 that still fit into DateTime; values outside this range are
            // returned as null rather than rejecting an otherwise valid row.
            private const double MinimumJetDateDays = -657434.0;
            private const double MaximumJetDateDays = 2958465.99999999;

            internal Parser(byte[] bytes, HashSet<string> rowTables)
            {
                this.bytes = bytes;
                this.rowTables = rowTables;
            }

            /// <summary>
            /// Valid only after ValidateHeader assigns layout; before that layout is null.
            /// </summary>
            private int PageSize { get { return layout.PageSize; } }

            /// <summary>
            /// Runs the parse in a fixed order: header, catalog definition on page 2, catalog rows,
            /// then one pass over the catalog rows that builds each user table. Catalog rows go
            /// through the same row decoding as user tables, so a catalog row whose Name, Type,
            /// Flags or Id is missing or of the wrong type aborts the whole read.
            /// </summary>
            internal JetMdbSnapshot Read()
            {
                ValidateHeader();
                // ValidateHeader has already confirmed that page 2 exists and carries the 02 01
                // table-definition signature.
                TableDefinition catalog = ParseTableDefinition(2, "MSysObjects");
                List<IReadOnlyDictionary<string, object>> catalogRows = ParseRows(catalog);
                List<JetTableData> tables = new List<JetTableData>();
                // Names are compared case-insensitively, the same way as the requested-table set,
                // so two entries differing only in case count as duplicates.
                HashSet<string> seenTableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (IReadOnlyDictionary<string, object> row in catalogRows)
                {
                    string name = GetCatalogValue<string>(row, "Name");
                    int type = GetCatalogInt(row, "Type");
                    int flags = GetCatalogInt(row, "Flags");
                    // Only catalog entries of type 1 are treated as tables. System tables are
                    // skipped before their Id is checked, so a bad Id on a skipped entry never
                    // raises.
                    if (type != 1 || IsSystemTable(name, flags)) continue;

                    int definitionPage = GetCatalogInt(row, "Id");
                    // Page 0 holds the header, and an Id at or beyond the whole-page count cannot
                    // be read, so both are rejected rather than skipped.
                    if (definitionPage <= 0 || definitionPage >= completePageCount)
                    {
                        throw Format("Catalog entry for table '" + name + "' names invalid definition page " + definitionPage + ".");
                    }
                    // The duplicate check runs before the requested-table filter, so two
                    // same-named entries fail even when neither was requested.
                    if (!seenTableNames.Add(name))
                    {
                        throw Format("Catalog contains duplicate user table '" + name + "'.");
                    }

                    // The definition is parsed even when rows are not wanted, because the
                    // columns-only entry still needs the ordered column names.
                    TableDefinition definition = ParseTableDefinition(definitionPage, name);
                    if (rowTables != null && !rowTables.Contains(name))
                    {
                        tables.Add(new JetTableData(
                            name,
                            definition.Columns.Select(column => column.Name),
                            Array.Empty<IReadOnlyDictionary<string, object>>(),
                            false));
                        continue;
                    }
                    // Rows are read only for requested tables. SanityCheck then confirms that each
                    // row dictionary holds exactly the table's column names.
                    List<IReadOnlyDictionary<string, object>> rows = ParseRows(definition);
                    SanityCheck(definition, rows);
                    // The declared row count from the definition is passed along as stored; it is
                    // not compared with rows.Count here.
                    tables.Add(new JetTableData(name, definition.Columns.Select(column => column.Name), rows, true, definition.DeclaredRowCount));
                }
                // A catalog listing only system tables ends here with an error rather than an
                // empty snapshot.
                if (tables.Count == 0)
                {
                    throw Format(layout.Label + " catalog contains no readable user tables; encrypted or malformed pages were found.");
                }
                return new JetMdbSnapshot(layout.Label, tables);
            }

            /// <summary>
            /// Checks the image in a fixed order: minimum size, the four-byte signature, the
            /// 16-byte identifier at offset 4 with trailing NULs trimmed, then the version word at
            /// offset 20 that selects the layout. Only versions 0 and 1 are accepted; 2 and 3 get
            /// named messages, and any other value is reported by number.
            /// </summary>
            private void ValidateHeader()
            {
                // This compares against the smaller Jet 3 page size because the layout is not
                // known yet. The larger Jet 4 size is checked again once the version has been
                // read.
                if (bytes.Length < Layout.Jet3.PageSize)
                {
                    throw Format("Truncated database: found " + bytes.Length + " bytes, fewer than one Jet page.");
                }
                if (bytes[0] != 0 || bytes[1] != 1 || bytes[2] != 0 || bytes[3] != 0)
                {
                    throw Format("Invalid Jet database header signature: found " + Hex(bytes, 0, 4) + ".");
                }
                string ident = Encoding.ASCII.GetString(bytes, 4, 16).TrimEnd('\0');
                if (!string.Equals(ident, "Standard Jet DB", StringComparison.Ordinal))
                {
                    throw Format("Unsupported Jet database header identifier '" + ident + "'.");
                }
                uint version = ReadUInt32(bytes, 20, "database header version");
                if (version == 1) layout = Layout.Jet4;
                else if (version == 0) layout = Layout.Jet3;
                else
                {
                    string name = version == 2 ? "Access 2007/Jet successor" : version == 3 ? "Access 2010/Jet successor" : "version " + version;
                    throw Format("Unsupported database format: found " + name + "; only Jet 3/2048 and Jet 4/4096 are supported.");
                }
                // Only complete pages are counted so that a partial trailing page is never read.
                completePageCount = bytes.Length / PageSize;
                // Example: a 6000-byte Jet 4 image passes the 2048-byte check and this one, but
                // completePageCount is 1, so the page-2 check below rejects it. A 3000-byte Jet 4
                // image fails here.
                if (bytes.Length < PageSize)
                {
                    throw Format("Truncated database: found " + bytes.Length + " bytes, fewer than one " + layout.Label + " page.");
                }
                // At least three whole pages are needed for page 2 to exist, and IsPageType then
                // requires the 02 01 signature there.
                if (completePageCount <= 2 || !IsPageType(2, 0x02, 0x01))
                {
                    throw Format(layout.Label + " catalog table-definition page 2 was not found; pages are encrypted, truncated, or malformed.");
                }
            }

            /// <summary>
            /// Builds a TableDefinition from a definition page and its continuation chain, or
            /// returns the cached one for that page. Header counts and the used-pages pointer are
            /// read at layout offsets on the first page. The remaining bytes of every page in the
            /// chain are joined into one buffer and trimmed to the declared length. That buffer is
            /// then read as index entries, fixed-size column entries, and finally column names.
            /// </summary>
            private TableDefinition ParseTableDefinition(int pageNumber, string tableName)
            {
                TableDefinition parsed;
                // On a cache hit the tableName argument is ignored, so the first name used for a
                // page stays on the cached definition.
                if (tableDefinitions.TryGetValue(pageNumber, out parsed)) return parsed;

                byte[] page = GetPage(pageNumber, "table '" + tableName + "' definition");
                if (page[0] != 0x02 || page[1] != 0x01)
                {
                    throw Format("Table '" + tableName + "' definition page " + pageNumber + " has page signature " +
                        Hex(page, 0, 2) + ", expected 02 01.");
                }
                // A next-page value of 0 ends the chain; CheckedPageNumber rejects only values at
                // or beyond the page count.
                int nextPage = CheckedPageNumber(ReadUInt32(page, 4, "table '" + tableName + "' next definition page"), tableName);
                int definitionLength = CheckedInt(ReadUInt32(page, 8, "table '" + tableName + "' definition length"), "definition length", tableName);
                int declaredRowCount = CheckedInt(ReadUInt32(page, layout.TableRowCountOffset, "table '" + tableName + "' row count"), "row count", tableName);
                int variableColumnCount = ReadUInt16(page, layout.TableVariableColumnCountOffset, "table '" + tableName + "' variable columns");
                int columnCount = ReadUInt16(page, layout.TableColumnCountOffset, "table '" + tableName + "' columns");
                int indexCount = CheckedInt(ReadUInt32(page, layout.TableIndexCountOffset, "table '" + tableName + "' index count"), "index count", tableName);
                int realIndexCount = CheckedInt(ReadUInt32(page, layout.TableRealIndexCountOffset, "table '" + tableName + "' real index count"), "real index count", tableName);
                uint usageMapPointer = ReadUInt32(page, layout.TableUsageMapOffset, "table '" + tableName + "' usage-map pointer");
                // Column count must be 1 to 1024 and index counts at most 4096. These limits bound
                // the loops and the checked multiplications below.
                if (columnCount < 1 || columnCount > 1024)
                {
                    throw Format("Table '" + tableName + "' has invalid column count " + columnCount + ".");
                }
                if (variableColumnCount > columnCount || indexCount > 4096 || realIndexCount > 4096)
                {
                    throw Format("Table '" + tableName + "' has inconsistent column/index counts.");
                }

                int offset = layout.TableDefinitionHeaderSize;
                // Skips the fixed header, so offset 0 in this buffer is the first byte after it.
                // definitionLength is measured from the page start, which is why the header size
                // is subtracted later.
                List<byte> definition = new List<byte>(page.Skip(offset));
                // The first page is added up front so that a chain looping back to it is caught as
                // a cycle.
                HashSet<int> visitedPages = new HashSet<int> { pageNumber };
                while (nextPage != 0)
                {
                    if (!visitedPages.Add(nextPage))
                    {
                        throw Format("Table '" + tableName + "' has a cyclic definition-page chain at page " + nextPage + ".");
                    }
                    byte[] extension = GetPage(nextPage, "table '" + tableName + "' definition continuation");
                    if (extension[0] != 0x02 || extension[1] != 0x01)
                    {
                        throw Format("Table '" + tableName + "' continuation page " + nextPage + " is not a table-definition page.");
                    }
                    nextPage = CheckedPageNumber(ReadUInt32(extension, 4, "table '" + tableName + "' next continuation page"), tableName);
                    // Continuation pages contribute everything after their first 8 bytes, which
                    // hold the signature and the next-page pointer at offset 4.
                    definition.AddRange(extension.Skip(8));
                }
                // Example: a single Jet 4 page buffers 4096 - 63 = 4033 bytes, so definitionLength
                // must lie between 63 and 4096.
                if (definitionLength < offset || definitionLength - offset > definition.Count)
                {
                    throw Format("Table '" + tableName + "' has invalid definition length " + definitionLength + ".");
                }
                definition = definition.Take(definitionLength - offset).ToList();

                // Column entries start after one fixed-size entry per real index; the index
                // entries are skipped, not parsed. Example: Jet 4 with 2 real indexes puts the
                // first column entry at 2 * 12 = 24.
                int indexDefinitionsOffset = checked(realIndexCount * layout.RealIndexEntrySize);
                int columnDefinitionsSize = checked(columnCount * layout.ColumnDefinitionSize);
                EnsureRange(definition.Count, indexDefinitionsOffset, columnDefinitionsSize, "table '" + tableName + "' column definitions");
                List<ColumnDefinition> columns = new List<ColumnDefinition>(columnCount);
                offset = indexDefinitionsOffset;
                for (int column = 0; column < columnCount; column++)
                {
                    int fixedOffset = offset;
                    // In both layouts the type byte is at offset 0 of each column entry.
                    byte type = definition[fixedOffset];
                    int columnId = ReadUInt16(definition, fixedOffset + layout.ColumnIdOffset, "table '" + tableName + "' column id");
                    int variableNumber = ReadUInt16(definition, fixedOffset + layout.ColumnVariableNumberOffset, "table '" + tableName + "' variable column number");
                    int columnIndex = ReadUInt16(definition, fixedOffset + layout.ColumnIndexOffset, "table '" + tableName + "' column index");
                    // Scale is read only for type 16, the scaled numeric type decoded in
                    // ParseValue; all other types keep 0.
                    int numericScale = type == 16 ? definition[fixedOffset + layout.ColumnScaleOffset] : 0;
                    // Jet 3 stores a single flag byte; Jet 4 stores a 16-bit flags word at the same position.
                    ushort flags = layout.IsJet3
                        ? definition[fixedOffset + layout.ColumnFlagsOffset]
                        : ReadUInt16(definition, fixedOffset + layout.ColumnFlagsOffset, "table '" + tableName + "' column flags");
                    // Byte offset of a fixed-length value within the row, counted from just after
                    // the field-count prefix. ParseRow adds RowFieldCountSize to it.
                    int fixedRowOffset = ReadUInt16(definition, fixedOffset + layout.ColumnFixedOffsetOffset, "table '" + tableName + "' fixed offset");
                    int length = ReadUInt16(definition, fixedOffset + layout.ColumnLengthOffset, "table '" + tableName + "' column length");
                    offset = fixedOffset + layout.ColumnDefinitionSize;
                    // Flag bit 0x01 becomes FixedLength and bit 0x0100 becomes CompressedUnicode.
                    // Jet 3 flags are a single byte, so 0x0100 is never set there.
                    columns.Add(new ColumnDefinition(
                        type, columnId, variableNumber, columnIndex,
                        (flags & 0x01) != 0,
                        (flags & 0x0100) != 0,
                        numericScale, fixedRowOffset, length));
                }
                // Names follow all the column entries in the same order as those entries, so they
                // are assigned by position before any reordering.
                for (int column = 0; column < columns.Count; column++)
                {
                    int nameLength;
                    if (layout.IsJet3)
                    {
                        EnsureRange(definition.Count, offset, 1, "table '" + tableName + "' column-name length");
                        nameLength = definition[offset];
                        offset++;
                        EnsureRange(definition.Count, offset, nameLength, "table '" + tableName + "' column name");
                        // Jet 3 names have a one-byte length followed by single-byte text, decoded
                        // through DecodeCodepageText, which drops NUL bytes.
                        columns[column].Name = DecodeCodepageText(definition.ToArray(), offset, nameLength);
                    }
                    else
                    {
                        EnsureRange(definition.Count, offset, 2, "table '" + tableName + "' column-name length");
                        nameLength = ReadUInt16(definition, offset, "table '" + tableName + "' column-name length");
                        offset += 2;
                        EnsureRange(definition.Count, offset, nameLength, "table '" + tableName + "' column name");
                        // Jet 4 names are UTF-16 with a two-byte length counted in bytes, so an
                        // odd length cannot hold a whole number of code units.
                        if ((nameLength & 1) != 0)
                        {
                            throw Format("Table '" + tableName + "' has an odd UTF-16 column-name length " + nameLength + ".");
                        }
                        columns[column].Name = Encoding.Unicode.GetString(definition.ToArray(), offset, nameLength);
                    }
                    offset += nameLength;
                }
                // Columns are ordered by ColumnIndex; if any two share an index, the order falls
                // back to ColumnId. This order becomes the order of column names passed to
                // JetTableData and the order in which ParseRow fills values.
                columns = columns.OrderBy(column => column.ColumnIndex).ToList();
                if (columns.Select(column => column.ColumnIndex).Distinct().Count() != columns.Count)
                {
                    columns = columns.OrderBy(column => column.ColumnId).ToList();
                }
                // Names must be unique case-insensitively because ParseRow stores values in a
                // case-insensitive dictionary, where a duplicate name would make Add throw.
                if (columns.Select(column => column.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != columns.Count)
                {
                    throw Format("Table '" + tableName + "' contains duplicate column names.");
                }
                // Every variable-length column needs a slot below the table's declared
                // variable-column count, the same bound ParseRow applies to each row's offset
                // table.
                if (columns.Any(column => !column.FixedLength && column.VariableNumber >= variableColumnCount))
                {
                    throw Format("Table '" + tableName + "' contains a variable column outside its offset map.");
                }
                TableDefinition parsedDefinition = new TableDefinition(
                    pageNumber, tableName, declaredRowCount, variableColumnCount, usageMapPointer,
                    new ReadOnlyCollection<ColumnDefinition>(columns));
                // The definition is cached only after every check passes, so a failed definition
                // is never stored.
                tableDefinitions.Add(pageNumber, parsedDefinition);
                return parsedDefinition;
            }

            /// <summary>
            /// Collects rows from each page the used-pages map lists, in map order. Each page must
            /// carry the 01 01 data-page signature and an owner field pointing back to this table's
            /// definition page.
            /// </summary>
            private List<IReadOnlyDictionary<string, object>> ParseRows(TableDefinition table)
            {
                List<IReadOnlyDictionary<string, object>> rows = new List<IReadOnlyDictionary<string, object>>();
                foreach (int dataPage in ReadUsageMap(table))
                {
                    byte[] page = GetPage(dataPage, "table '" + table.Name + "' data");
                    if (page[0] != 0x01 || page[1] != 0x01)
                    {
                        throw Format("Table '" + table.Name + "' usage map names page " + dataPage + " with signature " + Hex(page, 0, 2) + ", not a data page.");
                    }
                    uint owner = ReadUInt32(page, 4, "data page " + dataPage + " owner");
                    // Ties the data page to this table, so a map that names another table's pages
                    // is rejected instead of mixing their rows.
                    if (owner != table.PageNumber)
                    {
                        throw Format("Table '" + table.Name + "' data page " + dataPage + " is owned by table-definition page " + owner + ".");
                    }
                    ParseDataPage(table, dataPage, page, rows);
                }
                return rows;
            }

            /// <summary>
            /// Resolves the table's used-pages pointer to a record and returns the page numbers it
            /// marks. Type 0 is an inline bitmap: a 4-byte base page at offset 1, then one bit per
            /// page starting at offset 5. Type 1 goes to ReadIndirectUsageMap.
            /// </summary>
            private IReadOnlyList<int> ReadUsageMap(TableDefinition table)
            {
                // The pointer is resolved like any row pointer (page in the upper 24 bits, record
                // index in the low 8). allowUnreadable is false, so a failure throws.
                byte[] map = TryGetRecord(table.UsageMapPointer, "table '" + table.Name + "' used-pages map", false);
                if (map == null || map.Length < 5)
                {
                    throw Format("Table '" + table.Name + "' has an unreadable used-pages map pointer 0x" + table.UsageMapPointer.ToString("X8") + ".");
                }
                if (map[0] == 1)
                {
                    return ReadIndirectUsageMap(table, map);
                }
                if (map[0] != 0)
                {
                    throw Format("Table '" + table.Name + "' has unsupported used-pages map type " + map[0] + "; expected inline type 0 or indirect type 1.");
                }
                uint bitmapBase = ReadUInt32(map, 1, "table '" + table.Name + "' used-pages map base");
                List<int> pages = new List<int>();
                for (int byteIndex = 5; byteIndex < map.Length; byteIndex++)
                {
                    byte value = map[byteIndex];
                    for (int bit = 0; bit < 8; bit++)
                    {
                        if ((value & (1 << bit)) != 0)
                        {
                            // Example: base 10 and a second bitmap byte (index 6) of 0x05 mark
                            // pages 10 + 8 + 0 = 18 and 10 + 8 + 2 = 20.
                            ulong page = bitmapBase + (ulong)((byteIndex - 5) * 8 + bit);
                            // The page is computed as a ulong, so a large base cannot wrap before
                            // this range check.
                            if (page >= (ulong)completePageCount)
                            {
                                throw Format("Table '" + table.Name + "' used-pages map names out-of-range page " + page + ".");
                            }
                            pages.Add((int)page);
                        }
                    }
                }
                return new ReadOnlyCollection<int>(pages);
            }

            /// <summary>
            /// After the type byte, an indirect map lists 4-byte page pointers. Each pointer names
            /// a bitmap page with signature 05 01 whose bits, from offset 4, cover one consecutive
            /// block of pages. A zero pointer is skipped but still uses up its block, so later
            /// blocks keep their base.
            /// </summary>
            private IReadOnlyList<int> ReadIndirectUsageMap(TableDefinition table, byte[] map)
            {
                if ((map.Length - 1) % 4 != 0)
                {
                    throw Format("Table '" + table.Name + "' has a malformed indirect used-pages map length " + map.Length + ".");
                }
                // Each bitmap page covers (PageSize - 4) * 8 pages: 32736 on Jet 4 and 16352 on
                // Jet 3.
                int pagesPerIndirectBitmap = checked((PageSize - 4) * 8);
                List<int> pages = new List<int>();
                int bitmaps = (map.Length - 1) / 4;
                for (int index = 0; index < bitmaps; index++)
                {
                    uint bitmapPointer = ReadUInt32(map, 1 + index * 4, "table '" + table.Name + "' indirect used-pages pointer");
                    if (bitmapPointer == 0) continue;
                    // CheckedInt rejects only values above int.MaxValue; GetPage then rejects
                    // pages beyond the image.
                    int bitmapPageNumber = CheckedInt(bitmapPointer, "bitmap page number", table.Name);
                    byte[] bitmapPage = GetPage(bitmapPageNumber, "table '" + table.Name + "' indirect used-pages bitmap");
                    if (bitmapPage[0] != 0x05 || bitmapPage[1] != 0x01)
                    {
                        throw Format("Table '" + table.Name + "' indirect used-pages pointer names page " + bitmapPageNumber + " with signature " + Hex(bitmapPage, 0, 2) + ", expected 05 01.");
                    }
                    // Example: on Jet 4, pointer index 2 covers pages from 65472, and bit 3 of
                    // byte 5 on its bitmap page is page 65472 + 8 + 3 = 65483.
                    ulong bitmapBase = (ulong)index * (ulong)pagesPerIndirectBitmap;
                    for (int byteIndex = 4; byteIndex < bitmapPage.Length; byteIndex++)
                    {
                        byte value = bitmapPage[byteIndex];
                        for (int bit = 0; bit < 8; bit++)
                        {
                            if ((value & (1 << bit)) != 0)
                            {
                                ulong page = bitmapBase + (ulong)(byteIndex - 4) * 8 + (uint)bit;
                                if (page >= (ulong)completePageCount)
                                {
                                    throw Format("Table '" + table.Name + "' indirect used-pages map names out-of-range page " + page + ".");
                                }
                                pages.Add((int)page);
                            }
                        }
                    }
                }
                return new ReadOnlyCollection<int>(pages);
            }

            /// <summary>
            /// Walks the page's record-offset map in index order. Records are packed downward from
            /// the page end, so each record's length is the distance from its start to the start of
            /// the entry before it, beginning with the page end.
            /// </summary>
            private void ParseDataPage(TableDefinition table, int pageNumber, byte[] page, ICollection<IReadOnlyDictionary<string, object>> rows)
            {
                int recordOffsetMap = layout.DataRowOffsetsStart;
                int count = ReadUInt16(page, layout.DataRowCountOffset, "data page " + pageNumber + " record count");
                // The offset map holds count two-byte entries right after the count field, and it
                // must fit inside the page.
                EnsureRange(PageSize, recordOffsetMap, checked(count * 2), "data page " + pageNumber + " row-offset map");
                int nextEnd = PageSize;
                for (int index = 0; index < count; index++)
                {
                    ushort encodedOffset = ReadUInt16(page, recordOffsetMap + index * 2, "data page " + pageNumber + " record offset");
                    // The low 12 bits are the start offset. Bit 0x8000 marks deletion and bit
                    // 0x4000 marks an overflow pointer.
                    int start = encodedOffset & 0x0FFF;
                    bool deleted = (encodedOffset & 0x8000) != 0;
                    // A deleted entry with a zero offset occupies no payload bytes and is not a record start.
                    if (deleted && start == 0) continue;
                    // A start must lie after the offset map and not past the previous start, which
                    // keeps starts non-increasing. Example: on Jet 4 with 3 records the map ends
                    // at 14 + 6 = 20, and starts of 4000 then 3900 give lengths 96 and 100.
                    if (start < recordOffsetMap + count * 2 || start > nextEnd)
                    {
                        throw Format("Table '" + table.Name + "' data page " + pageNumber + " record " + index + " has invalid offset 0x" + encodedOffset.ToString("X4") + ".");
                    }
                    int recordLength = nextEnd - start;
                    nextEnd = start;
                    // A deleted record still moves nextEnd, so the next record's length is
                    // measured from the deleted record's start.
                    if (deleted) continue;
                    byte[] record;
                    // An overflow entry stores only a 4-byte record pointer. The real record is
                    // fetched from where it points, and if it cannot be resolved the table read
                    // fails.
                    if ((encodedOffset & 0x4000) != 0)
                    {
                        if (recordLength < 4)
                        {
                            throw Format("Table '" + table.Name + "' data page " + pageNumber + " has a truncated overflow-row pointer.");
                        }
                        uint overflow = ReadUInt32(page, start, "table '" + table.Name + "' overflow-row pointer");
                        record = TryGetRecord(overflow, "table '" + table.Name + "' overflow row", false);
                        if (record == null)
                        {
                            throw Format("Table '" + table.Name + "' overflow row pointer 0x" + overflow.ToString("X8") + " cannot be resolved.");
                        }
                    }
                    else
                    {
                        record = Slice(page, start, recordLength);
                    }
                    // The index passed on is the entry's position in this page's offset map and is
                    // used only in error messages.
                    rows.Add(ParseRow(table, pageNumber, index, record));
                }
            }

            /// <summary>
            /// Decodes one record into a name-to-value map with one entry per column. The field
            /// count opens the record and the null bitmap closes it, one bit per column id.
            /// Variable-length columns are found through an offset table read backwards from just
            /// before the bitmap, while fixed-length columns are sliced at their stored offsets.
            /// </summary>
            private IReadOnlyDictionary<string, object> ParseRow(TableDefinition table, int pageNumber, int recordIndex, byte[] record)
            {
                string context = "table '" + table.Name + "' page " + pageNumber + " row " + recordIndex;
                int fieldCountBytes = layout.RowFieldCountSize;
                if (record.Length < fieldCountBytes)
                {
                    throw Format(context + " is too short for its field count.");
                }
                int fieldCount = layout.IsJet3 ? record[0] : ReadUInt16(record, 0, context + " field count");
                // Example: 10 fields need (10 + 7) / 8 = 2 bitmap bytes at the very end of the
                // record.
                int nullBitmapLength = (fieldCount + 7) / 8;
                if (record.Length < fieldCountBytes + nullBitmapLength)
                {
                    throw Format(context + " is too short for the " + fieldCount + "-field null bitmap it declares.");
                }
                // Variable offsets are read only when the table has at least one variable-length
                // column; otherwise the offset array stays empty.
                List<ColumnDefinition> variableColumns = table.Columns.Where(column => !column.FixedLength).ToList();
                int[] variableOffsets = Array.Empty<int>();
                int variableDataEnd = 0;
                if (variableColumns.Count > 0)
                {
                    if (layout.IsJet3)
                    {
                        ReadJet3VariableOffsets(table, record, nullBitmapLength, context, out variableOffsets, out variableDataEnd);
                    }
                    else
                    {
                        // Jet 4 reads backwards from the bitmap: a two-byte variable count, then
                        // that many two-byte offsets, then the variable-data end. Example: a
                        // 100-byte record with 2 bitmap bytes and count 2 holds the count at 96,
                        // offsets at 94 and 92, and the data end at 90.
                        int end = record.Length - nullBitmapLength;
                        EnsureRange(record.Length, end - 2, 2, context + " variable-column count");
                        int variableColumnCount = ReadUInt16(record, end - 2, context + " variable-column count");
                        end -= 2;
                        // A row may carry fewer variable offsets than the definition allows, but
                        // never more.
                        if (variableColumnCount > table.VariableColumnCount)
                        {
                            throw Format(context + " has " + variableColumnCount + " variable fields; table definition permits " + table.VariableColumnCount + ".");
                        }
                        variableOffsets = new int[variableColumnCount];
                        for (int index = 0; index < variableOffsets.Length; index++)
                        {
                            EnsureRange(record.Length, end - 2, 2, context + " variable-column offset");
                            variableOffsets[index] = ReadUInt16(record, end - 2, context + " variable-column offset");
                            end -= 2;
                        }
                        EnsureRange(record.Length, end - 2, 2, context + " variable-data end");
                        variableDataEnd = ReadUInt16(record, end - 2, context + " variable-data end");
                        end -= 2;
                        // The data end must not reach into the offset table and must be at least
                        // 2, the size of the Jet 4 field count.
                        if (variableDataEnd > end || variableDataEnd < 2)
                        {
                            throw Format(context + " has invalid variable-data end offset " + variableDataEnd + ".");
                        }
                    }
                }
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (ColumnDefinition column in table.Columns)
                {
                    // Columns whose id is at or beyond the row's field count read as null.
                    if (column.ColumnId >= fieldCount)
                    {
                        values.Add(column.Name, null);
                        continue;
                    }
                    // Tests bit ColumnId % 8 of bitmap byte ColumnId / 8. Example: id 11 tests bit
                    // 3 of the second bitmap byte.
                    bool present = (record[record.Length - nullBitmapLength + column.ColumnId / 8] & (1 << (column.ColumnId % 8))) != 0;
                    // For type 1 the bitmap bit is the value, so these columns are never null and
                    // no data bytes are read.
                    if (column.Type == 1)
                    {
                        // Boolean values are stored in the null bitmap itself.
                        values.Add(column.Name, present);
                        continue;
                    }
                    if (!present)
                    {
                        values.Add(column.Name, null);
                        continue;
                    }
                    // A present variable column must have an offset entry, so any variable column
                    // past the row's offset table has to be marked absent.
                    if (!column.FixedLength && column.VariableNumber >= variableOffsets.Length)
                    {
                        throw Format(context + " marks variable column '" + column.Name + "' present but provides no offset for variable number " + column.VariableNumber + ".");
                    }
                    byte[] data;
                    if (column.FixedLength)
                    {
                        // Fixed data starts after the field-count prefix, and the range check
                        // stops at the bitmap so a value cannot spill into it.
                        int fixedOffset = fieldCountBytes + column.FixedOffset;
                        EnsureRange(record.Length - nullBitmapLength, fixedOffset, column.Length, context + " fixed column '" + column.Name + "'");
                        data = Slice(record, fixedOffset, column.Length);
                    }
                    else
                    {
                        int start = variableOffsets[column.VariableNumber];
                        // A variable value ends where the next one starts, and the last one ends
                        // at variableDataEnd. Example: offsets [10, 25] with data end 40 give
                        // column 0 bytes 10..25 and column 1 bytes 25..40.
                        int end = column.VariableNumber + 1 < variableOffsets.Length ? variableOffsets[column.VariableNumber + 1] : variableDataEnd;
                        if (start < fieldCountBytes || end < start || end > record.Length - nullBitmapLength)
                        {
                            throw Format(context + " variable column '" + column.Name + "' has invalid range " + start + ".." + end + ".");
                        }
                        data = Slice(record, start, end - start);
                    }
                    values.Add(column.Name, ParseValue(column, data, context));
                }
                // The read-only wrapper keeps the case-insensitive lookup, so callers can use any
                // casing of a column name.
                return new ReadOnlyDictionary<string, object>(values);
            }

            /// <summary>
            /// Reads the Jet 3 variable-offset table, where each offset is stored as a single low
            /// byte and the high part comes from counting jump-table entries.
            /// </summary>
            private void ReadJet3VariableOffsets(TableDefinition table, byte[] record, int nullBitmapLength,
                string context, out int[] variableOffsets, out int variableDataEnd)
            {
                // Jet 3 stores one low byte per variable offset plus a jump table marking each 256-byte boundary;
                // the jump table lies between the offsets and the variable-column count before the null bitmap.
                int end = record.Length;
                int countOffset = end - nullBitmapLength - 1;
                EnsureRange(end, countOffset, 1, context + " variable-column count");
                int variableColumnCount = record[countOffset];
                if (variableColumnCount > table.VariableColumnCount)
                {
                    throw Format(context + " has " + variableColumnCount + " variable fields; table definition permits " + table.VariableColumnCount + ".");
                }
                // First estimate of the jump-table size is one entry per full 256 bytes of record.
                // If the offset bytes would then start below the last boundary, one entry is
                // dropped. Example: a 300-byte record with one bitmap byte gives countOffset 298,
                // one jump entry, and low offsets starting at 296.
                int highBytes = (end - 1) / 256;
                int lowOffsetsStart = countOffset - highBytes - 1;
                if (highBytes > 0 && (lowOffsetsStart - variableColumnCount) / 256 < highBytes)
                {
                    highBytes--;
                    lowOffsetsStart = countOffset - highBytes - 1;
                }
                EnsureRange(end, lowOffsetsStart - variableColumnCount, variableColumnCount + 1, context + " variable-column offsets");
                variableOffsets = new int[variableColumnCount];
                variableDataEnd = 0;
                int high = 0, previous = 0, index = 0;
                // Reads variableColumnCount offsets plus one extra entry, the data end, moving
                // backwards from lowOffsetsStart.
                while (index <= variableColumnCount)
                {
                    while (high < highBytes && record[countOffset - 1 - high] == index) high++;
                    int offset = record[lowOffsetsStart - index] + high * 256;
                    // Offsets must not decrease and must stay below the start of the stored offset
                    // bytes.
                    if (offset < previous || offset > lowOffsetsStart - variableColumnCount)
                    {
                        throw Format(context + " has an invalid variable-column offset " + offset + " for entry " + index + " (previous " + previous + ").");
                    }
                    previous = offset;
                    if (index < variableColumnCount) variableOffsets[index] = offset;
                    else variableDataEnd = offset;
                    index++;
                }
            }

            /// <summary>
            /// Converts one column's raw bytes by type code. Data shorter than a fixed-size type
            /// needs throws, and longer data uses only the leading bytes.
            /// ArgumentOutOfRangeException from the conversions, such as the date arithmetic, is
            /// wrapped as a JetFormatException.
            /// </summary>
            private object ParseValue(ColumnDefinition column, byte[] data, string context)
            {
                try
                {
                    switch (column.Type)
                    {
                        // Type 1 is decoded from the null bitmap in ParseRow, so it is an error
                        // for it to arrive here.
                        case 1: throw Format(context + " Boolean column '" + column.Name + "' was not read from the row bitmap.");
                        case 2: RequireLength(data, 1, column, context); return data[0];
                        case 3: RequireLength(data, 2, column, context); return (short)ReadUInt16(data, 0, context);
                        // Types 4 and 18 are both read as a signed 32-bit little-endian integer.
                        case 4: case 18: RequireLength(data, 4, column, context); return unchecked((int)ReadUInt32(data, 0, context));
                        // The signed 8-byte integer is divided by 10000. Example: 123450000
                        // becomes 12345.0.
                        case 5: RequireLength(data, 8, column, context); return ReadInt64(data, 0, context) / 10000d;
                        // The single-precision value is widened to double.
                        case 6: RequireLength(data, 4, column, context); return (double)BitConverter.ToSingle(data, 0);
                        case 7: RequireLength(data, 8, column, context); return BitConverter.ToDouble(data, 0);
                        case 8:
                            RequireLength(data, 8, column, context);
                            double julian = BitConverter.ToDouble(data, 0);
                            // DateTime cannot represent all finite doubles; values outside its range are returned as null.
                            if (double.IsNaN(julian) || double.IsInfinity(julian) || julian < MinimumJetDateDays || julian > MaximumJetDateDays)
                            {
                                return null;
                            }
                            // Whole days count from 1899-12-30 and the fraction is the time of
                            // day. Example: 1.5 gives 1899-12-31 12:00.
                            return DateTime.SpecifyKind(new DateTime(1899, 12, 30).AddDays(julian), DateTimeKind.Unspecified);
                        // Type 9, like any type not listed, returns the raw bytes unchanged.
                        case 9: return data;
                        // Text is decoded per layout: single-byte code page on Jet 3, UTF-16 or
                        // compressed text on Jet 4.
                        case 10: return DecodeText(data);
                        // Types 11 and 12 share ReadMemo; 11 keeps the bytes and 12 decodes them
                        // as text.
                        case 11: return ReadMemo(data, true, context + " OLE column '" + column.Name + "'");
                        case 12: return ReadMemo(data, false, context + " Memo column '" + column.Name + "'");
                        // The Guid byte-array constructor reads the first three fields
                        // little-endian.
                        case 15: RequireLength(data, 16, column, context); return ParseGuid(data);
                        // A sign byte followed by four 32-bit words, most significant first, scaled by the
                        // column's declared scale.
                        case 16:
                            RequireLength(data, 17, column, context);
                            // Example with scale 2: sign byte 1 and words 0, 0, 0, 12345 give
                            // -123.45.
                            double magnitude = ReadUInt32(data, 1, context);
                            magnitude = magnitude * 4294967296.0 + ReadUInt32(data, 5, context);
                            magnitude = magnitude * 4294967296.0 + ReadUInt32(data, 9, context);
                            magnitude = magnitude * 4294967296.0 + ReadUInt32(data, 13, context);
                            magnitude /= Math.Pow(10.0, column.NumericScale);
                            return data[0] == 0 ? magnitude : -magnitude;
                        default: return data;
                    }
                }
                catch (JetFormatException)
                {
                    // Format errors raised inside the switch pass through unchanged, so their
                    // messages are not wrapped again.
                    throw;
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    throw new JetFormatException(context + " column '" + column.Name + "' contains an out-of-range value.", ex);
                }
            }

            /// <summary>
            /// Reads a long-value descriptor: a 4-byte length whose top bits choose the storage
            /// form, a 4-byte record pointer, and inline data from byte 12. An empty descriptor
            /// gives an empty value, while short descriptors, bad inline lengths, unresolvable
            /// pointers and chain cycles give null rather than an error.
            /// </summary>
            private object ReadMemo(byte[] descriptor, bool returnRaw, string context)
            {
                if (descriptor.Length == 0)
                {
                    return returnRaw ? descriptor : string.Empty;
                }
                if (descriptor.Length < 12)
                {
                    // Absent, corrupt or truncated pointers yield null instead of rejecting the whole table.
                    return null;
                }
                uint declaredLength = ReadUInt32(descriptor, 0, context + " length");
                uint pointer = ReadUInt32(descriptor, 4, context + " record pointer");
                // Bit 31 marks inline data, bit 30 a single LVAL record; otherwise the value is an LVAL chain.
                byte[] value;
                if ((declaredLength & 0x80000000) != 0)
                {
                    // The mask clears the two form bits. Example: 0x80000005 means 5 inline bytes
                    // starting at offset 12.
                    int inlineLength = CheckedInt(declaredLength & 0x3FFFFFFF, "inline memo length", context);
                    if (inlineLength > descriptor.Length - 12)
                    {
                        return null;
                    }
                    value = Slice(descriptor, 12, inlineLength);
                }
                else if ((declaredLength & 0x40000000) != 0)
                {
                    // For a single record the declared length is not compared with the record
                    // size; the whole record is returned.
                    value = TryGetRecord(pointer, context + " LVAL record", true);
                    if (value == null)
                    {
                        return null;
                    }
                }
                else
                {
                    // Each chained record starts with a 4-byte pointer to the next one, where 0
                    // ends the chain, followed by data. The data pieces are appended in chain
                    // order.
                    List<byte> chained = new List<byte>();
                    HashSet<uint> visited = new HashSet<uint>();
                    uint current = pointer;
                    while (current != 0)
                    {
                        // A pointer seen twice returns null instead of looping forever.
                        if (!visited.Add(current)) return null;
                        byte[] piece = TryGetRecord(current, context + " chained LVAL record", true);
                        if (piece == null || piece.Length < 4)
                        {
                            return null;
                        }
                        current = ReadUInt32(piece, 0, context + " next LVAL pointer");
                        chained.AddRange(piece.Skip(4));
                    }
                    value = chained.ToArray();
                }
                return returnRaw ? value : DecodeText(value);
            }

            /// <summary>
            /// Resolves a record pointer: the upper 24 bits are the page and the low 8 bits the
            /// entry in that page's offset map. The record runs from its start to the start of the
            /// preceding entry, or to the page end for entry 0. Example: 0x00001203 names page 18,
            /// entry 3. With allowUnreadable, a failed check returns null; otherwise it throws.
            /// </summary>
            private byte[] TryGetRecord(uint recordPointer, string context, bool allowUnreadable)
            {
                int pageNumber = (int)(recordPointer >> 8);
                int recordIndex = unchecked((int)recordPointer & 0xFF);
                if (pageNumber <= 0 || pageNumber >= completePageCount)
                {
                    if (allowUnreadable) return null;
                    throw Format(context + " names out-of-range page " + pageNumber + ".");
                }
                byte[] page = GetPage(pageNumber, context);
                if (page[0] != 0x01 || page[1] != 0x01)
                {
                    if (allowUnreadable) return null;
                    throw Format(context + " names page " + pageNumber + " with non-data signature " + Hex(page, 0, 2) + ".");
                }
                int mapEnd = layout.DataRowOffsetsStart;
                int count = ReadUInt16(page, layout.DataRowCountOffset, context + " record count");
                if (recordIndex >= count)
                {
                    if (allowUnreadable) return null;
                    throw Format(context + " names record " + recordIndex + " on page " + pageNumber + ", which has " + count + " records.");
                }
                int start = ReadUInt16(page, mapEnd + recordIndex * 2, context + " record start") & 0x0FFF;
                // Only the low 12 bits are kept; the deletion and overflow bits are not examined
                // here.
                int end = recordIndex == 0 ? PageSize : ReadUInt16(page, mapEnd + (recordIndex - 1) * 2, context + " record end") & 0x0FFF;
                if (start < mapEnd + count * 2 || end < start || end > PageSize)
                {
                    if (allowUnreadable) return null;
                    throw Format(context + " has invalid record bounds " + start + ".." + end + ".");
                }
                return Slice(page, start, end - start);
            }

            private string DecodeText(byte[] data)
            {
                return layout.IsJet3 ? DecodeCodepageText(data, 0, data.Length) : DecodeUnicodeText(data);
            }

            /// <summary>
            /// Empty data gives an empty string. Data starting with FF FE or FE FF is treated as
            /// compressed, and anything else is plain UTF-16.
            /// </summary>
            private static string DecodeUnicodeText(byte[] data)
            {
                if (data.Length == 0) return string.Empty;
                if (data.Length >= 2 && ((data[0] == 0xff && data[1] == 0xfe) || (data[0] == 0xfe && data[1] == 0xff)))
                {
                    // Compressed text: after the two-byte marker, zero bytes toggle between runs of single-byte
                    // characters and runs of UTF-16 code units. An incomplete final unit is dropped.
                    StringBuilder compressed = new StringBuilder();
                    bool ascii = true;
                    // Example: FF FE 41 42 00 3A 04 gives 'A', 'B', then U+043A. A later 00 in
                    // UTF-16 mode would switch back to single bytes.
                    for (int index = 2; index < data.Length;)
                    {
                        if (ascii)
                        {
                            byte ch = data[index++];
                            if (ch == 0) ascii = false;
                            else compressed.Append((char)ch);
                        }
                        else if (data[index] == 0)
                        {
                            index++;
                            ascii = true;
                        }
                        else
                        {
                            if (index + 1 >= data.Length) break;
                            char ch = (char)(data[index] | (data[index + 1] << 8));
                            index += 2;
                            compressed.Append(ch);
                        }
                    }
                    return compressed.ToString();
                }
                // An odd trailing byte is ignored and embedded NUL characters are removed.
                int completeBytes = data.Length - (data.Length & 1);
                return Encoding.Unicode.GetString(data, 0, completeBytes).Replace("\0", string.Empty);
            }

            /// <summary>
            /// Characters for bytes 0x80 through 0x9F, indexed by byte minus 0x80.
            /// DecodeCodepageText maps bytes outside that range to the same code point.
            /// </summary>
            private static readonly char[] Codepage1252High = new[]
            {
                '€', '\u0081', '‚', 'ƒ', '„', '…', '†', '‡',
                'ˆ', '‰', 'Š', '‹', 'Œ', '\u008D', 'Ž', '\u008F',
                '\u0090', '‘', '’', '“', '”', '•', '–', '—',
                '˜', '™', 'š', '›', 'œ', '\u009D', 'ž', 'Ÿ'
            };

            /// <summary>
            /// NUL bytes anywhere in the range are dropped rather than ending the text.
            /// </summary>
            private static string DecodeCodepageText(byte[] data, int offset, int count)
            {
                // Windows-1252 decoding; undefined C1 code points map to themselves.
                if (count == 0) return string.Empty;
                StringBuilder builder = new StringBuilder(count);
                for (int index = offset; index < offset + count; index++)
                {
                    byte value = data[index];
                    if (value != 0)
                    {
                        builder.Append(value < 0x80 || value > 0x9F
                            ? (char)value
                            : Codepage1252High[value - 0x80]);
                    }
                }
                return builder.ToString();
            }

            private static Guid ParseGuid(byte[] data)
            {
                return new Guid(Slice(data, 0, 16));
            }

            /// <summary>
            /// Looks up a required catalog value by case-insensitive column name. A missing or null
            /// value throws, and the stored value must be a T unless T is object.
            /// </summary>
            private static T GetCatalogValue<T>(IReadOnlyDictionary<string, object> row, string column)
            {
                object value;
                if (!row.TryGetValue(column, out value) || value == null)
                {
                    throw Format("MSysObjects row is missing required catalog column '" + column + "'.");
                }
                if (typeof(T) == typeof(object) || value is T) return (T)value;
                throw Format("MSysObjects column '" + column + "' has unexpected value type " + value.GetType().Name + ".");
            }

            /// <summary>
            /// Accepts the byte, short and int values ParseValue produces, so a catalog column of
            /// any of those widths reads as int.
            /// </summary>
            private static int GetCatalogInt(IReadOnlyDictionary<string, object> row, string column)
            {
                object value = GetCatalogValue<object>(row, column);
                if (value is int) return (int)value;
                if (value is short) return (short)value;
                if (value is byte) return (byte)value;
                throw Format("MSysObjects column '" + column + "' must be an integer, found " + value.GetType().Name + ".");
            }

            /// <summary>
            /// A name starting with MSys in any casing counts as a system table, as does any of the
            /// three listed flag values regardless of the name.
            /// </summary>
            private static bool IsSystemTable(string name, int flags)
            {
                return name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase)
                    || flags == int.MinValue || flags == -2 || flags == 2;
            }

            /// <summary>
            /// Checks each row against the definition's column names. Rows built by ParseRow get
            /// one entry per column, so both counts are equal.
            /// </summary>
            private static void SanityCheck(TableDefinition definition, IReadOnlyList<IReadOnlyDictionary<string, object>> rows)
            {
                if (definition.Columns.Count < 1)
                {
                    throw Format("Table '" + definition.Name + "' has no columns.");
                }
                HashSet<string> expectedColumns = new HashSet<string>(definition.Columns.Select(column => column.Name), StringComparer.OrdinalIgnoreCase);
                foreach (IReadOnlyDictionary<string, object> row in rows)
                {
                    if (row.Count != expectedColumns.Count || row.Keys.Any(key => !expectedColumns.Contains(key)))
                    {
                        throw Format("Table '" + definition.Name + "' contains a row whose dictionary does not exactly match its columns.");
                    }
                }
            }

            /// <summary>
            /// Reads a page's two-byte signature straight from the image without GetPage's
            /// page-count check, and returns false when those bytes lie past the end.
            /// </summary>
            private bool IsPageType(int pageNumber, byte first, byte second)
            {
                int offset = pageNumber * PageSize;
                return offset + 1 < bytes.Length && bytes[offset] == first && bytes[offset + 1] == second;
            }

            /// <summary>
            /// Returns a copy of one whole page, so callers index from 0 without adding the page
            /// base.
            /// </summary>
            private byte[] GetPage(int pageNumber, string context)
            {
                if (pageNumber < 0 || pageNumber >= completePageCount)
                {
                    throw Format(context + " names page " + pageNumber + " outside the " + completePageCount + " complete pages found.");
                }
                // The checked multiplication guards the page-to-byte offset. Example: page 3 on
                // Jet 3 starts at byte 6144.
                return Slice(bytes, checked(pageNumber * PageSize), PageSize);
            }

            private int CheckedPageNumber(uint value, string tableName)
            {
                // Accepts 0, which the callers treat as the end of a chain.
                int page = CheckedInt(value, "page number", tableName);
                if (page >= completePageCount)
                {
                    throw Format("Table '" + tableName + "' names out-of-range definition page " + page + ".");
                }
                return page;
            }

            /// <summary>
            /// Converts an unsigned header field to int and rejects values above int.MaxValue, so
            /// later arithmetic and indexing stay in range.
            /// </summary>
            private static int CheckedInt(uint value, string field, string context)
            {
                if (value > int.MaxValue)
                {
                    throw Format(context + " has out-of-range " + field + " " + value + ".");
                }
                return (int)value;
            }

            /// <summary>
            /// Only a minimum is enforced; callers read only the leading bytes they need.
            /// </summary>
            private static void RequireLength(byte[] data, int length, ColumnDefinition column, string context)
            {
                if (data.Length < length)
                {
                    throw Format(context + " column '" + column.Name + "' requires " + length + " bytes, found " + data.Length + ".");
                }
            }

            /// <summary>
            /// Example: totalLength 10, offset 8 and count 4 fail because 8 &gt; 10 - 4 = 6, while
            /// offset 6 with count 4 passes.
            /// </summary>
            private static void EnsureRange(int totalLength, int offset, int count, string context)
            {
                // Overflow-safe: all bounds are non-negative and subtraction never wraps after checking offset.
                if (offset < 0 || count < 0 || offset > totalLength - count)
                {
                    throw Format(context + " extends outside its containing structure (offset " + offset + ", length " + count + ", available " + totalLength + ").");
                }
            }

            /// <summary>
            /// Copies count bytes into a new array, so changes to the result never reach the source
            /// image.
            /// </summary>
            private static byte[] Slice(byte[] source, int offset, int count)
            {
                EnsureRange(source.Length, offset, count, "byte slice");
                byte[] result = new byte[count];
                Buffer.BlockCopy(source, offset, result, 0, count);
                return result;
            }

            /// <summary>
            /// Little-endian two-byte read. Example: bytes 34 12 give 0x1234.
            /// </summary>
            private static ushort ReadUInt16(byte[] source, int offset, string context)
            {
                EnsureRange(source.Length, offset, 2, context);
                return unchecked((ushort)(source[offset] | (source[offset + 1] << 8)));
            }

            /// <summary>
            /// The same little-endian read over the list buffer that holds table definitions.
            /// </summary>
            private static ushort ReadUInt16(IReadOnlyList<byte> source, int offset, string context)
            {
                EnsureRange(source.Count, offset, 2, context);
                return unchecked((ushort)(source[offset] | (source[offset + 1] << 8)));
            }

            /// <summary>
            /// Little-endian four-byte read. Casting to uint before shifting keeps byte 3 from
            /// landing in an int sign bit.
            /// </summary>
            private static uint ReadUInt32(byte[] source, int offset, string context)
            {
                EnsureRange(source.Length, offset, 4, context);
                return unchecked(source[offset] | ((uint)source[offset + 1] << 8) | ((uint)source[offset + 2] << 16) | ((uint)source[offset + 3] << 24));
            }

            /// <summary>
            /// The word at offset becomes the low 32 bits and the word at offset + 4 the high 32
            /// bits, giving a little-endian signed 64-bit value.
            /// </summary>
            private static long ReadInt64(byte[] source, int offset, string context)
            {
                EnsureRange(source.Length, offset, 8, context);
                ulong high = ReadUInt32(source, offset, context);
                ulong low = ReadUInt32(source, offset + 4, context);
                return unchecked((long)(high | (low << 32)));
            }

            /// <summary>
            /// Formats bytes as space-separated hex pairs for messages, for example 02 01.
            /// </summary>
            private static string Hex(byte[] source, int offset, int count)
            {
                EnsureRange(source.Length, offset, count, "hex display");
                return BitConverter.ToString(source, offset, count).Replace("-", " ");
            }

            /// <summary>
            /// Builds the exception without throwing it; every call site throws the result itself,
            /// so the throw stays visible where the check fails.
            /// </summary>
            private static JetFormatException Format(string message)
            {
                return new JetFormatException(message);
            }
        }

        /// <summary>
        /// Per-format byte offsets and sizes, chosen once by ValidateHeader. All parsing reads
        /// positions through the selected instance, so both formats share one code path.
        /// </summary>
        private sealed class Layout
        {
            internal static readonly Layout Jet4 = new Layout
            {
                Label = "Jet4/4096", IsJet3 = false, PageSize = 4096, DataRowCountOffset = 12,
                TableDefinitionHeaderSize = 63, TableRowCountOffset = 16, TableVariableColumnCountOffset = 43,
                TableColumnCountOffset = 45, TableIndexCountOffset = 47, TableRealIndexCountOffset = 51,
                TableUsageMapOffset = 55, RealIndexEntrySize = 12, ColumnDefinitionSize = 25,
                ColumnIdOffset = 5, ColumnVariableNumberOffset = 7, ColumnIndexOffset = 9,
                ColumnScaleOffset = 12, ColumnFlagsOffset = 15, ColumnFixedOffsetOffset = 21,
                ColumnLengthOffset = 23, RowFieldCountSize = 2
            };
            internal static readonly Layout Jet3 = new Layout
            {
                Label = "Jet3/2048", IsJet3 = true, PageSize = 2048, DataRowCountOffset = 8,
                TableDefinitionHeaderSize = 43, TableRowCountOffset = 12, TableVariableColumnCountOffset = 23,
                TableColumnCountOffset = 25, TableIndexCountOffset = 27, TableRealIndexCountOffset = 31,
                TableUsageMapOffset = 35, RealIndexEntrySize = 8, ColumnDefinitionSize = 18,
                ColumnIdOffset = 1, ColumnVariableNumberOffset = 3, ColumnIndexOffset = 5,
                ColumnScaleOffset = 9, ColumnFlagsOffset = 13, ColumnFixedOffsetOffset = 14,
                ColumnLengthOffset = 16, RowFieldCountSize = 1
            };
            internal string Label;
            internal bool IsJet3;
            internal int PageSize;
            internal int DataRowCountOffset;
            internal int TableDefinitionHeaderSize;
            internal int TableRowCountOffset;
            internal int TableVariableColumnCountOffset;
            internal int TableColumnCountOffset;
            internal int TableIndexCountOffset;
            internal int TableRealIndexCountOffset;
            internal int TableUsageMapOffset;
            internal int RealIndexEntrySize;
            internal int ColumnDefinitionSize;
            internal int ColumnIdOffset;
            internal int ColumnVariableNumberOffset;
            internal int ColumnIndexOffset;
            internal int ColumnScaleOffset;
            internal int ColumnFlagsOffset;
            internal int ColumnFixedOffsetOffset;
            internal int ColumnLengthOffset;
            internal int RowFieldCountSize;
            /// <summary>
            /// The record-offset map starts right after the two-byte record count: at offset 14 on
            /// Jet 4 and 10 on Jet 3.
            /// </summary>
            internal int DataRowOffsetsStart { get { return DataRowCountOffset + 2; } }
        }

        /// <summary>
        /// Result of ParseTableDefinition, cached per definition page, with Columns already in
        /// final order.
        /// </summary>
        private sealed class TableDefinition
        {
            internal TableDefinition(int pageNumber, string name, int declaredRowCount, int variableColumnCount,
                uint usageMapPointer, IReadOnlyList<ColumnDefinition> columns)
            {
                PageNumber = pageNumber; Name = name; DeclaredRowCount = declaredRowCount;
                VariableColumnCount = variableColumnCount; UsageMapPointer = usageMapPointer; Columns = columns;
            }
            internal int PageNumber { get; private set; }
            internal string Name { get; private set; }
            internal int DeclaredRowCount { get; private set; }
            internal int VariableColumnCount { get; private set; }
            internal uint UsageMapPointer { get; private set; }
            internal IReadOnlyList<ColumnDefinition> Columns { get; private set; }
        }

        /// <summary>
        /// Name is the only settable member because names are read only after all the fixed column
        /// entries.
        /// </summary>
        private sealed class ColumnDefinition
        {
            internal ColumnDefinition(byte type, int columnId, int variableNumber, int columnIndex, bool fixedLength,
                bool compressedUnicode, int numericScale, int fixedOffset, int length)
            {
                Type = type; ColumnId = columnId; VariableNumber = variableNumber; ColumnIndex = columnIndex;
                FixedLength = fixedLength; CompressedUnicode = compressedUnicode; NumericScale = numericScale;
                FixedOffset = fixedOffset; Length = length;
            }
            internal byte Type { get; private set; }
            internal int ColumnId { get; private set; }
            internal int VariableNumber { get; private set; }
            internal int ColumnIndex { get; private set; }
            internal bool FixedLength { get; private set; }
            internal bool CompressedUnicode { get; private set; }
            internal int NumericScale { get; private set; }
            internal int FixedOffset { get; private set; }
            internal int Length { get; private set; }
            internal string Name { get; set; }
        }
    }
}
