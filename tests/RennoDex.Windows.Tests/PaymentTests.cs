/*
 * Payment tests drive MainViewModel from an order seeded on the server, through the payment panel,
 * to a recorded sale. They check the totals shown, the cash change, fiscal receipts, how the sale
 * is reported and how card-terminal payments are handled. PayingAsync seeds one order, signs in,
 * opens and edits that order, then begins payment, in that order. Each test then pays by cash,
 * card, QR or terminal. Results are read back from the venue state, from a fresh LocalStore over
 * the saved data and from a print agent polling the receipt queue.
 */
using System.Text.Json;
using RennoDex.Stubs;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;
using RennoDex.Windows.ViewModels;
using StubOrder = RennoDex.Stubs.Model.ServiceOrder;

namespace RennoDex.Windows.Tests;

/// <summary>Windows only: the Kaspi credentials are kept with DPAPI.</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip in the constructor makes xUnit report every test marked with this attribute as
    /// skipped on other systems instead of running it.
    /// </summary>
    public WindowsFactAttribute() { if (!OperatingSystem.IsWindows()) Skip = "DPAPI (Kaspi POS credentials) exists on Windows only"; }
}

public class PaymentTests : StubTest
{
    // Lines 4900 ₸, the order's total 4410 ₸ after its discount, 10% service: 4851 ₸ to pay.
    const long Total = 485100;
    /// <summary>
    /// Converts tiyn to tenge and formats it with two decimals in the current culture's N2 format,
    /// so 485100 gives 4851.00, with that culture's separators, followed by the ₸ sign.
    /// </summary>
    static string Money(long tiyn) => $"{tiyn / 100m:N2} ₸";

    /// <summary>
    /// The id fills three fields, and the order total is 441000 tiyn at version 1. Two lattes (2000
    /// milli) at 1200 ₸ and one plov (1000 milli) at 2500 ₸ make lines worth 490000 tiyn.
    /// </summary>
    void SeedOrder(string id) { lock (Venue.Gate) Venue.Orders.Add(new StubOrder(id, id, id, "loc-1", "reg-1", "shift-1", "hall-1", "t-1", "Айгерим", 2, "ready", "", 441000, 1,
        [new("l-1", "p-latte", "Латте", "шт", 2000, 120000, Modifiers: []), new("l-2", "p-plov", "Плов", "порц", 1000, 250000, Modifiers: [])], "dine_in")); }

    async Task<MainViewModel> PayingAsync()
    {
        // The order is seeded before sign-in, so the order list the view model loads holds exactly
        // this order and Orders.Single() succeeds.
        SeedOrder("o-1");
        var viewModel = await SignedInAsync();
        viewModel.OpenOrderDocument(viewModel.Orders.Single());
        viewModel.EditSelectedOrder();
        viewModel.BeginPayment();
        return viewModel;
    }

    [Fact]
    public async Task CashWithChangeIsFiscalizedAndReportedAndTooLittleCashIsRefused()
    {
        using var viewModel = await PayingAsync();
        // 4900 − 4410 gives the 490 ₸ discount, and 10% of 4410 gives 441 ₸ service, so the total
        // shown is 4410 + 441 = 4851 ₸.
        Assert.Equal((Money(490000), Money(49000), Money(44100), Money(Total)), (viewModel.PaymentSubtotalText, viewModel.PaymentDiscountText, viewModel.PaymentServiceChargeText, viewModel.PaymentTotalText));
        // A receipt printer that cannot print here, and a print agent registered for the venue.
        viewModel.ReceiptPrinterName = "POS-80";
        await viewModel.SavePrinterSettingsAsync();
        lock (Venue.Gate) Venue.PrintAgents.Add(new("a-1", "loc-1", "Агент", "agent-token"));
        // 4850 is one tenge short of 4851, so the payment must be refused before any fiscal
        // receipt is made.
        viewModel.CashTendered = "4850";
        await viewModel.PayOrderAsync("cash");
        Assert.Equal(("Получено меньше суммы к оплате", 0), (viewModel.Message, Venue.KostKassaReceipts.Count));

        viewModel.CashTendered = "5000";
        // The change is shown before paying: 5000 − 4851 = 149 ₸, which is 14900 tiyn.
        Assert.Equal(Money(14900), viewModel.CashChangeText);
        await viewModel.PayOrderAsync("cash");
        Assert.StartsWith("Чек не напечатан: ", viewModel.Message);
        var receipt = Venue.KostKassaReceipts.Values.Single();
        // The sale saved locally must carry the 485100 total, 500000 tiyn tendered, 14900 change
        // and the fiscal sign of the single receipt made.
        var sale = (await new LocalStore().LoadBootstrapAsync())!.RecentSales!.Single();
        Assert.Equal((Total, 500000L, 14900L, receipt.FiscalSign), (sale.TotalTiyn, sale.CashTenderedTiyn, sale.CashChangeTiyn, sale.Fiscal?.FiscalSign));
        // Each sale line takes the posting part of the receipt entry in the same position, so the
        // first two parts match the latte and plov lines.
        Assert.Equal(receipt.PostingParts.Take(2).Cast<long?>(), sale.Lines.Select(line => line.PostingPartId));
        Assert.Equal([2000L, 1000L], sale.Lines.Select(line => line.FiscalQuantityMilli));
        Assert.Equal("paid", viewModel.Orders.Single().Status);
        using var agent = new PrintAgentClient(Server.ApiBaseUrl, "agent-token");
        // Printing failed locally, yet the registered agent's poll of the Receipt queue returns a
        // document carrying this sale's receipt number.
        Assert.Contains("Продажа, чек № " + sale.ReceiptNumber, PrintDocuments.Lines((await agent.PollAsync(["Receipt"], default)).Single()));
    }

    [Fact]
    public async Task ANonFiscalAnswerIsNotReported()
    {
        using var viewModel = await PayingAsync();
        // The fiscal service is made to answer without a fiscal sign, so no sale may reach the
        // server and nothing may be left pending for a later report.
        lock (Venue.Gate) Venue.KostKassaNonFiscal = true;
        await viewModel.PayOrderAsync("card");
        Assert.Equal("Кост Касса не присвоила чеку фискальный признак", viewModel.Message);
        Assert.Empty(Venue.Sales);
        Assert.Empty(await new LocalStore().PendingFiscalAsync());
    }

    [Fact]
    public async Task ASaleLeftByAFailedReportIsReportedByMaintenanceWithoutASecondReceipt()
    {
        using var viewModel = await PayingAsync();
        // With the order cancelled on the server, reporting the sale fails, but the fiscal
        // confirmation already obtained stays pending locally.
        lock (Venue.Gate) Venue.Orders[0] = Venue.Orders[0] with { Status = "cancelled" };
        await viewModel.PayOrderAsync("kaspi_qr");
        Assert.Equal(("Заказ уже нельзя оплатить", false), (viewModel.Message, viewModel.IsPaymentOpen));
        Assert.NotNull((await new LocalStore().PendingFiscalAsync()).Single().FiscalConfirmation);

        lock (Venue.Gate) Venue.Orders[0] = Venue.Orders[0] with { Status = "ready" };
        // Once the order is payable again, maintenance reports the pending sale with the kept
        // confirmation, so the counts stay at one sale and one receipt.
        await viewModel.MaintenanceAsync();
        Assert.Equal((1, 1), (Venue.Sales.Count, Venue.KostKassaReceipts.Count));
        Assert.Empty(await new LocalStore().PendingFiscalAsync());
    }

    [Fact]
    public async Task KaspiSmartPosClientAgainstTheTerminalAndAPendingPaymentKeptWithoutCredentials()
    {
        // The terminal client talks to the server's HTTPS port on loopback, and registration
        // yields the access and refresh tokens used by the later calls.
        var settings = new KaspiPosSettings("127.0.0.1", Server.HttpsPort);
        using var client = new KaspiSmartPosClient(settings);
        var credentials = await client.RegisterAsync(settings.CashDeskName);
        var device = await client.DeviceInfoAsync(credentials.AccessToken);
        var process = await client.StartPaymentAsync(Total, credentials.AccessToken);
        // The process's final state is turned into a confirmation checked against the expected
        // 485100 total.
        var paid = client.ToConfirmation(await client.WaitForFinalAsync(process.ProcessId, credentials.AccessToken, device.TerminalId), Total);
        Assert.Equal(("wait", "card", "KSP-0001", "kaspi_pos"), (process.Status, paid.ActualMethod, paid.TerminalId, KaspiSmartPosClient.CanonicalPaymentMethod("kaspi_pos", paid.ActualMethod)));
        await client.RefreshCredentialsAsync(settings.CashDeskName, credentials.RefreshToken);
        // After a refresh the old access token is refused, which the client raises as its own
        // exception type.
        await Assert.ThrowsAsync<KaspiPosException>(() => client.DeviceInfoAsync(credentials.AccessToken));

        // Without stored credentials the terminal session cannot open: the payment stays pending.
        await new LocalStore().SaveSettingsAsync(new AppSettings { KaspiPos = settings });
        await new LocalStore().SavePendingKaspiAsync(new("kaspi:1", "o-1", Guid.NewGuid().ToString(), "shift-1", "reg-1", "kaspi_pos", Total, "process", "", 1));
        using var viewModel = await PayingAsync();
        // With settings saved but no credentials stored, maintenance cannot open a terminal
        // session, so it reports that a check is needed and keeps the payment pending instead of
        // dropping it.
        await viewModel.MaintenanceAsync();
        Assert.StartsWith("Требуется проверка: Kaspi POS не зарегистрирован", viewModel.KaspiPosStatus);
        Assert.Single(await new LocalStore().PendingKaspiAsync());
    }

    [WindowsFact]
    public async Task KaspiPosPaymentAndPendingPaymentsReconciledOrDropped()
    {
        var settings = new KaspiPosSettings("127.0.0.1", Server.HttpsPort);
        var store = new LocalStore();
        await store.SaveSettingsAsync(new AppSettings { KaspiPos = settings });
        using var client = new KaspiSmartPosClient(settings);
        var credentials = await client.RegisterAsync(settings.CashDeskName);
        await store.SaveKaspiCredentialsAsync(credentials);
        using var viewModel = await PayingAsync();
        // An unreachable terminal is the terminal's failure, not the server's.
        viewModel.KaspiPort = 1;
        await viewModel.SaveKaspiSettingsAsync();
        await viewModel.PayOrderAsync("kaspi_pos");
        Assert.Equal((true, false), (viewModel.Message.StartsWith("Kaspi Smart POS недоступен"), viewModel.IsOffline));
        viewModel.KaspiPort = Server.HttpsPort;
        await viewModel.SaveKaspiSettingsAsync();
        await viewModel.PayOrderAsync("kaspi_pos");
        // The sale sent to the server keeps the terminal payment as JSON, and the terminal id is
        // read back out of it.
        Assert.Equal(("Оплата проведена", "KSP-0001"), (viewModel.Message, ((JsonElement)Venue.Sales.Single().TerminalPayment!).GetProperty("terminalId").GetString()));

        // Payments the app left waiting: a success is fiscalized and reported, a fail is dropped.
        foreach (var (order, outcome) in new[] { ("o-2", "success"), ("o-3", "fail") })
        {
            SeedOrder(order);
            // Each payment is started on the terminal right after its outcome is chosen. It is
            // then stored as left pending with its process id, lines and a 534100 tiyn subtotal,
            // which is 490000 plus 44100.
            lock (Venue.Gate) Venue.KaspiPos.Outcome = outcome;
            var process = await client.StartPaymentAsync(Total, credentials.AccessToken);
            await store.SavePendingKaspiAsync(new("kaspi:" + order, order, Guid.NewGuid().ToString(), "shift-1", "reg-1", "kaspi_pos", Total, process.ProcessId, "",
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Lines: [new() { ProductName = "Заказ", UnitPriceTiyn = 490000 }, new() { ProductName = "Обслуживание", UnitPriceTiyn = 44100 }], SubtotalTiyn: 534100));
        }
        await viewModel.MaintenanceAsync();
        // o-1 was paid above and o-2 through reconciliation, while o-3's failed payment is dropped
        // and its order stays unpaid.
        Assert.Equal(["o-1", "o-2"], Venue.Orders.Where(order => order.Status == "paid").Select(order => order.Id));
        Assert.Equal((2, 2), (Venue.Sales.Count, Venue.KostKassaReceipts.Count));
        Assert.Equal("Незавершённая операция Kaspi POS отклонена терминалом", viewModel.Message);
        Assert.Empty(await store.PendingKaspiAsync());
    }
}
