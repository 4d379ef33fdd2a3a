using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WeldaNor.Hardware.Indicators;

/// <summary>Parsed value from protocol, immediately converted to kg.</summary>
public sealed record ParsedValue(decimal Kg, bool? StableFlag, string Raw);

/// <summary>
/// Byte-stream parser for weighbridge indicators. Turn raw serial text into
/// neat <see cref="ParsedValue"/> items. Handles three protocols:
/// <list type="bullet">
///   <item>STX-based (<c>Kavya</c>, <c>Stx</c>)</item>
///   <item>CR/LF-based (<c>WPlus</c>, <c>Ohaus</c>, <c>Plain</c>)</item>
///   <item>ETX termination (<c>EtxDash)</c></item>
/// </list>
/// </summary>
public sealed partial class IndicatorParser
{
    private const char Stx = '\x02';
    private const char Etx = '\x03';
    private readonly StringBuilder _buffer;

    /// <summary>Constructor: takes protocol, ready to go.</summary>
    public IndicatorParser(IndicatorProtocol protocol)
    {
        _buffer = new StringBuilder();
        Protocol = protocol;
    }

    /// <summary>Parsing style for this scale.</summary>
    public IndicatorProtocol Protocol { get; }

    /// <summary>Safety: clears if buffer get over 4k.</summary>
    public const int MaxBuffer = 4096;

    /// <summary>True if buffer exceed max and reset.</summary>
    public bool Overflowed { get; private set; }

    /// <summary>
    /// Feeds raw serial text into the parser and returns any complete readings.
    /// Partial packets are kept in an internal buffer until the terminator arrives.
    /// </summary>
    public IReadOnlyList<ParsedValue> Feed(string data)
    {
        // Reset on every call, so the flag reports only an overflow caused by this call's data.
        Overflowed = false;
        _buffer.Append(data);
        // The check runs after appending, so an overflow discards this call's data and any
        // buffered partial packet, and nothing is parsed.
        if (_buffer.Length > MaxBuffer)
        {
            _buffer.Clear();
            Overflowed = true;
            return Array.Empty<ParsedValue>();
        }

        var results = new List<ParsedValue>();
        var text = _buffer.ToString();
        int consumed = 0;

        switch (Protocol)
        {
            case IndicatorProtocol.Stx:
            case IndicatorProtocol.Kavya:
                consumed = ExtractStxPackets(text, results);
                break;
            case IndicatorProtocol.WPlus:
            case IndicatorProtocol.Ohaus:
            case IndicatorProtocol.Plain:
                consumed = ExtractLines(text, results);
                break;
            case IndicatorProtocol.EtxDash:
                consumed = ExtractEtxChunks(text, results);
                break;
            // Auto starts with STX packets. When any STX was seen, the rest begins at the last
            // STX, so line and ETX parsing run only on buffers that hold no STX at all.
            default:
                consumed = ExtractStxPackets(text, results);
                var rest = text[consumed..];
                var linesConsumed = rest.Contains(Stx) ? 0 : ExtractLines(rest, results);
                rest = rest[linesConsumed..];
                var etxConsumed = rest.Contains(Stx) ? 0 : ExtractEtxChunks(rest, results);
                consumed += linesConsumed + etxConsumed;
                break;
        }

        // remove processed chars but keep the (possibly partial) tail
        _buffer.Remove(0, consumed);
        return results;
    }

    /// <summary>
    /// Parses STX-delimited packets (Kavya, Stx). Each packet runs from one STX
    /// to the next. Discard leading junk until the first STX.
    /// </summary>
    private int ExtractStxPackets(string text, List<ParsedValue> results)
    {
        // Text before the first STX is never parsed; the returned offset skips over it and the
        // buffer drops it.
        int start = text.IndexOf(Stx);
        if (start < 0)
        {
            // no STX seen — if we've buffered a lot of non-STX data, it's almost
            // certainly not this protocol's traffic: throw it away.
            return Protocol == IndicatorProtocol.Stx || Protocol == IndicatorProtocol.Kavya
                ? DropGarbage(text)
                : 0;
        }

        while (true)
        {
            // Only the next STX closes a packet, so the newest packet stays buffered until another
            // one starts.
            var next = text.IndexOf(Stx, start + 1);
            if (next < 0) break; // packet still in progress
            var packet = text.Substring(start + 1, next - start - 1).Trim([Etx, '\r', '\n', ' ']);
            if (packet.Length > 0)
            {
                var parsed = ParsePacket(packet);
                if (parsed is not null) results.Add(parsed);
            }
            start = next;
        }
        // Returning the last STX's index keeps that open packet at the buffer head for the next
        // call.
        return start;
    }

    /// <summary>
    /// Returns how much to consume: all of the text once it passes 256 chars without an STX,
    /// otherwise 0 to keep waiting.
    /// </summary>
    private static int DropGarbage(string text)
    {
        // Heuristic: if the buffer doesn't look like any known protocol, discard it
        // entirely to avoid unbounded growth from attack/noise.
        return text.Length > 256 ? text.Length : 0;
    }
    /// <summary>
    /// Parse CR/LF lines, ignore blanks.
    /// </summary>
    /// <param name="text">Text to parse</param>
    /// <param name="results">List to hold the results</param>
    /// <returns>Number of characters consumed</returns>
    private int ExtractLines(string text, List<ParsedValue> results)
    {
        var consumed = 0;
        while (true)
        {
            var newline = text.IndexOfAny(['\r', '\n'], consumed);
            if (newline < 0) break;
            // STX and ETX are trimmed so framed lines still parse.
            var line = text[consumed..newline].Trim([Stx, Etx, ' ']);
            consumed = newline + 1;
            if (line.Length == 0) continue; // skip blanks like "\r\n" repeats
            var parsed = ParsePacket(line);
            if (parsed is not null) results.Add(parsed);
        }
        return consumed;
    }
    /// <summary>
    /// Parse ETX-terminated text (EtxDash).
    /// </summary>
    /// <param name="text">Text to parse</param>
    /// <param name="results">List to hold the results</param>
    /// <returns>Number of characters consumed</returns>
    private int ExtractEtxChunks(string text, List<ParsedValue> results)
    {
        var consumed = 0;
        while (true)
        {
            var idx = text.IndexOf(Etx, consumed);
            if (idx < 0) break;
            var chunk = text[consumed..idx];
            consumed = idx + 1;
            // Only whole numbers are read, and the last match in the chunk wins, e.g. "12 -34"
            // gives -34. A chunk with no digits is consumed and yields nothing.
            var matches = DashNumber().Matches(chunk);
            if (matches.Count == 0) continue;
            var m = matches[^1];
            var value = decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (m.Groups[1].Success) value = -value;
            // This path skips ParsePacket, so the stability flag is always null.
            results.Add(new ParsedValue(value, null, chunk.Trim()));
        }
        return consumed;
    }
    /// <summary>
    /// Turns one packet string into weight + stability flag.
    /// </summary>
    /// <param name="packet">Raw packet to parse</param>
    /// <returns>Parsed value in kg with stable flag</returns>
    public ParsedValue? ParsePacket(string packet)
    {
        var protocol = Protocol;
        // Auto and Stx pick a format per packet: a leading W means WPlus, ST, GS or US anywhere
        // means Ohaus, and anything else is Plain. Kavya parsing runs only when that protocol is
        // set.
        if (protocol == IndicatorProtocol.Auto || protocol == IndicatorProtocol.Stx)
        {
            protocol = packet.StartsWith('W') ? IndicatorProtocol.WPlus :
                       packet.Contains("ST") || packet.Contains("GS") || packet.Contains("US") ? IndicatorProtocol.Ohaus :
                       IndicatorProtocol.Plain;
        }
        return protocol switch
        {
            IndicatorProtocol.Kavya => ParseKavya(packet),
            IndicatorProtocol.WPlus => ParseWPlus(packet),
            IndicatorProtocol.Ohaus => ParseOhaus(packet),
            _ => ParsePlain(packet),
        };
    }
    /// <summary>
    /// Parses plain integer format like "Kg 9926085".
    /// </summary>
    /// <param name="packet">Raw packet string</param>
    /// <returns>Parsed value or null</returns>
    private static ParsedValue? ParseKavya(string packet)
    {
        // The last integer run wins, with no scaling: "Kg 9926085" gives 9926085 kg. No stability
        // flag.
        var matches = IntegerToken().Matches(packet);
        if (matches.Count == 0) return null;
        var raw = matches[^1].Value;
        var value = decimal.Parse(raw, CultureInfo.InvariantCulture);
        return new ParsedValue(value, null, packet);
    }
    /// <summary>
    /// Parses W-Plus format: 002400000U with +/- sign.
    /// </summary>
    /// <param name="packet">Raw packet string</param>
    /// <returns>Parsed value or null</returns>
    private static ParsedValue? ParseWPlus(string packet)
    {
        // The search starts at index 1 to skip the leading W.
        var match = SignedNumber().Match(packet, 1);
        if (!match.Success) return null;
        var value = decimal.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // A '-' right after W negates the value even when the regex captured no sign.
        if ((packet.Length > 1 && packet[1] == '-') || match.Groups[1].Value == "-")
            value = -value;
        // A 'U' or 'M' anywhere marks the reading unstable, e.g. "W+002400000U" gives 2400000 kg,
        // not stable.
        var stable = !packet.Contains('U') && !packet.Contains('M');
        return new ParsedValue(value, stable, packet);
    }
    /// <summary>
    /// Parses Ohaus format: with ST/GS markers.
    /// </summary>
    /// <param name="packet">Raw packet string</param>
    /// <returns>Parsed value or null</returns>
    private static ParsedValue? ParseOhaus(string packet)
    {
        // The first signed number in the packet wins.
        var match = SignedNumber().Match(packet);
        if (!match.Success) return null;
        var value = decimal.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (match.Groups[1].Value == "-") value = -value;
        // Stable only when "ST" appears; GS or US alone give false.
        return new ParsedValue(value, packet.Contains("ST"), packet);
    }
    /// <summary>
    /// Parses simple number format.
    /// </summary>
    /// <param name="packet">Raw packet string</param>
    /// <returns>Parsed value or null</returns>
    private static ParsedValue? ParsePlain(string packet)
    {
        var match = SignedNumber().Match(packet);
        if (!match.Success) return null;
        var value = decimal.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (match.Groups[1].Value == "-") value = -value;
        return new ParsedValue(value, null, packet);
    }
    /// <summary>
    /// Signed integer with optional spaces, or decimal.
    /// </summary>
    [GeneratedRegex(@"([+-])?\s*(\d+(?:\.\d+)?)")]
    private static partial Regex SignedNumber();
    /// <summary>
    /// Integer token possibly after a letter prefix.
    /// </summary>
    [GeneratedRegex(@"-?\d+")]
    private static partial Regex IntegerToken();
    /// <summary> Dash + digits, optional sign. </summary>
    [GeneratedRegex(@"(-)?\s*(\d+)")]
    private static partial Regex DashNumber();
}
