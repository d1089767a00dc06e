using System.Collections.Generic;

namespace LORVIDEX.Core.Transfers
{
    /// <summary>One connector the history transfer knows, in the order the surfaces list it.</summary>
    public sealed class HistoryTransferCatalogEntry
    {
        public HistoryTransferCatalogEntry(string connector)
        {
            Connector = connector;
        }

        public string Connector { get; }
    }

    /// <summary>
    /// Every connector with a history transfer, in display order (the order <see cref="UnificationReport.NameFor"/> names them).
    /// </summary>
    public static class HistoryTransferCatalog
    {
        public static readonly IReadOnlyList<HistoryTransferCatalogEntry> All = new[]
        {
            new HistoryTransferCatalogEntry("OptosLocal"),
            new HistoryTransferCatalogEntry("OptosAdvance"),
            new HistoryTransferCatalogEntry("ImageNet5"),
            new HistoryTransferCatalogEntry("CellChek"),
            new HistoryTransferCatalogEntry("EyeSuite"),
            new HistoryTransferCatalogEntry("Heyex"),
            new HistoryTransferCatalogEntry("Cirrus"),
            new HistoryTransferCatalogEntry("Keratograph"),
        };
    }
}
