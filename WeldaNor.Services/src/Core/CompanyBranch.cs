/*
 * Immutable records hold company, branch and financial-year details as plain values, and the
 * company and branch records also carry a RowVersion number alongside their Id.
 */
namespace WeldaNor.Services.Core;

public sealed record CompanyInfo(long Id, string Name, string? LegalName, string? Gstin,
                                 string? Pan, string? Address, string? City, string? StateCode,
                                 string? Phone, string? Email, string? LogoPath, long RowVersion);

public sealed record BranchInfo(long Id, string Code, string Name, string? Address,
                                string? Gstin, bool IsActive, long RowVersion);

/// <summary>
/// Start and End are DateOnly values, so a financial year has no time-of-day part.
/// </summary>
public sealed record FinancialYearInfo(long Id, string Code, DateOnly Start, DateOnly End, bool IsClosed);
