using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;
using StubOrderLine = RennoDex.Stubs.Model.OrderLine;
using StubServiceOrder = RennoDex.Stubs.Model.ServiceOrder;

namespace RennoDex.Windows.Tests;

public class OrderDocumentTests : StubTest
{
    /// <summary>Signs in with two submitted orders on the server: 101 at table 1 and 102 at table 2.</summary>
    async Task<MainViewModel> SignedInWithOrdersAsync()
    {
        // The orders are seeded before sign-in so that they arrive with the bootstrap.
        lock (Venue.Gate)
            foreach (var (id, table) in new[] { ("101", "t-1"), ("102", "t-2") })
                Venue.Orders.Add(new StubServiceOrder("o-" + id, "op-" + id, id, "loc-1", "reg-1", "", "hall-1", table, "Айгерим Сапарова", 2, "submitted", "",
                    120000, 1, [new StubOrderLine("l-" + id, "p-latte", "Латте", "шт", 1000, 120000)]));
        var viewModel = await SignedInAsync();
        return viewModel;
    }

    StubServiceOrder OnServer(string id)
    {
        // The server's handlers change Venue.Orders, so reads take the same lock.
        lock (Venue.Gate) return Venue.Orders.Single(order => order.Id == id);
    }

    [Fact]
    public async Task MoveGoesToAFreeTableButNotToAnOccupiedOne()
    {
        using var viewModel = await SignedInWithOrdersAsync();
        viewModel.OpenOrderDocument(viewModel.Orders.Single(order => order.Id == "o-101"));

        viewModel.MoveTargetTableId = "t-2";
        await viewModel.MoveSelectedOrderAsync();
        // Order 102 occupies t-2, so the move is refused and the order stays at t-1.
        Assert.Equal("На выбранном столе уже есть активный заказ", viewModel.Message);
        Assert.Equal("t-1", OnServer("o-101").TableId);

        viewModel.MoveTargetTableId = "t-3";
        await viewModel.MoveSelectedOrderAsync();
        Assert.False(viewModel.MessageIsError);
        // A successful move raises the server version from 1 to 2.
        Assert.Equal(("t-3", 2), (OnServer("o-101").TableId, OnServer("o-101").Version));
        Assert.Equal("t-3", viewModel.SelectedOrder?.TableId);
    }

    [Fact]
    public async Task TransferHandsTheOrderToTheChosenStaffMember()
    {
        using var viewModel = await SignedInWithOrdersAsync();
        viewModel.OpenOrderDocument(viewModel.Orders.Single(order => order.Id == "o-101"));
        viewModel.TransferTargetUserId = "pu-2";
        await viewModel.TransferSelectedOrderAsync();
        Assert.Equal("Данияр Ахметов", OnServer("o-101").WaiterName);
        Assert.Equal("Данияр Ахметов", viewModel.SelectedOrder?.WaiterName);
    }

    [Fact]
    public async Task MarkReadyThenCancelOnlyWithAReason()
    {
        using var viewModel = await SignedInWithOrdersAsync();
        await viewModel.MarkReadyAsync(viewModel.Orders.Single(order => order.Id == "o-101"));
        Assert.Equal("ready", OnServer("o-101").Status);

        await viewModel.CancelOrderAsync(viewModel.Orders.Single(order => order.Id == "o-101"));
        // An empty reason is refused before any call, so the status stays "ready".
        Assert.Equal("Укажите причину отмены заказа", viewModel.Message);
        Assert.Equal("ready", OnServer("o-101").Status);

        viewModel.CancelReason = "Гость ушёл";
        await viewModel.CancelOrderAsync(viewModel.Orders.Single(order => order.Id == "o-101"));
        Assert.Equal("cancelled", OnServer("o-101").Status);
        lock (Venue.Gate) Assert.Equal("Гость ушёл", Venue.CancelReasons["o-101"]);
        // The reason is cleared after a successful cancel.
        Assert.Equal("", viewModel.CancelReason);
    }

    [Fact]
    public async Task AStaleVersionShowsTheConflictMessage()
    {
        using var viewModel = await SignedInWithOrdersAsync();
        var seen = viewModel.Orders.Single(order => order.Id == "o-101");
        // Another device changes the order after this till loaded it.
        lock (Venue.Gate) Venue.Orders[0] = Venue.Orders[0] with { Guests = 3, Version = 2 };

        // The till still holds version 1 while the server has 2.
        await viewModel.MarkReadyAsync(seen);
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("Заказ изменён на другом устройстве. Откройте его заново и повторите действие", viewModel.Message);
        Assert.Equal("submitted", OnServer("o-101").Status);
    }
}
