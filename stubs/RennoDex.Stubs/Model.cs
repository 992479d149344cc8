// Stands in for the RennoDex API's data shapes (the JSON the app reads into RennoDex.Windows.Domain records).
using System.Text.Json.Serialization;

namespace RennoDex.Stubs.Model;

public sealed record Account(string Email, string Password, Profile Profile);
public sealed record Profile(string Id, string Email, string DisplayName, string RoleName, string Mode, IReadOnlyList<string> Permissions, bool IsOwner);
public sealed record Location(string Id, string Name, string Code = "");
public sealed record CashRegister(string Id, string LocationId, string Name, string Code = "", string? WarehouseId = null);
public sealed record MenuProduct(string Id, string Sku, string Name, string Category, string Unit, long PriceTiyn, bool UseRecipe = false, int? AvailablePortions = null, string AvailabilityStatus = "not_checked", string Type = "dish", bool StockControlled = false, bool StopListed = false);
public sealed record ModifierOption(string Name, long SurchargeTiyn = 0, bool Active = true, string Ingredient = "", int QuantityMilli = 0);
public sealed record ModifierGroup(string Id, string Name, bool Required, int Min, int Max, IReadOnlyList<string> LinkedDishes, IReadOnlyList<ModifierOption> Options);
public sealed record Hall(string Id, string LocationId, string Name, int SortOrder = 0);
public sealed record DiningTable(string Id, string LocationId, string HallId, string Name, int Seats, string Status = "free", string OrderType = "dine_in");
public sealed record PosUser(string Id, string Name, string Initials, string Role, [property: JsonIgnore] string Pin);
public sealed record OrderLine(string Id, string ProductId, string ProductName, string Unit, int QuantityMilli, long UnitPriceTiyn, string Comment = "", int OriginalQuantityMilli = 0, int SentQuantityMilli = 0, int CancelledQuantityMilli = 0, int PendingQuantityMilli = 0, bool StopListed = false, bool StopListConfirmed = false, int Course = 1, IReadOnlyList<string>? Modifiers = null, string Status = "active")
{
    public IReadOnlyList<string> Modifiers { get; init; } = Modifiers ?? [];
}
public sealed record ServiceOrder(string Id, string OperationId, string Number, string LocationId, string RegisterId, string ShiftId, string HallId, string TableId, string WaiterName, int Guests, string Status, string Comment, long TotalTiyn, int Version, IReadOnlyList<OrderLine> Lines, string OrderType = "", bool IsVip = false, bool IsDiscount = false, string PickupName = "", string PickupPhone = "", string RequestedPickupTime = "", string CustomerSupportComment = "");
public sealed record GuestPreorderLine(string ProductId, string ProductName, string Unit, int QuantityMilli, long UnitPriceTiyn, long LineTotalTiyn, IReadOnlyList<string> Modifiers, string Comment = "", int Course = 1);
public sealed record GuestPreorder(string Id, string Number, string LocationId, string HallName, string TableName, string GuestName, string GuestPhone, int Guests, string Comment, string Status, long TotalTiyn, long SubmittedAt, long ExpiresAt, IReadOnlyList<GuestPreorderLine> Lines, string? ServiceOrderId = null, string RejectionReason = "");
public sealed record GuestOrderAddition(string Id, string OrderId, string OrderNumber, string LocationId, string HallName, string TableName, string Status, long TotalTiyn, long SubmittedAt, IReadOnlyList<GuestPreorderLine> Lines, string RejectionReason = "");
public sealed record SaleReceiptLine(int Index, string ProductId, string ProductName, string Unit, int QuantityMilli, int RefundedMilli, long UnitPriceTiyn, long AmountTiyn, long? PostingPartId = null, long FiscalQuantityMilli = 0);
public sealed record FiscalReceiptData(string Status = "", string ReceiptId = "", string FiscalSign = "", string FiscalUrl = "", string QrData = "", bool IsOffline = false);
public sealed record SaleReceipt(string Id, string ReceiptNumber, string Status, string ShiftId, string LocationId, string RegisterId, string Cashier, string PaymentMethod, long TotalTiyn, long CostTiyn, long CompletedAt, string FiscalStatus, IReadOnlyList<SaleReceiptLine> Lines, object? TerminalPayment = null, FiscalReceiptData? Fiscal = null, long CashTenderedTiyn = 0, long CashChangeTiyn = 0);
public sealed record FiscalOperation(string OperationId, string SourceType, string SourceId, string Method, string Status, string FiscalSign = "", string FiscalUrl = "", bool IsOffline = false, string ErrorCode = "", int AttemptCount = 0);
public sealed record Bootstrap(Profile Profile, IReadOnlyList<Location> Locations, IReadOnlyList<CashRegister> Registers, IReadOnlyList<MenuProduct> Menu, IReadOnlyList<Hall> Halls, IReadOnlyList<DiningTable> Tables, IReadOnlyList<ServiceOrder> Orders, IReadOnlyList<GuestPreorder> GuestPreorders, IReadOnlyList<GuestOrderAddition> GuestOrderAdditions, IReadOnlyList<ModifierGroup> ModifierGroups, IReadOnlyList<SaleReceipt> RecentSales, IReadOnlyList<FiscalOperation> FiscalOperations, decimal DineInServiceChargePercent);
public sealed record KostKassaSettings(string Provider = "kost_kassa", string BaseUrl = "", string CashboxId = "", string Token = "", bool Enabled = false, bool AllowNonFiscal = false, string ExecutionMode = "client_direct");
