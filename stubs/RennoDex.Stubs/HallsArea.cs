// Stands in for the RennoDex API's management actions (POST management) that add halls and tables to a location.
using System.Text.Json;
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>Call under <see cref="Gate"/>.</summary>
    public IResult CreateHall(JsonElement body)
    {
        var locationId = KostKassaArea.Text(body, "locationId");
        var name = KostKassaArea.Text(body, "name").Trim();
        if (Locations.All(location => location.Id != locationId)) return Stub.Error("location_not_found", 404);
        if (name.Length == 0) return Stub.Error("name_required");
        var hall = new Hall($"hall-{Halls.Count + 1}", locationId, name, Halls.Count(item => item.LocationId == locationId));
        Halls.Add(hall);
        return Results.Json(hall);
    }

    /// <summary>Call under <see cref="Gate"/>.</summary>
    public IResult CreateTable(JsonElement body)
    {
        var locationId = KostKassaArea.Text(body, "locationId");
        var hall = Halls.FirstOrDefault(item => item.Id == KostKassaArea.Text(body, "hallId") && item.LocationId == locationId);
        var name = KostKassaArea.Text(body, "name").Trim();
        var seats = body.TryGetProperty("seats", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt32() : 0;
        if (hall is null) return Stub.Error("hall_not_found", 404);
        if (name.Length == 0) return Stub.Error("name_required");
        if (seats < 1) return Stub.Error("seats_invalid");
        var table = new DiningTable($"t-{Tables.Count + 1}", locationId, hall.Id, name, seats);
        Tables.Add(table);
        return Results.Json(table);
    }
}

public sealed class HallsArea : IStubArea
{
    public void Map(RouteGroupBuilder api, DemoVenue venue) =>
        api.MapPost("management", (HttpContext http, JsonElement body) => venue.SignedIn(http, session =>
            !session.Account.Profile.Permissions.Contains("halls.manage") ? Stub.Error("operation_forbidden", 403)
            : KostKassaArea.Text(body, "action") switch
            {
                "create_hall" => venue.CreateHall(body),
                "create_table" => venue.CreateTable(body),
                _ => Stub.Error("unknown_action")
            }));
}
