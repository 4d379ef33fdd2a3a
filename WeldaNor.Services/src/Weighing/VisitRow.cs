namespace WeldaNor.Services.Weighing;

/// <summary>
/// Row shape for the "Inside" screen — one open gate visit with its weighment, derived from
/// <c>gate_entry</c> LEFT JOIN <c>weighment</c>. Dapper maps result-set column names to these
/// properties — names must match the SELECT aliases exactly.
/// </summary>
/// <param name="GateEntryId">The open gate visit's id.</param>
/// <param name="GateInNo">GATE-IN ticket number.</param>
/// <param name="VehicleNumber">Plate number as captured at GATE-IN (upper-cased).</param>
/// <param name="VehicleId">FK to the <c>vehicle</c> registry row (nullable — legacy rows).</param>
/// <param name="Purpose">Visit purpose (<c>INWARD_PURCHASE</c>, <c>OUTWARD_SALES</c>…).</param>
/// <param name="Status">Visit status — <c>OPEN</c> for anything this screen shows.</param>
/// <param name="PartyId">Counterparty id chosen at GATE-IN (nullable).</param>
/// <param name="PartyName">Counterparty display name captured at GATE-IN.</param>
/// <param name="ItemId">Default SKU (paddy / CMR paddy) chosen at GATE-IN (nullable).</param>
/// <param name="ItemName">Default SKU (paddy) name captured at GATE-IN.</param>
/// <param name="Bags">Opening bag count declared at GATE-IN (nullable).</param>
/// <param name="DriverName">Driver name captured at GATE-IN (nullable).</param>
/// <param name="ReferenceNo">Supplier slip / invoice ref captured at GATE-IN (nullable).</param>
/// <param name="InAtUtc">UTC instant the gate pass was recorded at GATE-IN.</param>
/// <param name="WeighmentId">The one non-cancelled weighment for this visit, or <c>null</c> if none yet.</param>
/// <param name="SlipNo">Weighment slip number, or <c>null</c>.</param>
/// <param name="WeighmentStatus"><c>FIRST_DONE</c> | <c>COMPLETED</c> | <c>CANCELLED</c>, or null if no weighment row.</param>
/// <param name="FirstSide"><c>GROSS</c> | <c>TARE</c> — which of the two was read first.</param>
/// <param name="GrossKg">Gross weight in kg, or null if not yet taken.</param>
/// <param name="GrossAtUtc">UTC instant the gross reading was taken, or null.</param>
/// <param name="GrossMode"><c>MANUAL</c> | <c>SERIAL</c> | <c>INJECTED</c>, or null if not yet taken.</param>
/// <param name="TareKg">Tare weight in kg, or null if not yet taken.</param>
/// <param name="TareAtUtc">UTC instant the tare reading was taken, or null.</param>
/// <param name="TareMode"><c>MANUAL</c> | <c>SERIAL</c> | <c>FIXED</c> | <c>INJECTED</c>, or null.</param>
/// <param name="NetKg">Net weight in kg — <c>gross − tare</c>, or null while only one side is stored.</param>
/// <param name="VehicleFixedTareKg">The vehicle registry's standing <c>default_tare_kg</c>, if set (informational).</param>
/// <param name="VehicleFixedTareAtUtc">UTC instant the <c>VehicleFixedTareKg</c> was captured, or null.</param>
/// <param name="GateOutNo">GATE-OUT ticket number once the visit is closed, else null.</param>
/// <param name="OutAtUtc">UTC instant the visit was closed, or null while still inside.</param>
public sealed record VisitRow(
    long GateEntryId,
    string GateInNo,
    string VehicleNumber,
    long? VehicleId,
    string Purpose,
    string Status,
    long? PartyId,
    string? PartyName,
    long? ItemId,
    string? ItemName,
    int? Bags,
    string? DriverName,
    string? ReferenceNo,
    string InAtUtc,
    long? WeighmentId,
    string? SlipNo,
    string? WeighmentStatus,
    string FirstSide,
    decimal? GrossKg,
    string? GrossAtUtc,
    string? GrossMode,
    decimal? TareKg,
    string? TareAtUtc,
    string? TareMode,
    decimal? NetKg,
    decimal? VehicleFixedTareKg,
    string? VehicleFixedTareAtUtc,
    string? GateOutNo,
    string? OutAtUtc)
{
    /// <summary>
    /// Where this visit stands, for the operator's row display: gone out, cancelled, inside (no
    /// weighment yet, or only the first side taken), or weighments complete (ready for GATE-OUT).
    /// </summary>
    public string Stage
    {
        // Recomputed on every read from Status, WeighmentStatus and FirstSide; nothing is cached,
        // so the value always follows the current properties.
        get
        {
            // Visit status is checked before weighment status. A closed visit still carries its
            // COMPLETED weighment, so without this order it would show as ready for gate out
            // rather than gone out.
            if (Status == "CLOSED")
            {
                // These are display strings for the operator's row, not stored codes, so changing
                // them affects no data.
                return "Gone out";
            }

            // A cancelled visit shows as cancelled whatever state its weighment row is in,
            // including FIRST_DONE.
            if (Status == "CANCELLED")
            {
                return "Cancelled";
            }

            // A null WeighmentStatus, from the LEFT JOIN finding no weighment row, and a CANCELLED
            // weighment both fall to the default arm, so the row reads as waiting for its first
            // weighment. Any FirstSide other than the exact string GROSS, TARE included, is shown
            // as tare done; all these string comparisons are ordinal and case-sensitive.
            return WeighmentStatus switch
            {
                "FIRST_DONE" => FirstSide == "GROSS"
                    ? "Gross done — waiting for tare"
                    : "Tare done — waiting for gross",
                "COMPLETED" => "Weighed — ready for gate out",
                _ => "Inside — waiting for 1st weighment"
            };
        }
    }

    /// <summary>
    /// The side the operator needs to take next once the first side is stored, or <c>null</c>
    /// otherwise (no weighment yet, completed, or cancelled).
    /// </summary>
    public WeighSide? NextSide => WeighmentStatus switch
    {
        "CANCELLED" => null,
        "FIRST_DONE" => FirstSide == "GROSS" ? WeighSide.Tare : WeighSide.Gross,
        _ => null,
    };
}
