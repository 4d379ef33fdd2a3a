namespace WeldaNor.Services.Reports;

// ══════════════════════════════════════════════════════════════════════════
//  Result model
// ══════════════════════════════════════════════════════════════════════════

/// <summary>
/// A generic tabular report: a title, a subtitle, an ordered set of columns,
/// the rows, optional totals and notes.
/// </summary>
public sealed record ReportResult(
    string Title, string Subtitle, IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<object?[]> Rows, object?[]? Totals, IReadOnlyList<string> Notes);

/// <summary>A filter request for a report.</summary>
public sealed record ReportRequest(
    DateOnly From, DateOnly To, DateOnly AsOn, long? AccountId = null, long? SeasonId = null);
