using System.Collections.Generic;
using System.Linq;

namespace WeldaNor.Services.Weighing;

/// <summary>
/// GATE-IN purpose catalogue for the gate pass: the plant's fixed set of gate events, each with
/// its display label and default weighment order (GROSS-first or TARE-first).
/// </summary>
public static class GatePurposes
{
    /// <summary>
    /// The seeded purpose catalogue, in picker order. Each tuple is (<c>purpose_code</c>,
    /// <c>display_label</c> as a literal English fallback, <c>default_first_side</c>).
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Label, WeighSide DefaultFirstSide)> All =
    [
        (Code: "INWARD_PURCHASE", Label: "Inward — paddy / purchase", DefaultFirstSide: WeighSide.Gross),
        (Code: "INWARD_CMR", Label: "Inward — CMR paddy (govt)", DefaultFirstSide: WeighSide.Gross),
        (Code: "OUTWARD_SALES", Label: "Outward — sales / dispatch", DefaultFirstSide: WeighSide.Tare),
        (Code: "TRANSFER_IN", Label: "Transfer in", DefaultFirstSide: WeighSide.Gross),
        (Code: "TRANSFER_OUT", Label: "Transfer out", DefaultFirstSide: WeighSide.Tare),
        (Code: "JOB_WORK", Label: "Job work", DefaultFirstSide: WeighSide.Gross),
        (Code: "OTHER", Label: "Other / public weighment", DefaultFirstSide: WeighSide.Gross),
    ];

    /// <summary>
    /// The catalogue's default first-weighment side for a known purpose code, or the default
    /// <see cref="WeighSide"/> value for a code that isn't in this list.
    /// </summary>
    public static WeighSide DefaultFirstSide(string purpose) =>
        All.FirstOrDefault(p => p.Code == purpose).DefaultFirstSide;
}
