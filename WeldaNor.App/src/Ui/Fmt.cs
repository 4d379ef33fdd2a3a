using System.Globalization;

namespace WeldaNor.App.Ui;

/// <summary>Display formats the pages, printouts and reports share.</summary>
public static class Fmt
{
    /// <summary>A stored business date (yyyy-MM-dd) as dd-MM-yyyy; anything else is shown as it is.</summary>
    public static string Date(string? isoDate) =>
        DateOnly.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
            : isoDate ?? "";
}
