/*
 * Immutable records describe a print job for a print agent: an order header with its item lines,
 * plus an optional receipt, guest order and report text.
 */
namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// Receipt, GuestOrder and ReportLines default to null and OrderType to empty, so a payload can
/// carry only the order lines.
/// </summary>
public sealed record PrintAgentPayload(
    string OrderId,
    string Number,
    string TableId,
    string TableName,
    string WaiterName,
    int Guests,
    string Comment,
    string Workshop,
    string EventType,
    string Reason,
    long CreatedAt,
    IReadOnlyList<PrintAgentLine> Lines,
    PrintAgentReceipt? Receipt = null,
    PrintAgentGuestOrder? GuestOrder = null,
    string OrderType = "",
    IReadOnlyList<string>? ReportLines = null);

/// <summary>
/// Unit defaults to "шт" and both price fields to zero when a line has no pricing.
/// </summary>
public sealed record PrintAgentLine(
    string Id,
    string ProductId,
    string ProductName,
    long QuantityMilli,
    IReadOnlyList<string> Modifiers,
    string Comment,
    int Course,
    string Workshop,
    string Unit = "шт",
    long UnitPriceTiyn = 0,
    long LineTotalTiyn = 0);

/// <summary>
/// Modifiers may be null here, unlike PrintAgentLine, where it is required.
/// </summary>
public sealed record PrintAgentReceiptLine(
    string ProductName,
    string Unit,
    long QuantityMilli,
    long UnitPriceTiyn,
    long LineTotalTiyn,
    string ProductId = "",
    IReadOnlyList<string>? Modifiers = null);
