/*
 * Menu records keep prices as whole tiyn and derive tenge by dividing by 100, so 12550 tiyn shows
 * as 125.50 ₸ under a culture using a dot; JsonIgnore keeps the derived display properties out of
 * JSON.
 */
using System.Text.Json.Serialization;

namespace RennoDex.Windows.Domain;

public sealed record MenuProduct(
    string Id,
    string Sku,
    string Name,
    string Category,
    string Unit,
    long PriceTiyn,
    bool UseRecipe,
    int? AvailablePortions = null,
    string AvailabilityStatus = "not_checked",
    IReadOnlyList<RecipeShortage>? Shortages = null,
    string Type = "",
    bool StockControlled = false,
    bool StopListed = false)
{
    [JsonIgnore]
    public decimal Price => PriceTiyn / 100m;
    [JsonIgnore]
    public string PriceText => $"{Price:N2} ₸";
    [JsonIgnore]
    public bool IsAvailable =>
        !((UseRecipe || StockControlled) && AvailablePortions.HasValue) || AvailablePortions.GetValueOrDefault() > 0;
    
    [JsonIgnore]
    public string AvailabilityText
    {
        // Untracked items get empty text; tracked items with an unknown count defer the check to
        // payment.
        get
        {
            if (!UseRecipe)
            {
                if (!StockControlled)
                {
                    return "";
                }

                if (AvailablePortions.HasValue)
                {
                    return $"Остаток: {AvailablePortions} {Unit}";
                }

                return "Проверка при оплате";
            }

            if (AvailablePortions.HasValue)
            {
                return $"Доступно: {AvailablePortions} порц.";
            }

            return "Проверка при оплате";
        }
    }
}

public sealed record RecipeShortage(
    string? Name = null,
    long RequiredMilli = 0,
    long AvailableMilli = 0,
    string? Unit = null);

public sealed record ModifierOption(
    string Name,
    long SurchargeTiyn = 0,
    bool Active = true,
    string Ingredient = "",
    int QuantityMilli = 0)
{
    [JsonIgnore]
    public string DisplayText => SurchargeTiyn <= 0 ? Name : $"{Name} +{SurchargeTiyn / 100m:N2} ₸";
}

public sealed record ModifierGroup(
    string? Id,
    string? Name,
    bool Required,
    int Min,
    int Max,
    IReadOnlyList<string> LinkedDishes,
    IReadOnlyList<ModifierOption> Options);
