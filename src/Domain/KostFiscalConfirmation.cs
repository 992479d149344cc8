/*
 * Immutable fiscal receipt confirmation; Raw holds the raw JSON element, and LineMappings is null
 * unless supplied.
 */
using System.Text.Json;

namespace RennoDex.Windows.Domain;

public sealed record KostFiscalConfirmation(
    string Provider,
    string ExternalId,
    string Status,
    string ReceiptId,
    string FiscalSign,
    string FiscalUrl,
    string QrData,
    bool IsOffline,
    long AmountTiyn,
    long ReceivedAt,
    JsonElement Raw,
    IReadOnlyList<FiscalLineMapping>? LineMappings = null);
