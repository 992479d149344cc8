// Stands in for the RennoDex API's order payment (mobile action pay_order): checks the amount and the fiscal data, records the sale, queues its receipt for a print agent and marks the order paid.
using System.Text.Json;
using RennoDex.Stubs.Model;
using static RennoDex.Stubs.KostKassaArea;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>The client's sale operation id → the sale it recorded, so a repeated report records nothing new.</summary>
    public Dictionary<string, string> SaleOperations { get; } = [];
}

public static class PaymentsArea
{
    [MobileAction("pay_order")]
    public static IResult PayOrder(DemoVenue venue, StubSession session, JsonElement body)
    {
        var operationId = Text(body, "operationId");
        if (venue.SaleOperations.TryGetValue(operationId, out var saleId)) return Results.Json(new { ok = true, id = saleId });
        var index = venue.Orders.FindIndex(order => order.Id == Text(body, "orderId"));
        if (index < 0) return Stub.Error("order_not_found", 404);
        var order = venue.Orders[index];
        if (order.Status is "paid" or "cancelled") return Stub.Error("order_not_payable", 409);
        var percent = order.IsVip || order.OrderType == "takeaway" ? 0m : venue.DineInServiceChargePercent;
        var total = order.TotalTiyn + (long)Math.Round(order.TotalTiyn * percent / 100m, MidpointRounding.AwayFromZero);
        if (body.GetProperty("amountTiyn").GetInt64() != total) return Stub.Error("payment_amount_mismatch");

        var registerId = Text(body, "registerId");
        var settings = venue.FiscalSettingsFor(registerId);
        var fiscal = body.TryGetProperty("fiscal", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
        var fiscalStatus = fiscal.ValueKind == JsonValueKind.Object ? Text(fiscal, "status") : "not_required";
        if (fiscal.ValueKind != JsonValueKind.Object && (settings.Enabled || !settings.AllowNonFiscal)) return Stub.Error("fiscal_confirmation_required");
        if (fiscal.ValueKind == JsonValueKind.Object)
        {
            if (Text(fiscal, "externalId") != operationId) return Stub.Error("fiscal_external_id_mismatch");
            if (fiscal.GetProperty("amountTiyn").GetInt64() != total) return Stub.Error("fiscal_amount_mismatch");
            if (fiscalStatus == "non_fiscal" && !settings.AllowNonFiscal) return Stub.Error("fiscalization_required");
            if (fiscalStatus != "non_fiscal" && (fiscalStatus is not ("fiscalized" or "fiscalized_offline") || Text(fiscal, "receiptId") == "" || Text(fiscal, "fiscalSign") == ""))
                return Stub.Error("fiscal_confirmation_invalid");
        }

        // Each sale line takes the posting part of the fiscal line mapping with its index.
        var mappings = fiscal.ValueKind == JsonValueKind.Object ? fiscal.GetProperty("lineMappings").EnumerateArray().ToList() : [];
        var lines = order.Lines.Where(line => line.Status == "active").Select((line, i) =>
        {
            var mapping = mappings.FirstOrDefault(item => item.GetProperty("lineIndex").GetInt32() == i);
            return new SaleReceiptLine(i, line.ProductId, line.ProductName, line.Unit, line.QuantityMilli, 0, line.UnitPriceTiyn, line.QuantityMilli * line.UnitPriceTiyn / 1000,
                mapping.ValueKind == JsonValueKind.Object ? mapping.GetProperty("postingPartId").GetInt64() : null,
                mapping.ValueKind == JsonValueKind.Object ? mapping.GetProperty("fiscalQuantityMilli").GetInt64() : 0);
        }).ToList();
        var method = Text(body, "paymentMethod");
        var tendered = method == "cash" && body.TryGetProperty("cashTenderedTiyn", out var cash) ? cash.GetInt64() : 0;
        var terminal = body.TryGetProperty("terminalPayment", out var payment) && payment.ValueKind == JsonValueKind.Object ? payment.Clone() : (JsonElement?)null;
        var sale = new SaleReceipt($"sale-{venue.Sales.Count + 1}", $"{venue.Sales.Count + 1:D6}", "paid", Text(body, "shiftId"), order.LocationId, registerId,
            session.Account.Profile.DisplayName, method, total, 0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), fiscalStatus, lines, terminal,
            fiscal.ValueKind == JsonValueKind.Object
                ? new FiscalReceiptData(fiscalStatus, Text(fiscal, "receiptId"), Text(fiscal, "fiscalSign"), Text(fiscal, "fiscalUrl"), Text(fiscal, "qrData"), fiscal.GetProperty("isOffline").GetBoolean())
                : null,
            tendered, Math.Max(0, tendered - total));
        venue.Sales.Add(sale);
        venue.QueueReceiptJob(order, sale, percent);
        if (fiscal.ValueKind != JsonValueKind.Object) venue.FiscalOperations.Add(new FiscalOperation(operationId, "sale", sale.Id, method, "failed", ErrorCode: "fiscal_receipt_missing"));
        venue.SaleOperations[operationId] = sale.Id;
        venue.Orders[index] = order with { Status = "paid", Version = order.Version + 1 };
        return Results.Json(new { ok = true, id = sale.Id });
    }
}
