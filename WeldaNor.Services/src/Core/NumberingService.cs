using Dapper;
using WeldaNor.Data;
using WeldaNor.Domain;

namespace WeldaNor.Services.Core;

/// <summary>
/// Document numbers ("DI-00007") from per-branch, per-FY series.
/// <c>NextAsync</c> increments the same <c>uow</c> transaction the
/// document insert runs in, so a rolled-back document doesn't burn a number.
/// </summary>
public sealed class NumberingService
{
    /// <summary>
    /// Reserves the next number with a single UPDATE ... RETURNING inside the
    /// caller's transaction, so the series row stays locked until the document
    /// commits or rolls back.
    /// </summary>
    public async Task<string> NextAsync(UnitOfWork uow, long branchId, long fyId, string docType)
    {
        // Returns prefix, the value that was next (= the number just reserved),
        // and the configured pad width - all in one atomic UPDATE ... RETURNING.
        var row = await uow.Connection.QuerySingleOrDefaultAsync<(string? Prefix, long Reserved, long Pad)>(
            """
            UPDATE number_series SET next_no = next_no + 1
            WHERE branch_id = @branchId AND fy_id = @fyId AND doc_type = @docType
            RETURNING prefix, next_no - 1, pad
            """, new { branchId, fyId, docType }, uow.Transaction);

        // No series row means nothing was updated, and Dapper's default tuple (null, 0, 0) signals
        // it.
        if (row.Prefix is null && row.Reserved == 0 && row.Pad == 0)
            throw new BusinessRuleException($"No number series is configured for '{docType}' in this branch and financial year.");
        // With next_no 7 before the update, RETURNING sees 8 and yields 7. Prefix "DI-" and pad 5
        // give "DI-00007". PadLeft never truncates, so 123456 stays six digits.
        return row.Prefix + row.Reserved.ToString().PadLeft((int)row.Pad, '0');
    }

    /// <summary>Idempotently creates the series row for a branch/FY/docType.</summary>
    public Task EnsureSeriesAsync(UnitOfWork uow, long branchId, long fyId, string docType, string prefix, int pad = 5)
        => uow.Connection.ExecuteAsync(
            """
            INSERT INTO number_series (branch_id, fy_id, doc_type, prefix, next_no, pad)
            VALUES (@branchId, @fyId, @docType, @prefix, 1, @pad)
            ON CONFLICT (branch_id, fy_id, doc_type) DO NOTHING
            """, new { branchId, fyId, docType, prefix, pad }, uow.Transaction);
}
