/*
 * Guest preorder tests seed preorders and order additions on the server, sign in, then check how
 * MainViewModel raises and clears the new-preorder alert. They also check what accepting or
 * rejecting a preorder does to the server's orders. Seeding happens under Venue.Gate before
 * sign-in, so the lists the view model loads contain the seeded items.
 */
using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;
using StubLine = RennoDex.Stubs.Model.GuestPreorderLine;
using StubOrderLine = RennoDex.Stubs.Model.OrderLine;

namespace RennoDex.Windows.Tests;

public class PreorderTests : StubTest
{
    /// <summary>
    /// Quantities are in thousandths, so 2000 means two plovs at 250000 tiyn for 500000. One tea
    /// adds 60000, bringing the preorder to 560000.
    /// </summary>
    static readonly StubLine Plov = new("p-plov", "Плов", "порц", 2000, 250000, 500000, []);
    static readonly StubLine Tea = new("p-tea", "Чай чёрный", "шт", 1000, 60000, 60000, []);

    /// <summary>
    /// Callers hold Venue.Gate; each preorder starts submitted with the two lines above and a
    /// 560000 total.
    /// </summary>
    void SeedPreorder(string id) =>
        Venue.GuestPreorders.Add(new(id, "QR-" + id, "loc-1", "Основной зал", "Стол 2", "Алия", "", 2, "", "submitted", 560000, 0, 0, [Plov, Tea]));

    [Fact]
    public async Task ANewPreorderRaisesTheAlertUntilDismissedAndAgainForTheNextOne()
    {
        lock (Venue.Gate) SeedPreorder("gp-1");
        using var viewModel = await SignedInAsync();
        await viewModel.MaintenanceAsync();
        Assert.True(viewModel.HasGuestPreorderAlert);
        // Dismissing keeps the alert off for preorders already seen, but a newer preorder raises
        // it again, and opening the preorder page clears it.
        viewModel.GuestPreorderAlertDismiss();
        await viewModel.MaintenanceAsync();
        Assert.False(viewModel.HasGuestPreorderAlert);

        lock (Venue.Gate) SeedPreorder("gp-2");
        await viewModel.MaintenanceAsync();
        Assert.True(viewModel.HasGuestPreorderAlert);
        viewModel.OpenGuestPreorders();
        Assert.Equal("preorders", viewModel.CurrentPage);
        Assert.False(viewModel.HasGuestPreorderAlert);
        Assert.Equal(2, viewModel.GuestPreorders.Count);
    }

    [Fact]
    public async Task AcceptingAPreorderMakesAnOrderOnItsTableWithItsLines()
    {
        lock (Venue.Gate) SeedPreorder("gp-1");
        using var viewModel = await SignedInAsync();
        await viewModel.AcceptGuestPreorderAsync(viewModel.GuestPreorders.Single());

        var preorder = viewModel.GuestPreorders.Single();
        Assert.False(preorder.CanRespond);
        var order = Assert.Single(viewModel.Orders);
        Assert.Equal(preorder.ServiceOrderId, order.Id);
        // The new order lands on table t-2, is submitted at version 1 and carries the preorder's
        // 560000 total.
        Assert.Equal(("t-2", "submitted", 560000L, 1), (order.TableId, order.Status, order.TotalTiyn, order.Version));
        Assert.Equal([("Плов", 2000), ("Чай чёрный", 1000)], order.Lines.Select(line => (line.ProductName, line.QuantityMilli)));
    }

    [Fact]
    public async Task RejectingStoresTheReasonAndTheAnsweredPreorderCannotBeAccepted()
    {
        lock (Venue.Gate) SeedPreorder("gp-1");
        using var viewModel = await SignedInAsync();
        var preorder = viewModel.GuestPreorders.Single();
        await viewModel.RejectGuestPreorderAsync(preorder, "Позиции временно недоступны");
        lock (Venue.Gate) Assert.Equal(("rejected", "Позиции временно недоступны"), (Venue.GuestPreorders[0].Status, Venue.GuestPreorders[0].RejectionReason));

        // A copy taken before the answer (as on another till) is refused by the server.
        await viewModel.AcceptGuestPreorderAsync(preorder);
        Assert.True(viewModel.MessageIsError);
        Assert.Empty(viewModel.Orders);
    }

    [Fact]
    public async Task AnAcceptedAdditionLandsOnItsOrder()
    {
        lock (Venue.Gate)
        {
            // The existing order is at version 3 with one latte at 120000 tiyn, and the addition
            // brings one tea at 60000 tiyn.
            Venue.Orders.Add(new("o-1", "o-1", "1", "loc-1", "reg-1", "", "hall-1", "t-1", "", 2, "submitted", "", 120000, 3, [new StubOrderLine("l-1", "p-latte", "Латте", "шт", 1000, 120000)], "dine_in"));
            Venue.GuestOrderAdditions.Add(new("ga-1", "o-1", "1", "loc-1", "Основной зал", "Стол 1", "submitted", 60000, 0, [Tea]));
        }
        using var viewModel = await SignedInAsync();
        await viewModel.AcceptGuestAdditionAsync(viewModel.GuestOrderAdditions.Single());

        Assert.False(viewModel.GuestOrderAdditions.Single().CanRespond);
        var order = viewModel.Orders.Single();
        // 120000 + 60000 gives 180000, and accepting the addition raises the version from 3 to 4.
        Assert.Equal((180000L, 4), (order.TotalTiyn, order.Version));
        Assert.Equal(["Латте", "Чай чёрный"], order.Lines.Select(line => line.ProductName));
    }
}
