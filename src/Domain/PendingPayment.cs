/*
 * Defines two immutable records for sales that are not yet finished: one for a Kaspi terminal
 * payment and one for a fiscal sale, with money held as whole tiyn in long values.
 */
namespace RennoDex.Windows.Domain;

/// <summary>
/// Status starts as "wait", and the confirmations and Lines stay null unless they are supplied.
/// </summary>
public sealed record PendingKaspiPayment(
    string Id,
    string OrderId,
    string SaleOperationId,
    string ShiftId,
    string RegisterId,
    string RequestedMethod,
    long AmountTiyn,
    string ProcessId,
    string TerminalId,
    long CreatedAt,
    string Status = "wait",
    KaspiPaymentConfirmation? Confirmation = null,
    string ServerPayloadJson = "",
    string LastError = "",
    IReadOnlyList<OrderLine>? Lines = null,
    long SubtotalTiyn = 0,
    KostFiscalConfirmation? FiscalConfirmation = null);

/// <summary>
/// Attempts, NextAttemptAt and CashTenderedTiyn default to zero and LastError to empty, so a new
/// record starts with no retry history.
/// </summary>
public sealed record PendingFiscalSale(
    string Id,
    string OrderId,
    string OperationId,
    string ShiftId,
    string RegisterId,
    string PaymentMethod,
    long AmountTiyn,
    long SubtotalTiyn,
    IReadOnlyList<OrderLine> Lines,
    long CreatedAt,
    KaspiPaymentConfirmation? TerminalConfirmation = null,
    KostFiscalConfirmation? FiscalConfirmation = null,
    string ServerPayloadJson = "",
    string LastError = "",
    int Attempts = 0,
    long NextAttemptAt = 0,
    long CashTenderedTiyn = 0);
