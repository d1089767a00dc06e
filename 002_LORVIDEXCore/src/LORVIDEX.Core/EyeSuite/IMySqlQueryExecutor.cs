namespace LORVIDEX.Core.EyeSuite
{
    using System.Threading;

    /// <summary>
    /// The seam between plans and wire: runs SQL and returns the rows as a
    /// <see cref="MySqlResultSet"/>.
    /// </summary>
    public interface IMySqlQueryExecutor
    {
        /// <summary>Runs the SQL and returns its result set.</summary>
        MySqlResultSet Query(string sql, CancellationToken cancellationToken);
    }
}
