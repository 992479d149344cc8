/*
 * Two immutable records: one holds a completed sale's receipt data and one describes a printer by
 * queue, paper width and copy count.
 */
namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// Money fields ending in Tiyn are whole counts held as long. PaymentBreakdown values are decimal.
/// The trailing parameters default to empty, zero or false, so callers may omit them.
/// </summary>
public sealed record PrintAgentReceipt(
    string SaleId,
    string ReceiptNumber,
    string OrganizationName,
    string TaxpayerBin,
    string BusinessAddress,
    string KkmSerialNumber,
    string KkmRegistrationNumber,
    string OfdName,
    string Cashier,
    long CompletedAt,
    string PaymentMethod,
    IReadOnlyDictionary<string, decimal> PaymentBreakdown,
    long SubtotalTiyn,
    long DiscountTiyn,
    long TotalTiyn,
    string FiscalStatus,
    PrintAgentFiscal Fiscal,
    IReadOnlyList<PrintAgentReceiptLine> Lines,
    string OrderType = "",
    decimal ServiceChargePercent = 0m,
    long ServiceChargeTiyn = 0,
    long CashTenderedTiyn = 0,
    long CashChangeTiyn = 0,
    bool IsVip = false);

/// <summary>
/// PaperWidthMm is in millimetres.
/// </summary>
public sealed record PrintAgentPrinter(
    string Id,
    string Name,
    string QueueName,
    int PaperWidthMm,
    int Copies);
