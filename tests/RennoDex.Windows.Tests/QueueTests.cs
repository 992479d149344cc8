/*
 * Outbox tests: OfflineOrderAsync sends a tea order for table t-1 to the kitchen while the server
 * is stopped, so the send lands in the local queue, then brings the server back. The tests check
 * that a later sync delivers the queue, that a refused action is held for review and can be
 * retried, and that discarded actions are never sent.
 */
using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class QueueTests : StubTest
{
    /// <summary>Signed in, a tea for table 1 sent to the kitchen while the stand-in was stopped; the stand-in runs again.</summary>
    async Task<MainViewModel> OfflineOrderAsync()
    {
        var viewModel = await SignedInAsync();
        viewModel.AddProduct(viewModel.Menu.Single(product => product.Id == "p-tea"), null);
        viewModel.Table = "t-1";
        // Stopping the server before the save forces the send into the queue, and restarting it
        // afterwards lets the next sync reach the server.
        await Server.StopAsync();
        await viewModel.SaveOrderAsync(true);
        await Server.RestartAsync();
        return viewModel;
    }

    [Fact]
    public async Task AnOrderSentOfflineIsQueuedAndReachesTheKitchenOnTheNextSync()
    {
        using var viewModel = await OfflineOrderAsync();
        Assert.True(viewModel.IsOffline);
        Assert.Equal("Нет связи с сервером RennoDex: операция сохранена и будет отправлена, когда связь восстановится", viewModel.Message);
        Assert.Empty(viewModel.Cart);
        // The one kitchen send is kept as two queued actions.
        Assert.Equal(2, viewModel.QueuedActions.Count);
        // A queued kitchen send locks the till like any other.
        Assert.NotNull(typeof(MainViewModel).GetField("_postKitchenLockDeadline", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(viewModel));

        // Maintenance syncs the queue, leaving one submitted order of 60000 tiyn whose lines all
        // count as sent.
        await viewModel.MaintenanceAsync();
        Assert.False(viewModel.IsOffline);
        Assert.Empty(viewModel.QueuedActions);
        var order = Assert.Single(viewModel.Orders);
        Assert.Equal(("submitted", "t-1", 60000L), (order.Status, order.TableId, order.TotalTiyn));
        Assert.All(order.Lines, line => Assert.Equal(line.QuantityMilli, line.SentQuantityMilli));
    }

    [Fact]
    public async Task ARefusedActionIsHeldForReviewAndARetrySendsItAgain()
    {
        using var viewModel = await OfflineOrderAsync();
        var table = Venue.Tables.Single(table => table.Id == "t-1");
        // Removing the table makes the server refuse the queued order.
        lock (Venue.Gate) Venue.Tables.Remove(table);
        await viewModel.SyncQueueAsync();
        Assert.True(viewModel.MessageIsError);
        // After one attempt the refusal marks every queued action for review instead of dropping
        // it, and no order is created.
        Assert.All(viewModel.QueuedActions, action => Assert.Equal((true, 1), (action.RequiresReview, action.Attempts)));
        Assert.Equal("table not found", viewModel.QueuedActions[0].LastError);
        lock (Venue.Gate) Assert.Empty(Venue.Orders);

        lock (Venue.Gate) Venue.Tables.Add(table);
        // Started offline, sign-in lists the outbox; a retry once the server is back signs in first.
        await Server.StopAsync();
        // Signing in with the server down still lists the two actions kept in the outbox.
        using var offline = await SignedInAsync();
        Assert.Equal(2, offline.QueuedActions.Count);
        await Server.RestartAsync();
        foreach (var action in offline.QueuedActions) await offline.RetryQueuedAsync(action);
        Assert.Empty(offline.QueuedActions);
        Assert.Equal("submitted", Assert.Single(offline.Orders).Status);
    }

    [Fact]
    public async Task ADiscardedActionIsGone()
    {
        using var viewModel = await OfflineOrderAsync();
        foreach (var action in viewModel.QueuedActions) await viewModel.DiscardQueuedAsync(action);
        await viewModel.SyncQueueAsync();
        Assert.Empty(viewModel.QueuedActions);
        lock (Venue.Gate) Assert.Empty(Venue.Orders);
    }
}
