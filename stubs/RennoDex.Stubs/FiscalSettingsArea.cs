// Stands in for the RennoDex API's save of a register's Kost Kassa settings (POST fiscal); the token is kept for the till's client=1 read.
using System.Text.Json;
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

public sealed class FiscalSettingsArea : IStubArea
{
    public void Map(RouteGroupBuilder api, DemoVenue venue) =>
        api.MapPost("fiscal", (HttpContext http, JsonElement body) => venue.SignedIn(http, _ =>
        {
            if (KostKassaArea.Text(body, "action") == "confirm") return FiscalOperationsArea.Confirm(venue, body);
            if (KostKassaArea.Text(body, "action") != "save_settings") return Stub.Error("unknown_action");
            var registerId = KostKassaArea.Text(body, "registerId");
            if (!venue.Registers.Any(register => register.Id == registerId)) return Stub.Error("register_not_found", 404);
            venue.FiscalSettings[registerId] = body.GetProperty("settings").Deserialize<KostKassaSettings>(JsonSerializerOptions.Web)!;
            return Results.Json(new { ok = true });
        }));
}
