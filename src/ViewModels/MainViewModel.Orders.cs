/*
 * Drives the Orders page's document panel and the actions on a single order. Opening or closing
 * the panel sets SelectedOrder. Move, transfer, mark-ready and cancel each check the order's own
 * flags or the chosen target, then send one action with the order's Version as expectedVersion
 * through SendActionAsync inside RunAsync. EditSelectedOrder instead copies the order into the POS
 * cart and switches to that page.
 */
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>The order shown on the Orders page's document panel.</summary>
    public ServiceOrder? SelectedOrder { get; private set; }
    public bool IsOrderDocumentOpen => SelectedOrder is not null;

    public void OpenOrderDocument(ServiceOrder order)
    {
        SelectedOrder = order;
        // Both notices are raised by hand because SelectedOrder's setter raises none, and
        // IsOrderDocumentOpen is derived from it.
        OnPropertyChanged(nameof(SelectedOrder));
        OnPropertyChanged(nameof(IsOrderDocumentOpen));
    }

    public void CloseOrderDocument()
    {
        SelectedOrder = null;
        OnPropertyChanged(nameof(SelectedOrder));
        OnPropertyChanged(nameof(IsOrderDocumentOpen));
    }

    /// <summary>Loads the shown order into the POS page in append mode: its lines keep their server quantity, and a save sends only what is added.</summary>
    public void EditSelectedOrder()
    {
        if (SelectedOrder is not { } order) return;
        if (!order.CanEdit)
        {
            Show($"Заказ {order.Number} нельзя изменить: {order.StatusTitle}", true);
            return;
        }
        // The cart is emptied before the order's table, guests, VIP flag and lines are copied in.
        ClearCart();
        _currentOrder = _editingOrder = order;
        IsPickupMode = order.OrderType is OrderTypePickup;
        Table = order.TableId;
        Guests = order.Guests;
        IsVip = order.IsVip;
        // Only lines with status "active" are copied, each with its own new Modifiers list.
        // ServerQuantityMilli keeps the quantity as loaded, which is what append mode treats as
        // already on the server.
        foreach (var line in order.Lines.Where(line => line.Status == "active"))
            Cart.Add(new OrderLine
            {
                Id = line.Id, ProductId = line.ProductId, ProductName = line.ProductName, Unit = line.Unit, QuantityMilli = line.QuantityMilli,
                UnitPriceTiyn = line.UnitPriceTiyn, Comment = line.Comment, OriginalQuantityMilli = line.OriginalQuantityMilli,
                SentQuantityMilli = line.SentQuantityMilli, CancelledQuantityMilli = line.CancelledQuantityMilli, PendingQuantityMilli = line.PendingQuantityMilli,
                StopListed = line.StopListed, StopListConfirmed = line.StopListConfirmed, Course = line.Course, Modifiers = [.. line.Modifiers],
                Status = line.Status, ServerQuantityMilli = line.QuantityMilli
            });
        // The empty property name raises a change notice for every property, since Table, Guests,
        // IsVip and the cart were all set above.
        CloseOrderDocument();
        Navigate("pos");
        OnPropertyChanged(string.Empty);
    }

    /// <summary>The table chosen on the document to move the order to.</summary>
    public string? MoveTargetTableId { get; set; }
    /// <summary>The staff member (from PosUsers) chosen on the document to hand the order to.</summary>
    public string? TransferTargetUserId { get; set; }
    /// <summary>The reason typed on the Orders page; the server refuses a cancel without one.</summary>
    public string CancelReason { get; set; } = "";

    public async Task MoveSelectedOrderAsync()
    {
        if (SelectedOrder is not { } order) return;
        // MoveTargetTableId must match a table in Tables, so a null or stale id shows a message
        // instead of sending.
        if (Tables.FirstOrDefault(table => table.Id == MoveTargetTableId) is not { } target)
        {
            Show("Выберите стол для переноса", true);
            return;
        }
        await RunAsync(() => SendActionAsync(new { action = "move_order", orderId = order.Id, expectedVersion = order.Version, tableId = target.Id }, $"Заказ {order.Number} перенесён: {target.Name}"));
    }

    public async Task TransferSelectedOrderAsync()
    {
        if (SelectedOrder is not { } order) return;
        if (PosUsers.FirstOrDefault(user => user.Id == TransferTargetUserId) is not { } target)
        {
            Show("Выберите сотрудника", true);
            return;
        }
        await RunAsync(() => SendActionAsync(new { action = "transfer_order", orderId = order.Id, expectedVersion = order.Version, posUserId = target.Id }, $"Заказ {order.Number} передан: {target.Name}"));
    }

    public async Task MarkReadyAsync(ServiceOrder order)
    {
        if (!order.CanMarkReady)
        {
            Show($"Заказ {order.Number} нельзя отметить готовым: {order.StatusTitle}", true);
            return;
        }
        await RunAsync(() => SendActionAsync(new { action = "mark_order_ready", orderId = order.Id, expectedVersion = order.Version }, $"Заказ {order.Number} готов"));
    }

    public async Task CancelOrderAsync(ServiceOrder order)
    {
        if (!order.CanCancel)
        {
            Show($"Заказ {order.Number} нельзя отменить: {order.StatusTitle}", true);
            return;
        }
        // CancelReason is trimmed but not checked here. It is cleared, with a notice raised by
        // hand because its setter raises none, only after success.
        if (await RunAsync(() => SendActionAsync(new { action = "cancel_order", orderId = order.Id, expectedVersion = order.Version, reason = CancelReason.Trim() }, $"Заказ {order.Number} отменён")))
        {
            CancelReason = "";
            OnPropertyChanged(nameof(CancelReason));
        }
    }
}
