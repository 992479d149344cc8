/*
 * Immutable record carrying a fiscal return's status, receipt identifiers, returned items and raw
 * JSON.
 */
using System.Text.Json;

namespace RennoDex.Windows.Domain;

/// <summary>
/// The constructor performs no validation or conversion of values.
/// </summary>
public sealed record KostFiscalReturnConfirmation(
    string Provider,
    string OperationId,
    string Status,
    string ReceiptId,
    string FiscalSign,
    string FiscalUrl,
    string QrData,
    bool IsOffline,
    long AmountTiyn,
    long ReceivedAt,
    string OriginalReceiptId,
    string OriginalFiscalSign,
    IReadOnlyList<KostFiscalReturnItem> ReturnedItems,
    JsonElement Raw);
