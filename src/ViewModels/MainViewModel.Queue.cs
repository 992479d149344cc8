using System.Text.Json;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private IReadOnlyList<QueuedAction> _queuedActions = [];

    /// <summary>The outbox as the Queue page lists it, oldest first.</summary>
    public IReadOnlyList<QueuedAction> QueuedActions { get => _queuedActions; private set => Set(ref _queuedActions, value); }

    public Task SyncQueueAsync() => RunAsync(SyncQueueCoreAsync);

    /// <summary>Makes an action held for review due again and sends the queue.</summary>
    public Task RetryQueuedAsync(QueuedAction action) => RunAsync(async () =>
    {
        await _store.RetryAsync(action.Id, _lifetime.Token);
        await SyncQueueCoreAsync();
    });

    public Task DiscardQueuedAsync(QueuedAction action) => RunAsync(async () =>
    {
        await _store.CompleteAsync(action.Id, _lifetime.Token);
        QueuedActions = await _store.AllQueuedAsync(_lifetime.Token);
        Show("Операция удалена из очереди");
    });

    /// <summary>
    /// Sends the due actions oldest first. An accepted action leaves the outbox and a refused one waits
    /// for review; a network failure schedules it and every action after it again, so none overtakes it.
    /// </summary>
    private async Task SyncQueueCoreAsync()
    {
        await ResumeOfflineSessionAsync();
        var pending = await _store.PendingAsync(_lifetime.Token);
        int sent = 0, refused = 0;
        var tickets = new List<ServiceOrder>();
        for (var index = 0; index < pending.Count; index++)
        {
            try
            {
                using var document = JsonDocument.Parse(pending[index].Json);
                // A kitchen step's ticket lists what its order has not yet sent, so the order is loaded again just before it.
                var kitchenOrderId = document.RootElement.GetProperty("action").GetString() is "confirm_order" or "transition_order" ? document.RootElement.GetProperty("orderId").GetString() : null;
                if (kitchenOrderId is not null) await QuietAsync(RefreshCoreAsync);
                var kitchenOrder = Orders.FirstOrDefault(order => order.Id == kitchenOrderId);
                await _api.MobileActionAsync(document.RootElement.Clone(), _lifetime.Token);
                IsOffline = false;
                await _store.CompleteAsync(pending[index].Id, _lifetime.Token);
                sent++;
                if (kitchenOrder is not null) tickets.Add(kitchenOrder);
            }
            catch (ApiException exception) when (exception.StatusCode != 401)
            {
                IsOffline = false;
                await _store.MarkFailedAsync(pending[index].Id, exception.Message, true, _lifetime.Token);
                refused++;
            }
            // Without a session (401) the action was not refused: it stays pending like one the network lost.
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or ApiException { StatusCode: 401 } && !_lifetime.IsCancellationRequested)
            {
                IsOffline = true;
                foreach (var action in pending.Skip(index))
                    await _store.MarkFailedAsync(action.Id, exception.Message, false, _lifetime.Token);
                break;
            }
        }
        QueuedActions = await _store.AllQueuedAsync(_lifetime.Token);
        if (sent > 0) await RefreshCoreAsync();
        if (refused > 0) Show($"Сервер отклонил операций из очереди: {refused}; проверьте их на странице «Очередь»", true);
        else if (sent > 0) Show($"Отправлено операций из очереди: {sent}");
        // Printed last, as after an order sent online, so a ticket that fails is the message shown.
        if (_settings.AutoPrintKitchenTicket && !_settings.PrintAgentEnabled)
            foreach (var order in tickets)
                TryPrintKitchen(order with { Lines = UnsentLines(order.Lines) }, order.Lines.Any(line => line.SentQuantityMilli > 0) ? "added" : "submitted");
    }

    /// <summary>
    /// Sends a mobile action. When the server cannot be reached and the action carries an operation id,
    /// it is kept in the outbox under that id together with the actions that must follow it, the app goes
    /// offline and the cashier is told; null then. Without an operation id it could not safely be sent
    /// twice, so the failure goes on to the caller.
    /// </summary>
    private async Task<JsonElement?> SendOrQueueAsync(object payload, params object[] followingActions)
    {
        try
        {
            return await _api.MobileActionAsync(payload, _lifetime.Token);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !_lifetime.IsCancellationRequested && OperationId(payload).Length > 0)
        {
            foreach (var action in followingActions.Prepend(payload))
                await _store.EnqueueAsync(action, OperationId(action), _lifetime.Token);
            QueuedActions = await _store.AllQueuedAsync(_lifetime.Token);
            IsOffline = true;
            Show("Нет связи с сервером RennoDex: операция сохранена и будет отправлена, когда связь восстановится", true);
            return null;
        }
    }

    /// <summary>The payload's idempotency key: operationId, else lifecycleOperationId, else clientOrderId; "" without one.</summary>
    private static string OperationId(object payload)
    {
        var body = JsonSerializer.SerializeToElement(payload);
        foreach (var name in new[] { "operationId", "lifecycleOperationId", "clientOrderId" })
            if (body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } id)
                return id;
        return "";
    }
}
