using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// Cached state for offline mode, scoped to one agent and location; GeneratedAt and ExpiresAt share
/// the same long timestamp unit, and ServiceChargePercent defaults to zero when omitted.
/// </summary>
public sealed record OfflineSnapshot(
    string AgentId,
    string LocationId,
    long GeneratedAt,
    long ExpiresAt,
    IReadOnlyList<Location> Locations,
    IReadOnlyList<Hall> Halls,
    IReadOnlyList<DiningTable> Tables,
    IReadOnlyList<OfflineOrder> Orders,
    IReadOnlyList<OfflineProduct> Menu,
    IReadOnlyList<OfflineRoute> Routes,
    IReadOnlyList<ModifierGroup> ModifierGroups,
    decimal ServiceChargePercent = 0m);
/// <summary>
/// Version travels with the order for change tracking; TotalTiyn defaults to zero, and delivery
/// fields stay empty unless OrderType says otherwise.
/// </summary>
public sealed record OfflineOrder(
    string Id,
    string Number,
    string TableId,
    string HallId,
    string Status,
    int Guests,
    long Version,
    IReadOnlyList<PrintAgentLine> Lines,
    string Comment = "",
    string WaiterName = "Локальный сервер",
    long TotalTiyn = 0,
    string OrderType = "dine_in",
    string DeliveryAddress = "",
    string DeliveryContact = "");
/// <summary>
/// QuantityMilli is thousandths, so 1500 means 1.5; Modifiers may be null.
/// </summary>
public sealed record OfflineItem(string ProductId, long QuantityMilli, IReadOnlyList<string>? Modifiers = null, string Comment = "");
/// <summary>
/// A menu item in the offline snapshot; Workshop picks the kitchen route its tickets print on.
/// </summary>
public sealed record OfflineProduct(string Id, string Name, string Unit, long PriceTiyn, string Workshop, bool StopListed = false);
/// <summary>
/// Where tickets of one workshop print; the route with an empty Workshop catches the rest.
/// </summary>
public sealed record OfflineRoute(string Id, string Workshop, PrintAgentPrinter Printer);
