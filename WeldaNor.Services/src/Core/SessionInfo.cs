using System.Collections.Generic;

namespace WeldaNor.Services.Core;

/// <summary>Immutable snapshot of the logged-in user — user, company, branch, FY, permissions.</summary>
public sealed record SessionInfo(
    long UserId,
    string Username,
    string FullName,
    long CompanyId,
    string CompanyName,
    long BranchId,
    string BranchName,
    long FinancialYearId,
    string FinancialYearCode,
    IReadOnlySet<string> Permissions,
    bool IsServiceUser = false)
{
    /// <summary>
    /// Matching follows the comparer of the set passed in, so case-sensitivity depends on how
    /// Permissions was built.
    /// </summary>
    public bool Has(string permission) => Permissions.Contains(permission);
}
