// Stands in for the RennoDex API's cash shifts (GET and POST cash): a register's shift, its cash in and out, and its totals.
using System.Text.Json;
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

/// <summary>One register's shift; times in Unix milliseconds, amounts in tiyn.</summary>
public sealed class CashShift(string id, string registerId, long openedAt)
{
    public string Id { get; } = id;
    public string RegisterId { get; } = registerId;
    public long OpenedAt { get; } = openedAt;
    public long? ClosedAt { get; set; }
    public List<(string Kind, long AmountTiyn)> CashEvents { get; } = [];
}

public sealed partial class DemoVenue
{
    public List<CashShift> CashShifts { get; } = [];

    /// <summary>Call under <see cref="Gate"/>.</summary>
    public CashShift? OpenShift(string registerId) => CashShifts.FirstOrDefault(shift => shift.RegisterId == registerId && shift.ClosedAt is null);
}

public sealed class CashArea : IStubArea
{
    public void Map(RouteGroupBuilder api, DemoVenue venue)
    {
        api.MapGet("cash", (HttpContext http, string registerId) => venue.SignedIn(http, _ => Report(venue, venue.OpenShift(registerId))));
        api.MapPost("cash", (HttpContext http, JsonElement body) => venue.SignedIn(http, _ =>
        {
            var (registerId, action) = (KostKassaArea.Text(body, "registerId"), KostKassaArea.Text(body, "action"));
            var shift = venue.OpenShift(registerId);
            if (action == "open_shift")
            {
                if (shift is not null) return Stub.Error("open_shift_exists", 409);
                shift = new(Guid.NewGuid().ToString(), registerId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                venue.CashShifts.Add(shift);
                return Report(venue, shift);
            }
            if (shift is null) return Results.Json(new { error = "shift_not_open", message = "На этой кассе нет открытой смены" }, statusCode: 409);
            if (action == "close_shift") shift.ClosedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            else if (action is "cash_in" or "cash_out") shift.CashEvents.Add((action, body.GetProperty("amountTiyn").GetInt64()));
            else return Stub.Error("unknown_action");
            return Report(venue, shift);
        }));
    }

    /// <summary>The shift and its summary in tiyn as CashShiftSummary.FromResponse reads it; sales of the register completed
    /// while the shift is open, each counted net of what its lines have had refunded.</summary>
    static IResult Report(DemoVenue venue, CashShift? shift)
    {
        var sales = shift is null ? [] : venue.Sales.Where(sale => sale.RegisterId == shift.RegisterId && sale.CompletedAt >= shift.OpenedAt && sale.CompletedAt <= (shift.ClosedAt ?? long.MaxValue)).ToList();
        long Net(params string[] methods) => sales.Where(sale => methods.Contains(sale.PaymentMethod)).Sum(sale => sale.TotalTiyn - Refunded(sale));
        long Events(string kind) => shift?.CashEvents.Where(item => item.Kind == kind).Sum(item => item.AmountTiyn) ?? 0;
        var cash = Net("cash");
        return Results.Json(new
        {
            shift = shift is null ? null : new { id = shift.Id, status = shift.ClosedAt is null ? "open" : "closed", openedAt = shift.OpenedAt, closedAt = shift.ClosedAt },
            summary = new
            {
                salesTiyn = sales.Sum(sale => sale.TotalTiyn),
                returnsTiyn = sales.Sum(Refunded),
                salesCount = sales.Count,
                cashTiyn = cash,
                bankCardTiyn = Net("card", "bank_card"),
                kaspiQrTiyn = Net("kaspi_qr"),
                kaspiPosTiyn = Net("kaspi_pos"),
                cashInTiyn = Events("cash_in"),
                cashOutTiyn = Events("cash_out"),
                expectedCashTiyn = cash + Events("cash_in") - Events("cash_out")
            }
        });
    }

    /// <summary>The refunded quantities' share of the lines, scaled to the sale's total (so discounts carry over).</summary>
    static long Refunded(SaleReceipt sale)
    {
        var lines = sale.Lines.Sum(line => line.AmountTiyn);
        var refunded = sale.Lines.Where(line => line.QuantityMilli > 0).Sum(line => (decimal)line.AmountTiyn * line.RefundedMilli / line.QuantityMilli);
        return lines == 0 ? 0 : (long)decimal.Round(refunded * sale.TotalTiyn / lines, MidpointRounding.AwayFromZero);
    }
}
