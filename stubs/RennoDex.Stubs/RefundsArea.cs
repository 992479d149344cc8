// Stands in for the RennoDex API's sale refunds (POST sales, action refund): checks the quantities and the fiscal return, then records the refunded quantities.
using System.Text.Json;
using static RennoDex.Stubs.KostKassaArea;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>Refund operation ids already recorded, so a report sent again refunds nothing twice.</summary>
    public HashSet<string> RefundOperations { get; } = [];
}

public sealed class RefundsArea : IStubArea
{
    public void Map(RouteGroupBuilder api, DemoVenue venue) =>
        api.MapPost("sales", (HttpContext http, JsonElement body) => venue.SignedIn(http, _ =>
        {
            if (Text(body, "action") != "refund") return Stub.Error("unknown_action");
            var operationId = Text(body, "operationId");
            if (venue.RefundOperations.Contains(operationId)) return Results.Json(new { ok = true });
            var index = venue.Sales.FindIndex(sale => sale.Id == Text(body, "saleId"));
            if (index < 0) return Stub.Error("sale_not_found", 404);
            var sale = venue.Sales[index];
            var refunded = body.GetProperty("lines").EnumerateArray().ToDictionary(line => line.GetProperty("index").GetInt32(), line => line.GetProperty("quantityMilli").GetInt32());
            if (refunded.Any(pair => sale.Lines.FirstOrDefault(line => line.Index == pair.Key) is not { } line || pair.Value <= 0 || pair.Value > line.QuantityMilli - line.RefundedMilli))
                return Stub.Error("refund_quantity_invalid");
            if (sale.Fiscal is { Status: "fiscalized" or "fiscalized_offline" })
            {
                var fiscal = body.GetProperty("fiscalReturn");
                if (fiscal.ValueKind != JsonValueKind.Object || Text(fiscal, "receiptId") == "" || Text(fiscal, "fiscalSign") == "" || Text(fiscal, "originalFiscalSign") != sale.Fiscal.FiscalSign)
                    return Stub.Error("fiscal_return_confirmation_invalid");
                // A whole return (the first refund, of everything) carries no items; any other carries the posting part of each refunded line.
                var whole = sale.Lines.All(line => line.RefundedMilli == 0 && refunded.GetValueOrDefault(line.Index) == line.QuantityMilli);
                var items = fiscal.GetProperty("returnedItems").EnumerateArray().Select(item => (item.GetProperty("lineIndex").GetInt32(), item.GetProperty("postingPartId").GetInt64())).ToHashSet();
                if (!whole && !items.SetEquals(sale.Lines.Where(line => refunded.ContainsKey(line.Index)).Select(line => (line.Index, line.PostingPartId ?? 0))))
                    return Stub.Error("fiscal_return_items_mismatch");
            }
            var lines = sale.Lines.Select(line => line with { RefundedMilli = line.RefundedMilli + refunded.GetValueOrDefault(line.Index) }).ToList();
            venue.Sales[index] = sale with { Lines = lines, Status = lines.All(line => line.RefundedMilli >= line.QuantityMilli) ? "refunded" : "partially_refunded" };
            venue.RefundOperations.Add(operationId);
            return Results.Json(new { ok = true });
        }));
}
