/*
 * Immutable record holding a confirmed payment's identifiers, status, amount, confirmation time
 * and optional cheque.
 */
namespace RennoDex.Windows.Domain;

public sealed record KaspiPaymentConfirmation(
    string Provider,
    string ProcessId,
    string TransactionId,
    string TerminalId,
    string ActualMethod,
    string Status,
    long AmountTiyn,
    long ConfirmedAt,
    KaspiChequeInfo? Cheque);
