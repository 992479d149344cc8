// Stands in for the Kost Kassa V1 cloud fiscal service (HTTPS, /api/v1/): token and cashbox checks, and the shift state.
// Each fiscal method is added with KostKassaArea.Method; its handler runs under the venue's lock once the token and cashbox are accepted.
using System.Text.Json;

namespace RennoDex.Stubs;

/// <summary>The one cashbox the stand-in serves.</summary>
public sealed class KostKassaCashbox
{
    public const string DemoToken = "kk-demo-token";
    public const int DemoCashboxId = 1;
    public string Token { get; set; } = DemoToken;
    public int CashboxId { get; set; } = DemoCashboxId;
    public bool ShiftOpen { get; set; }
}

public sealed partial class DemoVenue
{
    public KostKassaCashbox KostKassa { get; } = new();
}

public sealed class KostKassaArea : IHttpsStubArea
{
    public void Map(IEndpointRouteBuilder root, DemoVenue venue) =>
        Method(root, venue, "getStateShift", (kassa, _) => Result(new { shift = new { is_open = kassa.ShiftOpen } }));

    /// <summary>Maps POST /api/v1/{name}; a wrong token or cashbox is answered with Kost Kassa's errors array.</summary>
    public static void Method(IEndpointRouteBuilder root, DemoVenue venue, string name, Func<KostKassaCashbox, JsonElement, IResult> handler) =>
        root.MapPost("api/v1/" + name, (JsonElement body) =>
        {
            lock (venue.Gate)
            {
                var kassa = venue.KostKassa;
                if (Text(body, "token") != kassa.Token) return Errors(401, "Неверный токен");
                if (!body.TryGetProperty("cashboxId", out var cashbox) || cashbox.ValueKind != JsonValueKind.Number || cashbox.GetInt32() != kassa.CashboxId)
                    return Errors(404, "Касса не найдена");
                return handler(kassa, body);
            }
        });

    public static IResult Result(object result) => Results.Json(new { status = true, result });
    public static IResult Errors(int status, string message) => Results.Json(new { status = false, result = new { errors = new[] { new { message } } } }, statusCode: status);
    public static string Text(JsonElement body, string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
}
