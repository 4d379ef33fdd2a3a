namespace WeldaNor.Services.Core;

/// <summary>
/// Session, LockedUntilUtc and UserId default to null when not supplied.
/// </summary>
public sealed record LoginResult(LoginOutcome Outcome, SessionInfo? Session = null,
    DateTime? LockedUntilUtc = null, long? UserId = null);

public sealed record BranchOption(long BranchId, string Code, string Name, long CompanyId, string CompanyName);
