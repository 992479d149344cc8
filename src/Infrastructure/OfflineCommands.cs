/*
 * Immutable record types for order operations and print jobs kept for later handling; the envelope
 * and print wrappers each pair their payload with a state and error text.
 */
namespace RennoDex.Windows.Infrastructure;

public sealed record OfflineRequest(string OperationId, string Kind, string OrderId, long Revision, string TableId, int Guests, IReadOnlyList<OfflineItem> Items, string Operator = "", string Comment = "", string Reason = "", string DeliveryAddress = "", string DeliveryContact = "");
/// <summary>
/// OrderType defaults to "dine_in" and the delivery fields default to empty strings, so callers may
/// omit them.
/// </summary>
public sealed record OfflineCommand(string OperationId, string Kind, string OrderId, string TableId, string HallId, int Guests, IReadOnlyList<PrintAgentLine> Lines, long ExpectedVersion, string PreviousOperationId, string Operator, string Comment, string Reason, long CreatedAt, string OrderType = "dine_in", string DeliveryAddress = "", string DeliveryContact = "");
/// <summary>
/// A new envelope starts in state "pending" unless another state is passed.
/// </summary>
public sealed record OfflineEnvelope(OfflineCommand Command, string RequestHash, string State = "pending", string Error = "");
public sealed record OfflinePrint(PrintAgentJob Job, string State = "pending", string Error = "");
