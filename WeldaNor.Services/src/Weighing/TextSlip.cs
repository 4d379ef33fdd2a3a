/*
 * Turns a weighing visit and company details into fixed-width slip lines, each flagged bold,
 * centred or large. Build walks the slip from top to bottom. Its local helpers Emit and Pair
 * capture the width and append to one shared list. Static helpers format weights, labelled fields,
 * word wrapping and timestamps. Names, addresses and field values go through Ascii before layout,
 * and most lines are clipped by Fit or Wrap. Times arrive as UTC strings and are printed in local
 * time.
 */
using System.Globalization;
using System.Text;

namespace WeldaNor.Services.Weighing;

/// <summary>
/// Lays out the weighment slip as fixed-width monospace text for the slip
/// printer. Pure string building - no printer API.
/// Lines are clipped to the printer width; Unicode is folded to
/// ASCII by <see cref="Ascii"/>.
/// </summary>
public static class TextSlip
{
    public sealed record Line(string Text, bool Bold = false, bool Center = false, bool Large = false);

    /// <summary>Builds the full slip as line records; <paramref name="width"/> is chars per line.</summary>
    public static IReadOnlyList<Line> Build(VisitRow v, WeldaNor.Services.Core.CompanyInfo c, int width, string weighbridgeName, string operatorName, string printedLocal)
    {
        var lines = new List<Line>();
        string rule = new string('-', width);

        // ── company header ──
        Emit(c.Name, bold: true, large: true);
        if (!string.IsNullOrWhiteSpace(c.Address))
            Emit(c.Address.Replace("\r\n", ", ").Replace('\n', ' '));
        // Null phone or GSTIN parts are dropped before joining with two spaces, so if both are
        // null the string is empty and the line is skipped.
        string legal = string.Join("  ", new[] { c.Phone is null ? null : $"Ph: {c.Phone}", c.Gstin is null ? null : $"GSTIN: {c.Gstin}" }.Where(x => x is not null));
        if (legal.Length > 0) Emit(legal);
        lines.Add(new(rule));

        Emit("WEIGHMENT SLIP", bold: true);
        lines.Add(new(rule));

        Pair("Slip No", v.SlipNo ?? "-", "Gate In", v.GateInNo);
        Pair("Date", Local(v.InAtUtc, "dd-MM-yyyy"), "Vehicle", v.VehicleNumber);
        Pair("Purpose", PurposeShort(v.Purpose), "Party", v.PartyName);
        // Gives text such as "Paddy (40 bags)". A null item drops the column even when bags are
        // set.
        Pair("Item", v.ItemName is { } it ? $"{it}{(v.Bags is { } b ? $" ({b} bags)" : "")}" : null, "Driver", v.DriverName);
        if (v.ReferenceNo is not null) lines.Add(new(Field("Ref", v.ReferenceNo, width)));
        lines.Add(new(rule));

        // ── weights + times ──
        lines.Add(new(WeightLine("GROSS", v.GrossKg, v.GrossAtUtc, v.GrossMode, width), Bold: true));
        lines.Add(new(WeightLine("TARE", v.TareKg, v.TareAtUtc, v.TareMode, width), Bold: true));
        lines.Add(new(rule));
        lines.Add(new(Fit($"NET WEIGHT : {Kg(v.NetKg)}", width), Bold: true, Large: true));
        // Words gets the net weight rounded away from zero to whole kilograms, so 27767.5 becomes
        // 27768.
        if (v.NetKg is { } net)
            foreach (string part in Wrap($"({Words((long)Math.Round(net, MidpointRounding.AwayFromZero))} Kilograms only)", width))
                lines.Add(new(part));
        lines.Add(new(rule));

        lines.Add(new(Fit($"Weighbridge: {Ascii(weighbridgeName)}  Operator: {Ascii(operatorName)}", width)));
        lines.Add(new(""));
        lines.Add(new(""));
        string sigLeft = "Driver signature", sigRight = "Operator signature";
        // Both labels plus a two-space gap need a width of at least 36. At width 48 the right
        // label is padded to 32 so it ends at the right edge; narrower slips print only the driver
        // label.
        lines.Add(new(width >= sigLeft.Length + sigRight.Length + 2 ? sigLeft + sigRight.PadLeft(width - sigLeft.Length) : sigLeft));
        lines.Add(new(Fit($"Printed {printedLocal} - WeldaNor", width)));
        return lines;

        // Centered block line(s) for the header.
        void Emit(string text, bool bold = false, bool large = false)
        {
            foreach (string part in Wrap(Ascii(text), width))
                lines.Add(new(part.PadLeft((width + part.Length) / 2).PadRight(width), bold, Center: true, large));
        }
        // Two-column row, e.g. "Slip No: ...  Gate In: ...".
        void Pair(string l1, string? v1, string l2, string? v2)
        {
            if (v1 is null && v2 is null) return;
            // Pairing needs width 64 or more and both values present. Otherwise each non-null
            // value gets a line of its own.
            if (width < 64 || v2 is null || v1 is null)     // too narrow to pair safely
            {
                if (v1 is not null) lines.Add(new(Field(l1, v1, width)));
                if (v2 is not null) lines.Add(new(Field(l2, v2, width)));
                return;
            }
            int half = width / 2;
            // The left field is clipped to half-1 and padded to half, which keeps at least one
            // space before the right field. At width 64 that is 31 chars plus a gap, with 32 for
            // the right side.
            lines.Add(new(Field(l1, v1, half - 1).PadLeft(0).PadRight(half) + Field(l2, v2, width - half)));
        }
    }

    /// <summary>"GROSS : 27,768 kg (manual)" - weight LHS, time stamp at the right edge.</summary>
    private static string WeightLine(string label, decimal? kg, string? atUtc, string mode, int width)
    {
        string tag = mode switch { "MANUAL" => " (manual)", "PRETARE" => " (fixed tare)", _ => "" };
        string num = Kg(kg);
        // The label takes 6 columns. From width 40 the number is right-aligned in 12 columns, so
        // gross and tare figures line up.
        string left = Fit($"{label,-6}: {num.PadLeft(width >= 40 ? 12 : num.Length)}{tag}", width);
        if (atUtc is null) return left;
        // Date+time only where there's room, else a shorter stamp.
        foreach (string fmt in new[] { "dd-MM-yyyy hh:mm tt", "dd-MM hh:mm tt", "hh:mm tt" })
        {
            string stamp = Local(atUtc, fmt);
            // Formats are tried longest first. A stamp fits only if two spare columns remain, and
            // it is right-aligned. An unparsable time gives an empty stamp, so the line is only
            // space-padded.
            if (width - left.Length >= stamp.Length + 2) return left + stamp.PadLeft(width - left.Length);
        }
        return left;
    }

    /// <summary>
    /// Formatted with invariant grouping and no decimals, e.g. 27768 gives "27,768 kg". Null shows
    /// "-".
    /// </summary>
    private static string Kg(decimal? kg) => kg is null ? "-" : $"{kg.Value.ToString("#,##0", CultureInfo.InvariantCulture)} kg";

    private static string Field(string label, string value, int width)
        => Fit($"{label,-8}: {Ascii(value)}", width);

    /// <summary>
    /// Truncates with no marker.
    /// </summary>
    private static string Fit(string s, int width)
        => s.Length <= width ? s : s[..width];

    /// <summary>
    /// Greedy wrap on spaces only. A word longer than width is cut to width, and blank text yields
    /// no lines.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        var sb = new StringBuilder();
        foreach (string w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (sb.Length > 0 && sb.Length + 1 + w.Length > width)
            {
                yield return sb.ToString();
                sb.Clear();
            }
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(w.Length > width ? w[..width] : w);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    /// <summary>Folds Unicode punctuation/rupee signs to ASCII the printer font can print.</summary>
    public static string Ascii(string s)
    {
        // Control chars become spaces and anything past '~' becomes '?'. The object cast lets char
        // and string arms share one switch type.
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(c switch
            {
                '–' or '—' => (object)'-',
                '₹' => "Rs",
                '·' => '.',
                '‘' or '’' => '\'',
                '“' or '”' => '"',
                _ when c < ' ' => ' ',
                _ when c > '~' => '?',
                _ => c,
            });
        return sb.ToString();
    }

    /// <summary>
    /// RoundtripKind keeps a "Z" or offset as UTC before ToLocalTime. Null or unparsable input
    /// gives "".
    /// </summary>
    private static string Local(string? utc, string format)
        => utc is not null && DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToLocalTime().ToString(format, CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Any unlisted code prints as "Other".
    /// </summary>
    private static string PurposeShort(string p) => p switch
    {
        "INWARD_PURCHASE" => "Inward purchase",
        "INWARD_CMR" => "Inward CMR",
        "OUTWARD_SALES" => "Outward sales",
        "TRANSFER_IN" => "Transfer in",
        "TRANSFER_OUT" => "Transfer out",
        "JOB_WORK" => "Job work",
        _ => "Other"
    };

    /// <summary>Indian-numbering number in words (Crore, Lakh, Thousand, Hundred).</summary>
    public static string Words(long n)
    {
        // 27768 gives "Twenty Seven Thousand Seven Hundred Sixty Eight". Lakh is 0 and skipped,
        // thousand is 27, hundred is 7 and the rest is 68.
        if (n == 0) return "Zero";
        if (n < 0) return "Minus " + Words(-n);
        string[] ones = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
        string[] tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
        // Spells 0 to 99. Zero yields "", and callers skip zero groups anyway.
        string Two(long x) => x >= 20 ? tens[x / 10] + (x % 10 > 0 ? " " + ones[x % 10] : "") : ones[x];

        var parts = new List<string>();
        // Crore groups recurse, so counts above 99 crore still spell out.
        if (n >= 10_000_000) parts.Add(Words(n / 10_000_000) + " Crore");
        if ((n / 100000) % 100 > 0) parts.Add(Two((n / 100000) % 100) + " Lakh");
        if ((n / 1000) % 100 > 0) parts.Add(Two((n / 1000) % 100) + " Thousand");
        if ((n / 100) % 10 > 0) parts.Add(ones[(n / 100) % 10] + " Hundred");
        if (n % 100 > 0) parts.Add(Two(n % 100));
        return string.Join(" ", parts);
    }
}
