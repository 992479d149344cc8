// Stands in for the RennoDex API's print agent: registering a workstation as its location's agent (POST printing), the kitchen tickets and sale receipts queued for it, and its job feed (print-agent/poll, print-agent/complete).
using System.Security.Cryptography;
using System.Text.Json;
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

public sealed record PrintAgent(string Id, string LocationId, string Name, string Token);
public sealed record PrintPrinter(string Id, string Name, string QueueName, int PaperWidthMm, int Copies);
public sealed record PrintLine(string Id, string ProductId, string ProductName, long QuantityMilli, IReadOnlyList<string> Modifiers, string Comment, int Course, string Workshop, string Unit, long UnitPriceTiyn, long LineTotalTiyn);
public sealed record PrintPayload(string OrderId, string Number, string TableId, string TableName, string WaiterName, int Guests, string Comment, string Workshop, string EventType, string Reason, long CreatedAt, IReadOnlyList<PrintLine> Lines, string OrderType, object? Receipt = null);
/// <summary>Status: pending, leased (to the agent holding LeaseToken), printed or failed.</summary>
public sealed record PrintJob(string Id, string LocationId, string LeaseToken, string Title, string EventType, int Attempt, PrintPayload Payload, PrintPrinter Printer, string Status = "pending", string Error = "");

public sealed partial class DemoVenue
{
    public List<PrintAgent> PrintAgents { get; } = [];
    public PrintPrinter KitchenPrinter { get; set; } = new("pr-kitchen", "Кухня", "Kitchen", 80, 1);
    public PrintPrinter ReceiptPrinter { get; set; } = new("pr-receipt", "Чеки", "Receipt", 80, 1);
    public List<PrintJob> PrintJobs { get; } = [];

    /// <summary>Call under <see cref="Gate"/> once an order, or its added or cancelled lines, goes to the kitchen: while a print agent
    /// serves the order's location, a kitchen ticket for those lines is queued on the kitchen printer.</summary>
    public void QueueKitchenJob(ServiceOrder order, string eventType, string reason = "")
    {
        if (!PrintAgents.Any(agent => agent.LocationId == order.LocationId)) return;
        var lines = order.Lines.Select(line => new PrintLine(line.Id, line.ProductId, line.ProductName, line.QuantityMilli, line.Modifiers ?? [], line.Comment, line.Course, "", line.Unit, line.UnitPriceTiyn, line.QuantityMilli * line.UnitPriceTiyn / 1000)).ToArray();
        var payload = new PrintPayload(order.Id, order.Number, order.TableId, Tables.FirstOrDefault(table => table.Id == order.TableId)?.Name ?? "", order.WaiterName, order.Guests, order.Comment, "",
            eventType, reason, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lines, order.OrderType);
        PrintJobs.Add(new(Guid.NewGuid().ToString(), order.LocationId, "", "Заказ " + order.Number, eventType, 0, payload, KitchenPrinter));
    }

    /// <summary>Call under <see cref="Gate"/> once an order's sale is recorded: while a print agent serves its location, the sale's receipt
    /// (the lines, the order's discount and service charge) is queued on the receipt printer.</summary>
    public void QueueReceiptJob(ServiceOrder order, SaleReceipt sale, decimal serviceChargePercent)
    {
        if (!PrintAgents.Any(agent => agent.LocationId == sale.LocationId)) return;
        var subtotal = sale.Lines.Sum(line => line.AmountTiyn);
        var receipt = new
        {
            SaleId = sale.Id, sale.ReceiptNumber, OrganizationName = Locations.FirstOrDefault(location => location.Id == sale.LocationId)?.Name ?? "", sale.Cashier, sale.CompletedAt,
            sale.PaymentMethod, SubtotalTiyn = subtotal, DiscountTiyn = Math.Max(0, subtotal - order.TotalTiyn), sale.TotalTiyn, sale.FiscalStatus, Fiscal = sale.Fiscal ?? new(),
            Lines = sale.Lines.Select(line => new { line.ProductName, line.Unit, line.QuantityMilli, line.UnitPriceTiyn, LineTotalTiyn = line.AmountTiyn, line.ProductId }),
            order.OrderType, ServiceChargePercent = serviceChargePercent, ServiceChargeTiyn = sale.TotalTiyn - order.TotalTiyn, sale.CashTenderedTiyn, sale.CashChangeTiyn, order.IsVip
        };
        var payload = new PrintPayload(order.Id, order.Number, order.TableId, Tables.FirstOrDefault(table => table.Id == order.TableId)?.Name ?? "", order.WaiterName, order.Guests, order.Comment, "",
            "receipt", "", sale.CompletedAt, [], order.OrderType, receipt);
        PrintJobs.Add(new(Guid.NewGuid().ToString(), sale.LocationId, "", "Чек " + sale.ReceiptNumber, "receipt", 0, payload, ReceiptPrinter));
    }
}

public sealed class PrintingArea : IStubArea
{
    public void Map(RouteGroupBuilder api, DemoVenue venue)
    {
        // Registering again under the same name replaces the agent's token.
        api.MapPost("printing", (HttpContext http, JsonElement body) => venue.SignedIn(http, _ =>
        {
            if (KostKassaArea.Text(body, "action") != "register_agent") return Stub.Error("unknown_action");
            var locationId = KostKassaArea.Text(body, "locationId");
            var name = KostKassaArea.Text(body, "name");
            if (!venue.Locations.Any(location => location.Id == locationId)) return Stub.Error("location_not_found", 404);
            if (name.Length == 0) return Stub.Error("agent_name_required");
            venue.PrintAgents.RemoveAll(agent => agent.LocationId == locationId && agent.Name == name);
            var registered = new PrintAgent("agent-" + Guid.NewGuid().ToString("N")[..8], locationId, name, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
            venue.PrintAgents.Add(registered);
            return Results.Json(new { ok = true, agent = new { registered.Id, registered.Name, registered.LocationId }, token = registered.Token });
        }));
        api.MapPost("print-agent/poll", (HttpContext http, JsonElement body) => AsAgent(venue, http, agent =>
        {
            var queues = body.TryGetProperty("queues", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().Select(queue => queue.GetString()).ToHashSet(StringComparer.OrdinalIgnoreCase) : [];
            var leased = new List<PrintJob>();
            for (var index = 0; index < venue.PrintJobs.Count; index++)
                if (venue.PrintJobs[index] is { Status: "pending" } job && job.LocationId == agent.LocationId && queues.Contains(job.Printer.QueueName))
                    leased.Add(venue.PrintJobs[index] = job with { Status = "leased", LeaseToken = Guid.NewGuid().ToString("N"), Attempt = job.Attempt + 1 });
            return Results.Json(new { ok = true, agent_id = agent.Id, jobs = leased, server_time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        }));
        api.MapPost("print-agent/complete", (HttpContext http, JsonElement body) => AsAgent(venue, http, agent =>
        {
            var index = venue.PrintJobs.FindIndex(job => job.Id == KostKassaArea.Text(body, "job_id") && job.LocationId == agent.LocationId);
            if (index < 0) return Stub.Error("print_job_not_found", 404);
            var job = venue.PrintJobs[index];
            if (job.Status != "leased" || job.LeaseToken != KostKassaArea.Text(body, "lease_token")) return Stub.Error("print_job_lease_mismatch", 409);
            venue.PrintJobs[index] = job with { Status = KostKassaArea.Text(body, "status") == "printed" ? "printed" : "failed", Error = KostKassaArea.Text(body, "error") };
            return Results.Json(new { ok = true });
        }));
    }

    /// <summary>Runs the handler under the venue's lock for the agent whose token the request carries, or answers 401.</summary>
    static IResult AsAgent(DemoVenue venue, HttpContext http, Func<PrintAgent, IResult> handler)
    {
        lock (venue.Gate)
            return venue.PrintAgents.FirstOrDefault(agent => agent.Token == http.Request.Headers["X-Bravozo-Print-Agent"].ToString()) is { } found
                ? handler(found) : Stub.Error("print_agent_unauthorized", 401);
    }
}
