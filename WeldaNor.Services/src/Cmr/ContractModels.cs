namespace WeldaNor.Services.Cmr;

// Result types for the CMR fulfilment queries.

/// <summary>A CMR season with its agency's display name — the row shown in the Contracts grid.</summary>
/// <param name="AgencyId">The agency's id — needed by the editor to re-pick the agency in its combo.</param>
/// <param name="Remarks">Free text.</param>
public sealed record CmrSeason(
    long Id, long AgencyId, string AgencyName, string Name, string RiceType,
    decimal OutturnPercent, decimal? AllottedKg, string? DueDate, string Status, string? Remarks, long RowVersion)
{
    /// <summary>"Corporation — C1 2026-27 (boiled 68 %)" — for combo boxes and message boxes.</summary>
    public string Display =>
        $"{AgencyName} — {Name} ({(RiceType == "BOILED" ? "boiled" : "raw")} {OutturnPercent:0.##} %)";
}

/// <summary>
/// One CMR contract's fulfilment figures — paddy inward + delivery against it.
/// The grid shows the raw numbers; the derived
/// properties (balance / % / pending paddy + gunny) are what the Progress tab's cards show.
/// </summary>
public sealed record CmrSummary(
    long SeasonId,
    int Trucks,
    decimal PaddyKg,
    int PaddyBags,
    decimal RiceDueKg,
    int Acks,
    decimal RiceDeliveredKg,
    int RiceBags,
    decimal? AllottedKg)
{
    /// <summary>
    /// Not clamped, so it goes negative on over-delivery. For example, 68,000 kg due and 70,000 kg
    /// delivered gives -2,000. RiceDueKg is used as supplied, since this record never derives it
    /// from PaddyKg and an outturn percent. A zero due with deliveries gives a negative balance
    /// while PercentDelivered stays 0.
    /// </summary>
    public decimal RiceBalanceKg => RiceDueKg - RiceDeliveredKg;

    /// <summary>Delivered as a % of the rice due — 0 for a zero/unset contract (no div-by-zero).</summary>
    public decimal PercentDelivered => RiceDueKg == 0 ? 0 : decimal.Round(RiceDeliveredKg / RiceDueKg * 100m, 2);

    /// <summary>Paddy the season still owes to take in (allotment minus paddy inward); null until an allotment is set.</summary>
    public decimal? PaddyPendingKg => AllottedKg.HasValue ? AllottedKg.Value - PaddyKg : null;

    /// <summary>Empty paddy gunnies held over (paddy inward minus gunnies returned with deliveries).</summary>
    public int GunnyBalance => PaddyBags - RiceBags;
}
