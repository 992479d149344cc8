/*
 * Holds guest-order data, with money kept as whole tiyn in long values.
 */
namespace RennoDex.Windows.Infrastructure;

using System.Collections.Generic;

public sealed record PrintAgentGuestOrder(
    string OrganizationName,
    string BusinessAddress,
    string LogoBase64,
    long SubtotalTiyn,
    long DiscountTiyn,
    decimal ServiceChargePercent,
    long ServiceChargeTiyn,
    long TotalTiyn,
    IReadOnlyList<PrintAgentReceiptLine> Lines,
    long PaidTiyn = 0,
    long RemainingTiyn = 0,
    string PendingWarning = "",
    bool IsVip = false);
