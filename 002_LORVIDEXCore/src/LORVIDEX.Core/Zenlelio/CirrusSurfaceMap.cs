namespace LORVIDEX.Core.Zenlelio
{
    /// <summary>Decoded surface: a rows × columns grid of values read from one tag.</summary>
    public sealed class CirrusSurfaceMap
    {
        internal CirrusSurfaceMap(uint tag, string name, int rows, int columns, ushort[] values)
        {
            Tag = tag; Name = name; Rows = rows; Columns = columns; Values = values;
        }
        public uint Tag { get; }
        public string Name { get; }
        public int Rows { get; }
        public int Columns { get; }
        public ushort[] Values { get; }
        public ushort this[int row, int column] { get { return Values[row * Columns + column]; } }
    }
}
