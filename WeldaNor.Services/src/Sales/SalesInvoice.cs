namespace WeldaNor.Services.Sales;

using System.Collections.Generic;

/// <summary>
/// DTO for a sales invoice.
/// Amounts in paise.
/// </summary>
/// <param name="Id">Invoice Id.</param>
/// <param name="InvoiceNo">Invoice number.</param>
/// <param name="InvoiceDate">Invoice date.</param>
/// <param name="Status">Invoice status.</param>
/// <param name="CustomerId">Customer Id.</param>
/// <param name="CustomerName">Snapshot of customer display name.</param>
/// <param name="CustomerAddress">Snapshot of customer address.</param>
/// <param name="CustomerGstin">Snapshot of customer GSTIN.</param>
/// <param name="PlaceOfSupply">Place of supply state code.</param>
/// <param name="InterState">True for an inter-state supply.</param>
/// <param name="WeighmentId">Linked weighment Id (nullable).</param>
/// <param name="SlipNo">Denormalised weighment slip number.</param>
/// <param name="VehicleNumber">Denormalised vehicle number.</param>
/// <param name="TaxableP">Sum of taxable values across all lines (paise).</param>
/// <param name="CgstP">Total CGST (paise).</param>
/// <param name="SgstP">Total SGST (paise).</param>
/// <param name="IgstP">Total IGST (paise).</param>
/// <param name="RoundOffP">Round-off amount (paise).</param>
/// <param name="TotalP">Grand total (paise).</param>
/// <param name="Remarks">Remarks.</param>
/// <param name="CancelReason">Cancel reason.</param>
/// <param name="RowVersion">Concurrency token.</param>
/// <param name="Lines">Goods lines.</param>
public sealed record SalesInvoice(
    long Id,
    string InvoiceNo,
    string InvoiceDate,
    string Status,
    long CustomerId,
    string CustomerName,
    string CustomerAddress,
    string CustomerGstin,
    string PlaceOfSupply,
    bool InterState,
    long? WeighmentId,
    string SlipNo,
    string VehicleNumber,
    long TaxableP,
    long CgstP,
    long SgstP,
    long IgstP,
    long RoundOffP,
    long TotalP,
    string Remarks,
    string CancelReason,
    long RowVersion,
    IReadOnlyList<SalesLineRow> Lines);
