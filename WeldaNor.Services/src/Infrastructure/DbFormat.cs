using System.Globalization;

namespace WeldaNor.Services.Infrastructure;

/// <summary>
/// The text forms dates and times are stored in. Both sort as text, so SQL compares them
/// directly; DateTime.Parse and SQLite's strftime both read them.
/// </summary>
public static class DbFormat
{
    /// <summary>A UTC instant as yyyy-MM-ddTHH:mm:ss.fffZ.</summary>
    public static string Utc(DateTime utc)
        => (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>A date as yyyy-MM-dd.</summary>
    public static string Date(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
