// Stands in for the RennoDex API's order actions: saving a cart as an order, sending it to the kitchen, appending, the VIP mark and line cancels.
using System.Text.Json;
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    int _lastOrderNumber;

    public static bool IsActive(ServiceOrder order) => order.Status is not ("paid" or "cancelled");
    public static bool IsEditable(ServiceOrder order) => order.Status is "draft" or "submitted" or "ready";

    /// <summary>Call under <see cref="Gate"/>. The next order number: 1, 2, …</summary>
    public string NextOrderNumber() => (++_lastOrderNumber).ToString();

    /// <summary>Call under <see cref="Gate"/>. Whether another active order holds the table.</summary>
    public bool TableOccupied(string tableId, string exceptOrderId = "") => Orders.Any(o => o.TableId == tableId && o.Id != exceptOrderId && IsActive(o));

    /// <summary>Call under <see cref="Gate"/>. The order whose id is the body's <paramref name="idProperty"/>, checked against the body's
    /// expectedVersion when it has one; else null and the error to answer (order_not_found, order_version_conflict).</summary>
    public IResult? FindOrder(JsonElement body, string idProperty, out ServiceOrder order)
    {
        order = Orders.FirstOrDefault(o => o.Id == KostKassaArea.Text(body, idProperty))!;
        if (order is null) return Stub.Error("order_not_found", 404);
        return body.TryGetProperty("expectedVersion", out var version) && version.ValueKind == JsonValueKind.Number && version.GetInt32() != order.Version
            ? Stub.Error("order_version_conflict", 409) : null;
    }

    /// <summary>Call under <see cref="Gate"/>. Stores the order (new or changed) with the next version and the total of its active lines
    /// (less <see cref="DiscountPercent"/> for an order with the discount), and marks every table occupied or free by its active orders.</summary>
    public ServiceOrder StoreOrder(ServiceOrder order)
    {
        var total = order.Lines.Where(l => l.Status == "active").Sum(l => l.QuantityMilli * l.UnitPriceTiyn / 1000);
        order = order with { Version = order.Version + 1, TotalTiyn = total - (order.IsDiscount ? (long)Math.Round(total * DiscountPercent / 100m, MidpointRounding.AwayFromZero) : 0) };
        var index = Orders.FindIndex(o => o.Id == order.Id);
        if (index < 0) Orders.Add(order);
        else Orders[index] = order;
        for (var i = 0; i < Tables.Count; i++)
            Tables[i] = Tables[i] with { Status = TableOccupied(Tables[i].Id) ? "occupied" : "free" };
        return order;
    }

    /// <summary>Call under <see cref="Gate"/>. A new line priced from the menu: the product's price plus the surcharges of the named options of
    /// the modifier groups linked to it (by id or name); null for an unknown product or option.</summary>
    public OrderLine? PriceLine(string productId, IReadOnlyList<string> optionNames, int quantityMilli, string comment)
    {
        var product = Menu.FirstOrDefault(p => p.Id == productId);
        if (product is null) return null;
        var options = ModifierGroups.Where(g => g.LinkedDishes.Contains(product.Id) || g.LinkedDishes.Contains(product.Name)).SelectMany(g => g.Options).Where(o => o.Active).ToList();
        var chosen = optionNames.Select(name => options.FirstOrDefault(o => o.Name == name)).ToList();
        if (chosen.Any(o => o is null)) return null;
        return new(Guid.NewGuid().ToString("N"), product.Id, product.Name, product.Unit, quantityMilli, product.PriceTiyn + chosen.Sum(o => o!.SurchargeTiyn), comment,
            OriginalQuantityMilli: quantityMilli, StopListed: product.StopListed, StopListConfirmed: product.StopListed, Modifiers: optionNames);
    }
}

public static class OrdersArea
{
    [MobileAction("save_order_draft")]
    static IResult SaveDraft(DemoVenue venue, StubSession session, JsonElement body) => Save(venue, session, body, create: true);

    [MobileAction("commit_order")]
    static IResult Commit(DemoVenue venue, StubSession session, JsonElement body) => Save(venue, session, body, create: true);

    [MobileAction("append_order")]
    static IResult Append(DemoVenue venue, StubSession session, JsonElement body) => Save(venue, session, body, create: false);

    /// <summary>Adds the body's items (quantity in thousandths, the options' names in optionName, ", "-separated) as unsent lines to the
    /// order clientOrderId, or creates that order as a draft when it is new and <paramref name="create"/> allows. The body's guests and
    /// isVip replace the order's; isDiscount gives it the venue's discount, which it then keeps; a new order keeps the pickup details.</summary>
    static IResult Save(DemoVenue venue, StubSession session, JsonElement body, bool create)
    {
        var lines = new List<OrderLine>();
        foreach (var item in body.GetProperty("items").EnumerateArray())
        {
            var names = KostKassaArea.Text(item, "optionName").Split(", ", StringSplitOptions.RemoveEmptyEntries);
            var line = venue.PriceLine(KostKassaArea.Text(item, "productId"), names, item.GetProperty("quantity").GetInt32(), KostKassaArea.Text(item, "comment"));
            if (line is null) return Stub.Error("menu_item_not_found", 404);
            lines.Add(line);
        }
        var id = KostKassaArea.Text(body, "clientOrderId");
        var (guests, vip, discount) = (body.GetProperty("guests").GetInt32(), body.GetProperty("isVip").GetBoolean(), body.GetProperty("isDiscount").GetBoolean());
        if (!create || venue.Orders.Any(o => o.Id == id))
        {
            if (venue.FindOrder(body, "clientOrderId", out var order) is { } error) return error;
            if (!DemoVenue.IsEditable(order)) return Stub.Error("order_not_editable", 409);
            var kept = order with { Guests = guests, IsVip = vip, IsDiscount = order.IsDiscount || discount };
            return Results.Json(lines.Count == 0 && kept == order ? order : venue.StoreOrder(kept with { Lines = [.. order.Lines, .. lines] }));
        }
        var takeaway = KostKassaArea.Text(body, "orderType") == "takeaway";
        var table = venue.Tables.FirstOrDefault(t => t.Id == KostKassaArea.Text(body, "tableId"));
        if (!takeaway && table is null) return Stub.Error("table_not_found", 404);
        if (!takeaway && venue.TableOccupied(table!.Id)) return Stub.Error("table_occupied", 409);
        return Results.Json(venue.StoreOrder(new(id, id, venue.NextOrderNumber(), venue.Locations[0].Id, venue.Registers[0].Id, "", takeaway ? "" : table!.HallId,
            takeaway ? "" : table!.Id, session.Account.Profile.DisplayName, guests, "draft", KostKassaArea.Text(body, "pickupComment"), 0, 0, lines, takeaway ? "takeaway" : "dine_in", vip, discount,
            KostKassaArea.Text(body, "pickupName"), KostKassaArea.Text(body, "pickupPhone"), KostKassaArea.Text(body, "requestedPickupTime"), KostKassaArea.Text(body, "customerSupportComment"))));
    }

    /// <summary>Sends every unsent active line to the kitchen in full and marks the order submitted; an order with nothing to send
    /// (other than a draft) stays as it is.</summary>
    [MobileAction("confirm_order")]
    static IResult Confirm(DemoVenue venue, JsonElement body)
    {
        if (venue.FindOrder(body, "orderId", out var order) is { } error) return error;
        if (!DemoVenue.IsEditable(order)) return Stub.Error("order_not_editable", 409);
        var unsent = order.Lines.Where(l => l.Status == "active" && l.SentQuantityMilli < l.QuantityMilli).Select(l => l with { QuantityMilli = l.QuantityMilli - l.SentQuantityMilli }).ToArray();
        if (order.Status != "draft" && unsent.Length == 0) return Results.Json(order);
        venue.QueueKitchenJob(order with { Lines = unsent }, order.Lines.Any(l => l.SentQuantityMilli > 0) ? "added" : "submitted");
        return Results.Json(venue.StoreOrder(order with { Status = "submitted", Lines = [.. order.Lines.Select(l => l.Status == "active" ? l with { SentQuantityMilli = l.QuantityMilli } : l)] }));
    }

    [MobileAction("transition_order")]
    static IResult Transition(DemoVenue venue, JsonElement body) => Confirm(venue, body);

    [MobileAction("set_order_vip")]
    static IResult SetVip(DemoVenue venue, JsonElement body)
    {
        if (venue.FindOrder(body, "orderId", out var order) is { } error) return error;
        if (!DemoVenue.IsActive(order)) return Stub.Error("order_not_editable", 409);
        return Results.Json(venue.StoreOrder(order with { IsVip = body.GetProperty("isVip").GetBoolean() }));
    }

    [MobileAction("cancel_order_line")]
    static IResult CancelLine(DemoVenue venue, JsonElement body)
    {
        if (venue.FindOrder(body, "orderId", out var order) is { } error) return error;
        if (!DemoVenue.IsEditable(order)) return Stub.Error("order_not_editable", 409);
        var lineId = KostKassaArea.Text(body, "lineId");
        if (order.Lines.FirstOrDefault(l => l.Id == lineId && l.Status == "active") is not { } line) return Stub.Error("order_line_not_found", 404);
        if (line.SentQuantityMilli > 0) venue.QueueKitchenJob(order with { Lines = [line with { QuantityMilli = line.SentQuantityMilli }] }, "cancelled");
        return Results.Json(venue.StoreOrder(order with { Lines = [.. order.Lines.Select(l => l.Id == lineId ? l with { Status = "cancelled", CancelledQuantityMilli = l.QuantityMilli } : l)] }));
    }
}
