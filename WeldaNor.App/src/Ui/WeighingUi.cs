/*
 * Maps a weighbridge profile row into the hardware reader's config, parsing the stored protocol
 * text case-insensitively into the enum. It also holds formatters that share no state: kilograms
 * with invariant grouping and up to three decimals, UTC ISO timestamps shown in local time,
 * purpose codes turned into labels, and numbers spelled in words using the Indian Crore and Lakh
 * groups. It also lists the indicator protocol codes with their hints.
 */
using System.Globalization;
using WeldaNor.Hardware.Indicators;
using WeldaNor.Services.Weighing;

namespace WeldaNor.App.Ui;

/// <summary>
/// UI-side glue between the weighing domain and the hardware indicator
/// reader. Also the small display formatters and option lists the
/// weighing views share.
/// </summary>
public static class WeighingUi
{
    /// <summary>Profile row → the hardware reader's config.</summary>
    public static WeighbridgeConfig ToConfig(WeighbridgeInfo w) => new(
        w.Id, w.Code, w.Name,
        w.ComPort, w.BaudRate, w.DataBits, w.Parity, w.StopBits,
        Enum.Parse<IndicatorProtocol>(w.Protocol, ignoreCase: true),
        w.StableReadings, w.StableToleranceKg, w.Simulate);

    // ─── Formatting ───────────────────────────────────────────────

    public static string Kg(decimal? kg) =>
        kg is null ? "—" : kg.Value.ToString("#,##0.###", CultureInfo.InvariantCulture) + " kg";

    /// <summary>Local-time 12-hour rendering of a UTC ISO timestamp.</summary>
    public static string LocalTime(string? utc, string format = "dd-MM-yyyy hh:mm tt") =>
        utc is not null
        && DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime().ToString(format, CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// Falls back to the raw code when the matched entry's Label is null.
    /// </summary>
    public static string PurposeLabel(string purpose) =>
        GatePurposes.All.FirstOrDefault(p => p.Code == purpose).Label ?? purpose;

    /// <summary>Indian-system number to words (Crore / Lakh / Thousand).</summary>
    public static string Words(long n)
    {
        if (n == 0) return "Zero";
        // A negative number is spelled as its absolute value with "Minus" in front.
        if (n < 0) return "Minus " + Words(-n);
        // Index 0 is empty, so a zero digit or group adds no word.
        var ones = new[]
        {
            "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
            "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
        };
        var tens = new[] { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

        // Handles 0–99, for example 45 gives "Forty Five" and 13 gives "Thirteen".
        static string Pair(long x, string[] ones, string[] tens) =>
            x >= 20 ? tens[x / 10] + (x % 10 > 0 ? " " + ones[x % 10] : "") : ones[x];

        var parts = new List<string>();
        // The crore count recurses, so 1,230,000,000 becomes "One Hundred Twenty Three Crore".
        if (n >= 10_000_000) parts.Add(Words(n / 10_000_000) + " Crore");
        // Skips zero groups, so no "Zero Lakh" appears.
        static void Put(long value, string name, ref List<string> parts, string[] ones, string[] tens)
        {
            if (value > 0) parts.Add(Pair(value, ones, tens) + name);
        }
        // For 1,234,567 this gives "Twelve Lakh", then "Thirty Four Thousand", "Five Hundred" and
        // "Sixty Seven".
        Put(n / 100_000 % 100, " Lakh", ref parts, ones, tens);
        Put(n / 1000 % 100, " Thousand", ref parts, ones, tens);
        if (n / 100 % 10 > 0) parts.Add(ones[n / 100 % 10] + " Hundred");
        Put(n % 100, "", ref parts, ones, tens);
        return string.Join(" ", parts);
    }

    // ─── Option lists ─────────────────────────────────────────────

    /// <summary>Indicator receive formats — code + plain-English hint.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> ProtocolOptions =
    [
        ("AUTO", "Auto detect (old WeighDATA behaviour)"),
        ("STX", "Marina / Essae (STX packets)"),
        ("WPLUS", "Systronics (W+001234)"),
        ("OHAUS", "OHAUS / Mettler (ST,GS,+001234KG)"),
        ("ETXDASH", "Continuous dash / Icon (ETX)"),
        ("KAVYA", "Kavya (STX \"0  20\")"),
        ("PLAIN", "Plain number per line"),
    ];
}
