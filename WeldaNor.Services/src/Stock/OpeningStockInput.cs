namespace WeldaNor.Services.Stock;

/// <summary>One row of an opening-stock load.</summary>
public sealed record OpeningStockInput(long Id, long RowVersion, long GodownId, long ItemId, long? VarietyId, int Bags, decimal Kg, decimal RatePerQtl, string Remarks);
