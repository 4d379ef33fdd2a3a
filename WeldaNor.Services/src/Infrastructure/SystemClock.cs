namespace WeldaNor.Services.Infrastructure;

/// <summary>The real clock. Today is the PC's local date, the business date the mill works in.</summary>
public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}
