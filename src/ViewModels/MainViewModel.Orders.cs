using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>The order shown on the Orders page's document panel.</summary>
    public ServiceOrder? SelectedOrder { get; private set; }
    public bool IsOrderDocumentOpen => SelectedOrder is not null;

    public void OpenOrderDocument(ServiceOrder order)
    {
        SelectedOrder = order;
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
        ClearCart();
        _currentOrder = _editingOrder = order;
        IsPickupMode = order.OrderType is OrderTypePickup;
        Table = order.TableId;
        Guests = order.Guests;
        IsVip = order.IsVip;
        foreach (var line in order.Lines.Where(line => line.Status == "active"))
            Cart.Add(new OrderLine
            {
                Id = line.Id, ProductId = line.ProductId, ProductName = line.ProductName, Unit = line.Unit, QuantityMilli = line.QuantityMilli,
                UnitPriceTiyn = line.UnitPriceTiyn, Comment = line.Comment, OriginalQuantityMilli = line.OriginalQuantityMilli,
                SentQuantityMilli = line.SentQuantityMilli, CancelledQuantityMilli = line.CancelledQuantityMilli, PendingQuantityMilli = line.PendingQuantityMilli,
                StopListed = line.StopListed, StopListConfirmed = line.StopListConfirmed, Course = line.Course, Modifiers = [.. line.Modifiers],
                Status = line.Status, ServerQuantityMilli = line.QuantityMilli
            });
        CloseOrderDocument();
        Navigate("pos");
        OnPropertyChanged(string.Empty);
    }
    public Task MoveSelectedOrderAsync() => throw new NotImplementedException("Issue 5: Order documents");
    public Task TransferSelectedOrderAsync() => throw new NotImplementedException("Issue 5: Order documents");
    public Task MarkReadyAsync(ServiceOrder order) => throw new NotImplementedException("Issue 5: Order documents");
    public Task CancelOrderAsync(ServiceOrder order) => throw new NotImplementedException("Issue 5: Order documents");
}
