using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using LORVIDEX.Core.OptosAdvance;

namespace AlbeRo.Classes
{
public sealed partial class OptosAdvanceIndexReader
{
	// The next photo rows of the live lane: the rows stored after the cursor, oldest first.
	public Task<List<OptosAdvanceIndexRow>> ReadRowsAfterAsync(long afterId, int take)
	{
		return ReadListAsync("SELECT TOP (@take) " + RowSelect.Substring("SELECT ".Length) + "WHERE i.ImageDbId > @after ORDER BY i.ImageDbId",
			new[]
			{
				new SqlParameter("@take", SqlDbType.Int) { Value = Math.Max(1, take) },
				new SqlParameter("@after", SqlDbType.BigInt) { Value = afterId }
			},
			MapRow);
	}
}
}
