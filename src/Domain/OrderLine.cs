/*
 * Holds one order line, with quantities in thousandths of a unit and prices in tiyn; totals and
 * display text are derived in properties marked JsonIgnore, so they stay out of the serialized
 * JSON.
 */
namespace RennoDex.Windows.Domain;

using System.Text.Json.Serialization;

public sealed class OrderLine
{
    public string Id { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string Unit { get; init; } = "шт";
    public int QuantityMilli { get; set; } = 1000;
    public long UnitPriceTiyn { get; init; }
    public string Comment { get; set; } = "";
    public int OriginalQuantityMilli { get; init; }
    public int SentQuantityMilli { get; init; }
    public int CancelledQuantityMilli { get; init; }
    public int PendingQuantityMilli { get; init; }
    public bool StopListed { get; init; }
    public bool StopListConfirmed { get; init; }
    public int Course { get; set; } = 1;
    public List<string> Modifiers { get; init; } = new();
    public string Status { get; init; } = "active";

    [JsonIgnore]
    public int ServerQuantityMilli { get; init; }

    [JsonIgnore]
    public decimal Quantity => QuantityMilli / 1000m;
    /// <summary>
    /// The long price widens the product before the integer division truncates it: 1500 × 2000 /
    /// 1000 gives 3000 tiyn, while 333 × 10 / 1000 gives 3, dropping the fraction.
    /// </summary>
    [JsonIgnore]
    public long LineTotalTiyn => QuantityMilli * UnitPriceTiyn / 1000L;
    [JsonIgnore]
    public string QuantityText => $"{Quantity:0.###} {Unit}";
    [JsonIgnore]
    public string TotalText => $"{LineTotalTiyn / 100m:N2} ₸";
    /// <summary>
    /// Modifiers come first, and the comment is appended only when it isn't blank.
    /// </summary>
    [JsonIgnore]
    public string DetailsText => string.Join(" · ", Modifiers.Concat(string.IsNullOrWhiteSpace(Comment) ? [] : [Comment]));
}
