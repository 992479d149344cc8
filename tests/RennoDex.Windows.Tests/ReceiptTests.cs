using RennoDex.Stubs;
using RennoDex.Windows.Infrastructure;
using RennoDex.Windows.ViewModels;
using StubOrder = RennoDex.Stubs.Model.ServiceOrder;

namespace RennoDex.Windows.Tests;

public class ReceiptTests : StubTest
{
    async Task<MainViewModel> PaidAsync()
    {
        lock (Venue.Gate) Venue.Orders.Add(new StubOrder("o-1", "o-1", "1", "loc-1", "reg-1", "shift-1", "hall-1", "t-1", "Айгерим", 2, "ready", "", 441000, 1,
            [new("l-1", "p-latte", "Латте", "шт", 2000, 120000, Modifiers: []), new("l-2", "p-plov", "Плов", "порц", 1000, 250000, Modifiers: []), new("l-3", "p-latte", "Латте", "шт", 1000, 120000, Modifiers: [])], "dine_in"));
        var viewModel = await SignedInAsync();
        viewModel.OpenOrderDocument(viewModel.Orders.Single());
        viewModel.EditSelectedOrder();
        viewModel.BeginPayment();
        viewModel.CashTendered = "5000";
        await viewModel.PayOrderAsync("cash");
        return viewModel;
    }

    [Fact]
    public async Task APartialRefundLeavesTheRestRefundableAFullOneNothingAndAnEmptySelectionIsRefused()
    {
        using var viewModel = await PaidAsync();
        viewModel.OpenReceipt(viewModel.RecentSales.Single());
        foreach (var line in viewModel.RefundLines) line.Selected = false;
        await viewModel.RefundSelectedAsync();
        Assert.Equal("Выберите позиции и количество для возврата", viewModel.Message);

        viewModel.RefundLines[0].Selected = true;
        viewModel.RefundLines[0].Quantity = 1;
        await viewModel.RefundSelectedAsync();
        Assert.Equal(("Возврат проведён", "partially_refunded", true), (viewModel.Message, viewModel.SelectedReceipt!.Status, viewModel.SelectedReceipt.CanRefund));
        Assert.Equal([1000, 1000, 1000], viewModel.RefundLines.Select(line => line.Line.RemainingMilli));
        Assert.Empty(Venue.KostKassaReturnedReceipts);

        // The rest goes back by its posting parts too: after a partial refund the receipt is never returned whole,
        // and the two lattes, one line on the fiscal receipt, return its posting part once.
        await viewModel.RefundSelectedAsync();
        Assert.Equal(("refunded", false, 0, 0), (viewModel.SelectedReceipt.Status, viewModel.SelectedReceipt.CanRefund, viewModel.RefundLines.Count, Venue.KostKassaReturnedReceipts.Count));
        Assert.Empty(await new LocalStore().PendingFiscalReturnsAsync());
    }

    [Fact]
    public async Task AFailedFiscalOperationRetriedBecomesFiscalized()
    {
        // Kost Kassa off and non-fiscal sales allowed: the sale is recorded without a receipt.
        lock (Venue.Gate) Venue.FiscalSettings["reg-1"] = new(BaseUrl: Venue.HttpsBaseUrl, CashboxId: "1", Token: KostKassaCashbox.DemoToken, AllowNonFiscal: true);
        using var viewModel = await PaidAsync();
        var operation = viewModel.FiscalOperations.Single();
        Assert.Equal(("failed", "not_required"), (operation.Status, viewModel.RecentSales.Single().FiscalStatus));

        lock (Venue.Gate) Venue.FiscalSettings.Remove("reg-1");
        await viewModel.RetryFiscalAsync(operation);
        var receipt = Venue.KostKassaReceipts[operation.OperationId];
        var sale = viewModel.RecentSales.Single();
        Assert.Equal(("Продажа фискализирована", "fiscalized", receipt.FiscalSign, "fiscalized"),
            (viewModel.Message, sale.FiscalStatus, sale.Fiscal?.FiscalSign, viewModel.FiscalOperations.Single().Status));
        // The lattes, merged into the receipt's first line, both take its posting part.
        Assert.Equal(new long?[] { receipt.PostingParts[0], receipt.PostingParts[1], receipt.PostingParts[0] }, sale.Lines.Select(line => line.PostingPartId));

        // A QR payment taken on the terminal goes back through it (none is set up here).
        lock (Venue.Gate) Venue.Sales[0] = Venue.Sales[0] with { PaymentMethod = "kaspi_qr", TerminalPayment = new { actualMethod = "qr" } };
        await viewModel.RefreshAsync();
        viewModel.OpenReceipt(viewModel.RecentSales.Single());
        await viewModel.RefundSelectedAsync();
        Assert.Equal("Укажите IP-адрес или DNS-имя Kaspi Smart POS", viewModel.Message);
    }
}
