/*
 * Defines a service order record and a guest preorder line, each with display properties kept out
 * of JSON; the order's status code drives both its shown title and which actions are allowed.
 */
using System.Text.Json.Serialization;

namespace RennoDex.Windows.Domain;

public sealed record ServiceOrder(
    string Id,
    string OperationId,
    string Number,
    string LocationId,
    string RegisterId,
    string ShiftId,
    string HallId,
    string TableId,
    string WaiterName,
    int Guests,
    string Status,
    string Comment,
    long TotalTiyn,
    int Version,
    IReadOnlyList<OrderLine> Lines,
    string OrderType = "",
    bool IsVip = false)
{
    [JsonIgnore]
    public string TotalText => $"{TotalTiyn / 100m:N2} ₸";
    /// <summary>
    /// Unknown status codes fall through and are shown as the raw code.
    /// </summary>
    [JsonIgnore]
    public string StatusTitle => Status switch
    {
        "draft" => "Черновик",
        "submitted" => "На кухне",
        "ready" => "Готов",
        "awaiting_payment" => "Ожидает оплаты",
        "paid" => "Оплачен",
        "cancelled" => "Отменён",
        _ => Status
    };
    /// <summary>
    /// An awaiting_payment order can still be cancelled but not edited, paid and cancelled orders
    /// allow neither, and only a submitted order can be marked ready.
    /// </summary>
    [JsonIgnore]
    public bool CanEdit => Status is "draft" or "submitted" or "ready";
    [JsonIgnore]
    public bool CanMarkReady => Status == "submitted";
    [JsonIgnore]
    public bool CanCancel => Status is "draft" or "submitted" or "ready" or "awaiting_payment";
}

public sealed record GuestPreorderLine(
    string ProductId,
    string ProductName,
    string Unit,
    int QuantityMilli,
    long UnitPriceTiyn,
    long LineTotalTiyn,
    IReadOnlyList<string> Modifiers,
    string Comment,
    int Course)
{
    [JsonIgnore]
    public string QuantityText => $"{QuantityMilli / 1000m:0.###} {Unit}";
    /// <summary>
    /// The line total is shown as supplied, not recomputed from quantity and price.
    /// </summary>
    [JsonIgnore]
    public string TotalText => $"{LineTotalTiyn / 100m:N2} ₸";
}
