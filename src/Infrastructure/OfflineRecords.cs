/*
 * Value-equal records for one order's sync outcome and a full saved offline state.
 */
namespace RennoDex.Windows.Infrastructure;

public sealed record OfflineSyncResult(bool Ok, string OrderId, long Version);
public sealed record OfflineState(OfflineSnapshot Snapshot, IReadOnlyList<OfflineOrder> Orders, IReadOnlyList<OfflineEnvelope> Commands, IReadOnlyList<OfflinePrint> Prints, long Revision = 0);
