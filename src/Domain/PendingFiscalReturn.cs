/*
 * Immutable pending fiscal return record, where LastError, ServerPayloadJson and RequiresReview
 * are optional and default to empty or false.
 */
namespace RennoDex.Windows.Domain;

public sealed record PendingFiscalReturn(
    string Id,
    string OperationId,
    string SaleId,
    string RegisterId,
    long CreatedAt,
    string Status,
    string LastError = "",
    string ServerPayloadJson = "",
    bool RequiresReview = false);
