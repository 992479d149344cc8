using RennoDex.Stubs;
using RennoDex.Windows.Domain;
using RennoDex.Windows.ViewModels;
using StubSaleReceipt = RennoDex.Stubs.Model.SaleReceipt;

namespace RennoDex.Windows.Tests;

public class CashTests : StubTest
{
    async Task<MainViewModel> SignedInAsync()
    {
        var viewModel = new MainViewModel { ServerAddress = Server.ApiBaseUrl, Email = DemoVenue.Email };
        await viewModel.LoginAsync(DemoVenue.Password);
        return viewModel;
    }

    static StubSaleReceipt Sale(string method, long completedAt) =>
        new("s-" + completedAt, "1", "paid", "", "loc-1", "reg-1", "Айгерим Кассир", method, 360000, 0, completedAt, "fiscalized",
            [new(0, "p-latte", "Латте", "шт", 3000, 1000, 120000, 360000)]);

    [Fact]
    public async Task ShiftWithCashInAndACashSaleIsReportedClosedAndOpensOnlyOnce()
    {
        using var viewModel = await SignedInAsync();
        await viewModel.OpenShiftAsync();
        Assert.StartsWith("Смена открыта", viewModel.ShiftStatus);

        viewModel.CashAmount = "0";
        await viewModel.CashEventAsync("cash_in");
        Assert.Equal("Укажите сумму больше нуля", viewModel.Message);
        viewModel.CashAmount = "500";
        await viewModel.CashEventAsync("cash_in");
        Assert.Equal([500m], Venue.KostKassaCashMovements);

        // Stands in for paying an order in cash until the payment job lands: 3 600 ₸ in cash, one of three lattes refunded.
        // A card sale of the previous shift stays out of the report.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (Venue.Gate) Venue.Sales.AddRange([Sale("card", now - 3_600_000), Sale("cash", now)]);
        await viewModel.RefreshCashReportAsync();
        Assert.Equal(new CashShiftSummary(NetSales: 2400m, Checks: 1, Refunds: 1200m, Cash: 2400m, BankCard: 0m, MobilePayment: 0m, KaspiQr: 0m,
            KaspiPos: 0m, CashIn: 500m, CashOut: 0m, ExpectedCash: 2900m), viewModel.CashSummary);

        await viewModel.CloseShiftAsync();
        Assert.Equal("Смена закрыта", viewModel.ShiftStatus);
        Assert.Equal(2900m, viewModel.CashSummary.ExpectedCash);
        Assert.False(Venue.KostKassa.ShiftOpen);
        Assert.Null(Venue.OpenShift("reg-1"));

        await viewModel.OpenShiftAsync();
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
        Assert.Equal("200", viewModel.CashAmount);
        Assert.Empty(Venue.OpenShift("reg-1")!.CashEvents);
    }
}
