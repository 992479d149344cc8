// Stands in for Kost Kassa V1's cash movements and shift closing (addPayCashbox, withdrawPayCashbox, closeShift).
using System.Text.Json;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>The cashbox's cash in (positive) and out (negative), in tenge as sent in sum_cash.</summary>
    public List<decimal> KostKassaCashMovements { get; } = [];
}

public sealed class KostKassaCashArea : IHttpsStubArea
{
    public void Map(IEndpointRouteBuilder root, DemoVenue venue)
    {
        KostKassaArea.Method(root, venue, "addPayCashbox", (kassa, body) => Move(venue, kassa, body, 1));
        KostKassaArea.Method(root, venue, "withdrawPayCashbox", (kassa, body) => Move(venue, kassa, body, -1));
        KostKassaArea.Method(root, venue, "closeShift", (kassa, _) =>
        {
            kassa.ShiftOpen = false;
            return KostKassaArea.Result(new { shift = new { is_open = false } });
        });
    }

    /// <summary>A movement opens the fiscal shift if it is closed.</summary>
    static IResult Move(DemoVenue venue, KostKassaCashbox kassa, JsonElement body, int sign)
    {
        if (!body.TryGetProperty("sum_cash", out var sum) || sum.ValueKind != JsonValueKind.Number || sum.GetDecimal() <= 0)
            return KostKassaArea.Errors(400, "Некорректная сумма");
        kassa.ShiftOpen = true;
        venue.KostKassaCashMovements.Add(sign * sum.GetDecimal());
        return KostKassaArea.Result(new { shift = new { is_open = true } });
    }
}
