using System.Text.Json.Serialization;
using RennoDex.Contracts.Orders;

namespace RennoDex.Windows.Infrastructure;

public sealed record OfflineSnapshot(long SessionId, long ResetEpoch, long Seq);
/// <summary>
/// Source defaults to OrderSource.Pos when omitted.
/// </summary>
public sealed record OfflineOrder(string OrderId, int Version, int DisplayNumber, long RowVersion, bool IsUrgent, OrderState KitchenStatus, DriverStatus DeliveryStatus, OrderState OperatorStatus, DeliveryType DeliveryType, decimal TotalPrice, byte[]? CurrentPayloadJson, DateTimeOffset? LastSyncedAt, bool IsPendingSync, bool IsConflict, long SyncOrder, string Source = OrderSource.Pos)
{
    /// <summary>
    /// IsTerminal is derived from DeliveryStatus alone, so JsonIgnore keeps it out of the
    /// serialized record; only Delivered and DeliveryFailed count as terminal.
    /// </summary>
    [JsonIgnore]
    public bool IsTerminal => DeliveryStatus is DriverStatus.Delivered or DriverStatus.DeliveryFailed;

    /// <summary>
    /// Once an order is terminal or out with a driver, the delivery status is shown; otherwise the
    /// operator status is shown. This property is not ignored, so it is written to JSON too.
    /// </summary>
    public string UiStatus => IsTerminal || DeliveryStatus is DriverStatus.OnTheWay or DriverStatus.Delivering ? DeliveryStatus.ToString() : OperatorStatus.ToString();
}
public sealed record OfflineEnvelope(string CmdId, string Type, string OrderId, string? PayloadJson, string Status, int AttemptCount, DateTimeOffset? LastAttemptAt, string? ErrorCode, string? ErrorMessage, long SyncOrder);
public sealed record OfflinePrint(string JobId, string OrderId, int DocumentType, string Status, int AttemptCount);
public sealed record OfflineSyncResult(bool Ok, string OrderId, long Version);
public sealed record OfflineState(OfflineSnapshot Snapshot, IReadOnlyList<OfflineOrder> Orders, IReadOnlyList<OfflineEnvelope> Commands, IReadOnlyList<OfflinePrint> Prints, long Revision = 0);
