// Stands in for the RennoDex API's fiscal settings of each register (GET fiscal); the demo register points at the Kost Kassa stand-in.
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>Per register id; a register without an entry has Kost Kassa off.</summary>
    public Dictionary<string, KostKassaSettings> FiscalSettings { get; } = [];

    /// <summary>Call under <see cref="Gate"/>.</summary>
    public KostKassaSettings FiscalSettingsFor(string registerId) =>
        FiscalSettings.TryGetValue(registerId, out var settings) ? settings
        : registerId == "reg-1" ? new(BaseUrl: HttpsBaseUrl, CashboxId: KostKassaCashbox.DemoCashboxId.ToString(), Token: KostKassaCashbox.DemoToken, Enabled: true)
        : new();
}

public sealed class FiscalArea : IStubArea
{
    public void Map(RouteGroupBuilder api, DemoVenue venue) =>
        api.MapGet("fiscal", (HttpContext http, string registerId, int? client) => venue.SignedIn(http, _ =>
        {
            var settings = venue.FiscalSettingsFor(registerId);
            // The token is handed back only to the till's own read (client=1).
            return Results.Json(new { ok = true, result = client == 1 ? settings : settings with { Token = "" } });
        }));
}
