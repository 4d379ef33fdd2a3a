/*
 * Immutable ledger row pairing one document's kilogram and bag movements with balances.
 */
namespace WeldaNor.Services.Stock;

/// <summary>
/// Date stays a string; as a record, rows compare equal field by field.
/// </summary>
public sealed record StockLedgerRow(string Date,
  string DocType,
  string DocNo,
  string GodownName,
  string BatchNo,
  decimal InKg,
  decimal OutKg,
  int BagsIn,
  int BagsOut,
  decimal BalanceKg,
  int BalanceBags,
  string Remarks);
