using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class CartTests : StubTest
{
    /// <summary>Signed in, with a latte with vanilla ×2 and a tea sent to the kitchen for table 1 and 4 guests; the cart's lines and total as sent.</summary>
    async Task<(MainViewModel ViewModel, (string, int, long, string)[] Lines, string Total)> SentOrderAsync()
    {
        var viewModel = await SignedInAsync();
        // No printer here: the kitchen ticket is left to PrintingTests.
        viewModel.AutoPrintKitchenTicket = false;
        await viewModel.SavePrinterSettingsAsync();
        var latte = viewModel.Menu.Single(product => product.Id == "p-latte");
        // The latte must have exactly one applicable modifier group; its first option is the
        // vanilla seen as "Ваниль" in the sent lines.
        var syrup = Assert.Single(viewModel.ApplicableModifierGroups(latte));
        viewModel.AddProduct(latte, [syrup.Options[0]]);
        // Quantities are in thousandths, so +1000 is one more latte: 1000 becomes 2000.
        viewModel.ChangeQuantity(viewModel.Cart[0], 1000);
        viewModel.AddProduct(viewModel.Menu.Single(product => product.Id == "p-tea"), null);
        // The cart and its total are captured before sending, because a successful send empties
        // the cart.
        var lines = viewModel.Cart.Select(line => (line.ProductName, line.QuantityMilli, line.UnitPriceTiyn, string.Join(",", line.Modifiers))).ToArray();
        var total = viewModel.CartTotalText;
        viewModel.Table = "t-1";
        viewModel.Guests = 4;
        await viewModel.SaveOrderAsync(true);
        return (viewModel, lines, total);
    }

    static void Edit(MainViewModel viewModel)
    {
        viewModel.OpenOrderDocument(Assert.Single(viewModel.Orders));
        viewModel.EditSelectedOrder();
    }

    [Fact]
    public async Task AnOrderSentToTheKitchenComesBackWithTheCartsLinesAndTotal()
    {
        var (viewModel, cart, total) = await SentOrderAsync();
        using var _ = viewModel;
        Assert.Equal("Заказ отправлен на кухню", viewModel.Message);
        Assert.Empty(viewModel.Cart);
        var order = Assert.Single(viewModel.Orders);
        Assert.Equal(cart, order.Lines.Select(line => (line.ProductName, line.QuantityMilli, line.UnitPriceTiyn, string.Join(",", line.Modifiers))));
        Assert.Equal([("Латте", 2000, 140000L, "Ваниль"), ("Чай чёрный", 1000, 60000L, "")], cart);
        Assert.Equal(total, order.TotalText);
        Assert.Equal(("submitted", "t-1", 4), (order.Status, order.TableId, order.Guests));
        // Every line counts as fully sent once the order reaches the kitchen.
        Assert.All(order.Lines, line => Assert.Equal(line.QuantityMilli, line.SentQuantityMilli));
        Assert.Equal("occupied", viewModel.Tables.Single(table => table.Id == "t-1").Status);
    }

    [Fact]
    public async Task AppendingSendsOnlyWhatTheCartAdds()
    {
        using var viewModel = (await SentOrderAsync()).ViewModel;
        Edit(viewModel);
        // Lowering the sent latte from 2000 to 1000 is not sent, so the server still has 2000
        // afterwards.
        viewModel.ChangeQuantity(viewModel.Cart[0], -1000);
        // The extra tea is appended to the order as a new line of 1000, not added to the sent tea
        // line.
        viewModel.ChangeQuantity(viewModel.Cart[1], 1000);
        viewModel.AddProduct(viewModel.Menu.Single(product => product.Id == "p-plov"), null);
        viewModel.Guests = 3;
        viewModel.IsVip = true;
        viewModel.ToggleDiscount();
        await viewModel.SaveOrderAsync(true);

        Assert.Equal("Дозаказ отправлен на кухню", viewModel.Message);
        var order = Assert.Single(viewModel.Orders);
        // With two lattes, two teas and a plov, the total is (2 × 140000 + 2 × 60000 + 250000) × 9
        // / 10 = 650000 × 0.9 = 585000 tiyn.
        Assert.Equal([("Латте", 2000), ("Чай чёрный", 1000), ("Чай чёрный", 1000), ("Плов", 1000)], order.Lines.Select(line => (line.ProductName, line.QuantityMilli)));
        // The venue's discount is 10%.
        Assert.Equal((3, true, (2 * 140000 + 2 * 60000 + 250000) * 9 / 10L), (order.Guests, order.IsVip, order.TotalTiyn));
    }

    [Fact]
    public async Task ASecondOrderOnTheSameTableShowsTheServersMessage()
    {
        using var viewModel = (await SentOrderAsync()).ViewModel;
        viewModel.AddProduct(viewModel.Menu[0], null);
        viewModel.Table = "t-1";
        await viewModel.SaveOrderAsync(false);

        // The table already holds the sent order, so the server refuses the second one. The cart
        // keeps its line and no second order appears.
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("На выбранном столе уже есть активный заказ", viewModel.Message);
        Assert.Single(viewModel.Cart);
        Assert.Single(viewModel.Orders);
    }

    [Fact]
    public async Task RemovingASentLineCancelsItOnTheServerAndVipIsKeptThere()
    {
        using var viewModel = (await SentOrderAsync()).ViewModel;
        Edit(viewModel);
        // Cart[1] is the tea that was sent, so removing it cancels it on the server. The order
        // keeps the line as cancelled, and the total drops to 2 × 140000 = 280000.
        await viewModel.RemoveOrderLineAsync(viewModel.Cart[1]);
        await viewModel.SetVipAsync(true);

        Assert.Equal("Заказ отмечен как VIP", viewModel.Message);
        Assert.True(viewModel.IsVip);
        Assert.Single(viewModel.Cart);
        var order = Assert.Single(viewModel.Orders);
        Assert.True(order.IsVip);
        Assert.Equal(["active", "cancelled"], order.Lines.Select(line => line.Status));
        Assert.Equal(280000, order.TotalTiyn);

        // A refused VIP change puts the box back.
        lock (Venue.Gate) Venue.Orders[0] = Venue.Orders[0] with { Version = 99 };
        // The server's version is now 99, which differs from the till's, so the next VIP change is
        // refused.
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await viewModel.SetVipAsync(false);
        // IsVip changes twice: the box is unticked, then ticked back when the server refuses.
        Assert.Equal(2, changed.Count(name => name == nameof(viewModel.IsVip)));
    }

    [Fact]
    public async Task APickupOrderSentOfflineGetsItsTicketWhenTheQueueSendsItAndTheNextSaleStartsEmpty()
    {
        using var viewModel = await SignedInAsync();
        viewModel.AddProduct(viewModel.Menu.Single(product => product.Id == "p-tea"), null);
        viewModel.IsPickupMode = true;
        viewModel.PickupName = "Аружан";
        viewModel.PickupComment = "Без сахара";
        await Server.StopAsync();
        // The server is down, so the order is queued locally instead of sent.
        await viewModel.SaveOrderAsync(true);
        // The pickup name and comment are cleared even while offline, so the next sale starts
        // empty.
        Assert.Equal(("", ""), (viewModel.PickupName, viewModel.PickupComment));

        await Server.RestartAsync();
        // After the restart, the queued order reaches the server with its comment.
        await viewModel.SyncQueueAsync();
        Assert.Equal("Без сахара", Assert.Single(viewModel.Orders).Comment);
        // No printer here: the ticket's attempt shows as its failure.
        Assert.StartsWith("Заказ отправлен на кухню, но кухонный талон не напечатан", viewModel.Message);
    }
}
