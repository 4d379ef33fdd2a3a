namespace WeldaNor.Services.Masters;

/// <summary>
/// A (id, display) row used for lookups, carrying whether the row is active.
/// </summary>
public sealed record LookupItem(long Id, string Display, bool IsActive);
