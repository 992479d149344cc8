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
    static bool CanEdit(ServiceOrder order) => order.Status is "draft" or "submitted" or "ready";
    static bool CanCancel(ServiceOrder order) => order.Status is "draft" or "submitted" or "ready" or "awaiting_payment";

    [MobileAction("move_order")]
    static IResult Move(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var index) is { } error) return error;
        var order = venue.Orders[index];
        if (!CanEdit(order)) return Stub.Error("order_not_editable", 409);
        var table = venue.Tables.FirstOrDefault(item => item.Id == Text(body, "tableId") && item.LocationId == order.LocationId);
        if (table is null) return Stub.Error("table_not_found", 404);
        // A table is taken while another order on it is still open (not paid or cancelled).
        if (venue.Orders.Any(other => other.Id != order.Id && other.TableId == table.Id && CanCancel(other))) return Stub.Error("table_occupied", 409);
        return Save(venue, index, order with { TableId = table.Id, HallId = table.HallId });
    }

    [MobileAction("transfer_order")]
    static IResult Transfer(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var index) is { } error) return error;
        var order = venue.Orders[index];
        if (!CanEdit(order)) return Stub.Error("order_not_editable", 409);
        var user = venue.PosUsers.FirstOrDefault(item => item.Id == Text(body, "posUserId"));
        if (user is null) return Stub.Error("pos_user_not_found", 404);
        return Save(venue, index, order with { WaiterName = user.Name });
    }

    [MobileAction("mark_order_ready")]
    static IResult MarkReady(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var index) is { } error) return error;
        var order = venue.Orders[index];
        if (order.Status != "submitted") return Stub.Error("order_not_submitted", 409);
        return Save(venue, index, order with { Status = "ready" });
    }

    [MobileAction("cancel_order")]
    static IResult Cancel(DemoVenue venue, JsonElement body)
    {
        if (Find(venue, body, out var index) is { } error) return error;
        var order = venue.Orders[index];
        if (!CanCancel(order)) return Stub.Error("order_not_cancellable", 409);
        var reason = Text(body, "reason").Trim();
        if (reason.Length == 0) return Stub.Error("cancel_reason_required");
        venue.CancelReasons[order.Id] = reason;
        return Save(venue, index, order with { Status = "cancelled" });
    }

    /// <summary>Null when the body's orderId names an order at its expectedVersion, else the error to answer.</summary>
    static IResult? Find(DemoVenue venue, JsonElement body, out int index)
    {
        var id = Text(body, "orderId");
        index = venue.Orders.FindIndex(order => order.Id == id);
        if (index < 0) return Stub.Error("order_not_found", 404);
        var stale = !body.TryGetProperty("expectedVersion", out var version) || version.ValueKind != JsonValueKind.Number || version.GetInt32() != venue.Orders[index].Version;
        return stale ? Stub.Error("order_version_conflict", 409) : null;
    }

    static IResult Save(DemoVenue venue, int index, ServiceOrder changed)
    {
        venue.Orders[index] = changed with { Version = changed.Version + 1 };
        return Results.Json(venue.Orders[index]);
    }
}
