namespace WeldaNor.Services.Infrastructure;

/// <summary>
/// Single UTC clock for the services layer.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Always in UTC, so compare it only with other UTC values.
    /// </summary>
    DateTime UtcNow { get; }

    DateOnly Today { get; }
}
