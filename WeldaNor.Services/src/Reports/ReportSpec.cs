namespace WeldaNor.Services.Reports;

/// <summary>Column kinds of a report grid.</summary>
public enum ColKind
{
    Text,
    Date,
    Int,
    Kg,
    Qtl,
    Money,
    Percent,
}

/// <summary>Which parameters a report asks for.</summary>
[Flags]
public enum ReportParams
{
    /// <summary>
    /// The flags combine, so a ledger asking for a range and an account is DateRange | Account,
    /// which is 5.
    /// </summary>
    None = 0,
    /// <summary>An inclusive business-date range (from/to) — daybook, ledger, bill register…</summary>
    DateRange = 1,
    /// <summary>A single as-on date — trial balance, balance sheet.</summary>
    AsOn = 2,
    /// <summary>A compulsory account/party pick — day book, ledger.</summary>
    Account = 4,
    /// <summary>A compulsory season pick — paddy receipt/issue, paddy stock.</summary>
    Season = 8,
}
