/*
 * Immutable records holding a startup data snapshot, a stored queued action with attempt count and
 * error, and one sale receipt line that keeps quantities in thousandths and money in tiyn,
 * deriving display text on read.
 */
using System.Text.Json.Serialization;

namespace RennoDex.Windows.Domain;
/// <summary>
/// Every list after Orders defaults to null, not empty, so readers must handle a missing list; the
/// service charge defaults to zero percent.
/// </summary>
public sealed record Bootstrap(Profile Profile, IReadOnlyList<Location> Locations, IReadOnlyList<CashRegister> Registers, IReadOnlyList<MenuProduct> Menu, IReadOnlyList<Hall> Halls, IReadOnlyList<DiningTable> Tables, IReadOnlyList<ServiceOrder> Orders, IReadOnlyList<GuestPreorder> GuestPreorders = null, IReadOnlyList<GuestOrderAddition> GuestOrderAdditions = null, IReadOnlyList<ModifierGroup> ModifierGroups = null, IReadOnlyList<SaleReceipt> RecentSales = null, IReadOnlyList<FiscalOperation> FiscalOperations = null, decimal DineInServiceChargePercent = 0);
public sealed record QueuedAction(string Id, string Json, int Attempts, DateTimeOffset CreatedAt, DateTimeOffset? NextAttemptAt = null, string LastError = "", bool RequiresReview = false);
/// <summary>
/// Derived properties are JsonIgnore, so only stored fields serialize. RemainingMilli clamps at
/// zero: 1500 sold with 2000 refunded gives 0. QuantityMilli 1500 with Unit kg renders as "1.5 kg",
/// and 12345 tiyn renders with two decimals as 123.45 ₸.
/// </summary>
public sealed record SaleReceiptLine(int Index, string ProductId, string ProductName, string Unit, int QuantityMilli, int RefundedMilli, long UnitPriceTiyn, long AmountTiyn, long? PostingPartId = null, long FiscalQuantityMilli = 0) { [JsonIgnore] public int RemainingMilli => Math.Max(0, QuantityMilli - RefundedMilli); [JsonIgnore] public string QuantityText => $"{QuantityMilli / 1000m:0.###} {Unit}"; [JsonIgnore] public string RemainingText => $"{RemainingMilli / 1000m:0.###} {Unit}"; [JsonIgnore] public string AmountText => $"{AmountTiyn / 100m:N2} ₸"; }
