/*
 * Immutable record of one fiscal operation for a source, whose result fields default to empty,
 * false or zero.
 */
namespace RennoDex.Windows.Domain;

public sealed record FiscalOperation(
    string OperationId,
    string SourceType,
    string SourceId,
    string Method,
    string Status,
    string FiscalSign = "",
    string FiscalUrl = "",
    bool IsOffline = false,
    string ErrorCode = "",
    int AttemptCount = 0);
