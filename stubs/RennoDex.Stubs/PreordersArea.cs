// Stands in for the RennoDex API's guest QR preorders and guest additions: GET mobile/preorders and the mobile actions answering them.
using System.Text.Json;
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

public sealed class PreordersArea : IStubArea
{
    public void Map(RouteGroupBuilder api, DemoVenue venue) =>
        api.MapGet("mobile/preorders", (HttpContext http, string? locationId) => venue.SignedIn(http, _ => Results.Json(new
        {
            generatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            guestPreorders = venue.GuestPreorders.Where(preorder => string.IsNullOrEmpty(locationId) || preorder.LocationId == locationId).ToList(),
            guestOrderAdditions = venue.GuestOrderAdditions.Where(addition => string.IsNullOrEmpty(locationId) || addition.LocationId == locationId).ToList()
        })));

    static bool Answerable(string status) => status is "submitted" or "needs_confirmation";

    static List<OrderLine> OrderLines(IEnumerable<GuestPreorderLine> lines) =>
        [.. lines.Select(line => new OrderLine(Guid.NewGuid().ToString("N"), line.ProductId, line.ProductName, line.Unit, line.QuantityMilli, line.UnitPriceTiyn,
            line.Comment, OriginalQuantityMilli: line.QuantityMilli, Course: line.Course, Modifiers: line.Modifiers))];

    /// <summary>Makes the preorder a submitted order on its table (found by hall and table name).</summary>
    [MobileAction("accept_guest_preorder")]
    static IResult AcceptPreorder(DemoVenue venue, StubSession session, JsonElement body)
    {
        var index = venue.GuestPreorders.FindIndex(preorder => preorder.Id == KostKassaArea.Text(body, "preorderId"));
        if (index < 0) return Stub.Error("guest_preorder_not_found", 404);
        var preorder = venue.GuestPreorders[index];
        if (!Answerable(preorder.Status)) return Stub.Error("guest_preorder_not_submitted", 409);
        var hall = venue.Halls.First(hall => hall.LocationId == preorder.LocationId && hall.Name == preorder.HallName);
        var table = venue.Tables.First(table => table.HallId == hall.Id && table.Name == preorder.TableName);
        var id = Guid.NewGuid().ToString("N");
        venue.StoreOrder(new ServiceOrder(id, id, venue.NextOrderNumber(), preorder.LocationId, KostKassaArea.Text(body, "registerId"), "", hall.Id, table.Id,
            session.Account.Profile.DisplayName, preorder.Guests, "submitted", preorder.Comment, 0, 0, OrderLines(preorder.Lines), "dine_in"));
        venue.GuestPreorders[index] = preorder with { Status = "accepted", ServiceOrderId = id };
        return Results.Json(new { ok = true, id });
    }

    [MobileAction("reject_guest_preorder")]
    static IResult RejectPreorder(DemoVenue venue, JsonElement body)
    {
        var index = venue.GuestPreorders.FindIndex(preorder => preorder.Id == KostKassaArea.Text(body, "preorderId"));
        if (index < 0) return Stub.Error("guest_preorder_not_found", 404);
        if (!Answerable(venue.GuestPreorders[index].Status)) return Stub.Error("guest_preorder_not_submitted", 409);
        venue.GuestPreorders[index] = venue.GuestPreorders[index] with { Status = "rejected", RejectionReason = KostKassaArea.Text(body, "reason") };
        return Results.Json(new { ok = true });
    }

    /// <summary>Appends the addition's lines to its order, which gets a new version and total.</summary>
    [MobileAction("accept_guest_order_addition")]
    static IResult AcceptAddition(DemoVenue venue, JsonElement body)
    {
        var index = venue.GuestOrderAdditions.FindIndex(addition => addition.Id == KostKassaArea.Text(body, "additionId"));
        if (index < 0) return Stub.Error("guest_order_addition_not_found", 404);
        var addition = venue.GuestOrderAdditions[index];
        if (!Answerable(addition.Status)) return Stub.Error("guest_order_addition_not_submitted", 409);
        var orderIndex = venue.Orders.FindIndex(order => order.Id == addition.OrderId);
        if (orderIndex < 0) return Stub.Error("order_not_found", 404);
        var order = venue.Orders[orderIndex];
        if (!DemoVenue.IsEditable(order)) return Stub.Error("order_not_editable", 409);
        venue.StoreOrder(order with { Lines = [.. order.Lines, .. OrderLines(addition.Lines)] });
        venue.GuestOrderAdditions[index] = addition with { Status = "accepted" };
        return Results.Json(new { ok = true, id = order.Id });
    }

    [MobileAction("reject_guest_order_addition")]
    static IResult RejectAddition(DemoVenue venue, JsonElement body)
    {
        var index = venue.GuestOrderAdditions.FindIndex(addition => addition.Id == KostKassaArea.Text(body, "additionId"));
        if (index < 0) return Stub.Error("guest_order_addition_not_found", 404);
        if (!Answerable(venue.GuestOrderAdditions[index].Status)) return Stub.Error("guest_order_addition_not_submitted", 409);
        venue.GuestOrderAdditions[index] = venue.GuestOrderAdditions[index] with { Status = "rejected" };
        return Results.Json(new { ok = true });
    }
}
