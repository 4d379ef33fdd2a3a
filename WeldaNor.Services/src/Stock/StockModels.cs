/*
 * Immutable records that hold opening-stock entries and per-godown stock balances, where the
 * balance also gives its weight in quintals.
 */
namespace WeldaNor.Services.Stock;

public sealed record OpeningStockRow(
    long Id,
    string EntryNo,
    string EntryDate,
    string Status,
    long GodownId,
    string GodownName,
    long ItemId,
    string ItemName,
    long? VarietyId,
    string? VarietyName,
    int Bags,
    decimal Kg,
    decimal RatePerQtl,
    string Remarks,
    long RowVersion);

public sealed record StockBalance(
    long GodownId,
    string GodownName,
    long ItemId,
    string ItemName,
    long? VarietyId,
    string? VarietyName,
    long? BatchId,
    string? BatchNo,
    int Bags,
    decimal Kg,
    decimal Value)
{
    /// <summary>
    /// Converts Kg to quintals at 100 kg each, so 250 kg gives 2.5; it is recomputed on every read.
    /// </summary>
    public decimal Quintals => Kg / 100m;
}
