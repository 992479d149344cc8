using RennoDex.Stubs;
using RennoDex.Windows.Domain;
using RennoDex.Windows.ViewModels;
using StubOrder = RennoDex.Stubs.Model.ServiceOrder;

namespace RennoDex.Windows.Tests;

public class CashTests : StubTest
{
    [Fact]
    public async Task ShiftWithCashInAndACashSaleIsReportedClosedAndOpensOnlyOnce()
    {
        using var viewModel = await SignedInAsync();
        // Before the shift opens the cashbox does not move.
        viewModel.CashAmount = "500";
        await viewModel.CashEventAsync("cash_in");
        await viewModel.OpenShiftAsync();
        Assert.StartsWith("Смена открыта", viewModel.ShiftStatus);

        viewModel.CashAmount = "0";
        await viewModel.CashEventAsync("cash_in");
        Assert.Equal("Укажите сумму больше нуля", viewModel.Message);
        viewModel.CashAmount = "500";
        await viewModel.CashEventAsync("cash_in");
        // Only the second 500 is recorded. The pre-shift cash-in and the zero amount never reach
        // Kost Kassa.
        Assert.Equal([500m], Venue.KostKassaCashMovements);

        // Three lattes, 3 600 ₸ with 10% service: 3 960 ₸ paid in cash.
        lock (Venue.Gate) Venue.Orders.Add(new StubOrder("o-1", "o-1", "1", "loc-1", "reg-1", "", "hall-1", "t-1", "Айгерим", 1, "ready", "", 360000, 1,
            [new("l-1", "p-latte", "Латте", "шт", 3000, 120000)], "dine_in"));
        // The seeded order's total is 3000 × 120000 / 1000 = 360000 tiyn. Service brings it to
        // 396000, shown as 3 960 ₸.
        await viewModel.RefreshAsync();
        viewModel.OpenOrderDocument(viewModel.Orders.Single());
        viewModel.EditSelectedOrder();
        viewModel.BeginPayment();
        // 4000 ₸ tendered for 3 960 ₸. Only the sale total, not the tendered cash, counts toward
        // Cash.
        viewModel.CashTendered = "4000";
        await viewModel.PayOrderAsync("cash");
        await viewModel.RefreshCashReportAsync();
        // ExpectedCash is cash sales plus cash-in minus cash-out: 3960 + 500 - 0 = 4460.
        Assert.Equal(new CashShiftSummary(NetSales: 3960m, Checks: 1, Refunds: 0m, Cash: 3960m, BankCard: 0m, MobilePayment: 0m, KaspiQr: 0m,
            KaspiPos: 0m, CashIn: 500m, CashOut: 0m, ExpectedCash: 4460m), viewModel.CashSummary);

        await viewModel.CloseShiftAsync();
        Assert.Equal("Смена закрыта", viewModel.ShiftStatus);
        Assert.Equal(4460m, viewModel.CashSummary.ExpectedCash);
        Assert.False(Venue.KostKassa.ShiftOpen);
        Assert.Null(Venue.OpenShift("reg-1"));

        await viewModel.OpenShiftAsync();
        // The second open on the same register is refused with the server's message.
        await viewModel.OpenShiftAsync();
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("На этой кассе уже открыта смена", viewModel.Message);
    }

    [Fact]
    public async Task AnUncertainKostKassaCashOutIsLeftForAManualCheckAndNotReported()
    {
        using var viewModel = await SignedInAsync();
        await viewModel.OpenShiftAsync();
        // TLS against the plain HTTP port fails on the wire, so Kost Kassa's outcome is unknown.
        lock (Venue.Gate)
            Venue.FiscalSettings["reg-1"] = new(BaseUrl: Server.ApiBaseUrl.Replace("http:", "https:"), CashboxId: "1", Token: KostKassaCashbox.DemoToken, Enabled: true);
        viewModel.CashAmount = "200";
        await viewModel.CashEventAsync("cash_out");
        Assert.True(viewModel.MessageIsError);
        Assert.Contains("ручная сверка", viewModel.Message);
        // The amount stays filled in so the cash-out can be retried once the outcome is checked.
        Assert.Equal("200", viewModel.CashAmount);
        // An uncertain cash-out is not recorded on the server's shift.
        Assert.Empty(Venue.OpenShift("reg-1")!.CashEvents);
    }
}
