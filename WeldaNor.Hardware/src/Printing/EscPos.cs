using System.Text;

namespace WeldaNor.Hardware.Printing;

/// <summary>
/// Turns text lines into ESC/POS bytes for a thermal or dot-matrix slip printer.
/// </summary>
public static class EscPos
{
    /// <summary>One printed line: bold, centred and/or double size.</summary>
    public sealed record TextLine(string Text, bool Bold, bool Center, bool Large);

    /// <summary>
    /// The lines once per copy (at least one). After each copy, when <paramref name="cutOrFeed"/>
    /// is set, a thermal printer feeds and cuts and a dot-matrix printer form-feeds to the next
    /// sheet. Text outside Latin-1 prints as '?'.
    /// </summary>
    public static byte[] Encode(IEnumerable<TextLine> lines, bool thermal, bool cutOrFeed, int copies)
    {
        var list = lines.ToList();
        var bytes = new List<byte>();
        for (var copy = 0; copy < Math.Max(1, copies); copy++)
        {
            bytes.AddRange([0x1B, 0x40]);                                // ESC @: initialise
            foreach (var line in list)
            {
                bytes.AddRange([0x1B, 0x45, (byte)(line.Bold ? 1 : 0)]);     // ESC E n: bold
                bytes.AddRange([0x1B, 0x61, (byte)(line.Center ? 1 : 0)]);   // ESC a n: centre
                bytes.AddRange([0x1D, 0x21, (byte)(line.Large ? 0x11 : 0)]); // GS ! n: double width and height
                bytes.AddRange(Encoding.Latin1.GetBytes(line.Text));
                bytes.Add(0x0A);
            }
            if (cutOrFeed && thermal) bytes.AddRange([0x1B, 0x64, 4, 0x1D, 0x56, 1]); // ESC d 4: feed; GS V 1: partial cut
            else if (cutOrFeed) bytes.Add(0x0C);                                     // form feed
        }
        return bytes.ToArray();
    }
}
