// Stands in for the RennoDex API's order document actions (mobile actions move_order, transfer_order, mark_order_ready, cancel_order).
using System.Text.Json;
using RennoDex.Stubs.Model;
using static RennoDex.Stubs.KostKassaArea;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>Why each cancelled order was cancelled, by order id.</summary>
    public Dictionary<string, string> CancelReasons { get; } = [];
}

/// <summary>Each action names the order and the version the till last saw; the status rules are those of the app's ServiceOrder.</summary>
public static class OrderDocumentsArea
{
    static bool CanCancel(ServiceOrder order) => order.Status is "draft" or "submitted" or "ready" or "awaiting_payment";

    [MobileAction("move_order")]
    static IResult Move(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var order) is { } error) return error;
        if (!DemoVenue.IsEditable(order)) return Stub.Error("order_not_editable", 409);
        var table = venue.Tables.FirstOrDefault(item => item.Id == Text(body, "tableId") && item.LocationId == order.LocationId);
        if (table is null) return Stub.Error("table_not_found", 404);
        if (venue.TableOccupied(table.Id, order.Id)) return Stub.Error("table_occupied", 409);
        return Save(venue, order with { TableId = table.Id, HallId = table.HallId });
    }

    [MobileAction("transfer_order")]
    static IResult Transfer(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var order) is { } error) return error;
        if (!DemoVenue.IsEditable(order)) return Stub.Error("order_not_editable", 409);
        var user = venue.PosUsers.FirstOrDefault(item => item.Id == Text(body, "posUserId"));
        if (user is null) return Stub.Error("pos_user_not_found", 404);
        return Save(venue, order with { WaiterName = user.Name });
    }

    [MobileAction("mark_order_ready")]
    static IResult MarkReady(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var order) is { } error) return error;
        if (order.Status != "submitted") return Stub.Error("order_not_submitted", 409);
        return Save(venue, order with { Status = "ready" });
    }

    [MobileAction("cancel_order")]
    static IResult Cancel(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var order) is { } error) return error;
        if (!CanCancel(order)) return Stub.Error("order_not_cancellable", 409);
        var reason = Text(body, "reason").Trim();
        if (reason.Length == 0) return Stub.Error("cancel_reason_required");
        venue.CancelReasons[order.Id] = reason;
        return Save(venue, order with { Status = "cancelled" });
    }

    /// <summary>Null when the body's orderId names an order at its expectedVersion, which every action must send; else the error to answer.</summary>
    static IResult? Find(DemoVenue venue, JsonElement body, out ServiceOrder order) =>
        venue.FindOrder(body, "orderId", out order)
        ?? (body.TryGetProperty("expectedVersion", out var version) && version.ValueKind == JsonValueKind.Number ? null : Stub.Error("order_version_conflict", 409));

    static IResult Save(DemoVenue venue, ServiceOrder changed) => Results.Json(venue.StoreOrder(changed));
}
