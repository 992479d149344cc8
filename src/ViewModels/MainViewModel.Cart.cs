using RennoDex.Windows.Domain;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private const string OrderTypeDineIn = "dine_in";
    private const string OrderTypePickup = "takeaway";
    private const int KitchenDeliveryMinutes = 15;
    private ServiceOrder? _currentOrder;
    private ServiceOrder? _editingOrder;
    private bool _isPickupMode;
    private int _guests = 1;
    private bool _isVip;
    private string? _currentHallId;

    public System.Collections.ObjectModel.ObservableCollection<OrderLine> Cart { get; } = [];
    public bool IsPickupMode { get => _isPickupMode; set => Set(ref _isPickupMode, value); }
    public string? Table { get; set; }
    public string? SelectedTenant { get; set; }
    public bool IsVip { get => _isVip; set => Set(ref _isVip, value); }
    /// <summary>At least one guest.</summary>
    public int Guests { get => _guests; set => Set(ref _guests, Math.Max(1, value)); }
    /// <summary>Sent with the order; the server takes its discount off the order's total.</summary>
    public bool IsDiscount { get; private set; }
    public string PickupName { get; set; } = "";
    public string PickupPhone { get; set; } = "";
    public string PickupComment { get; set; } = "";
    public string RequestedPickupTime { get; set; } = "";
    public string CustomerSupportComment { get; set; } = "";
    public string CartTotalText => $"{Cart.Sum(line => line.LineTotalTiyn) / 100m:N2} ₸";

    /// <summary>The hall whose tables the POS page offers; the first hall until one is chosen.</summary>
    public string? CurrentHallId
    {
        get => _currentHallId ?? Halls.FirstOrDefault()?.Id;
        set { _currentHallId = value; OnPropertyChanged(nameof(CurrentHallId)); OnPropertyChanged(nameof(HallTables)); }
    }
    public IReadOnlyList<DiningTable> HallTables => Tables.Where(table => table.HallId == CurrentHallId).ToArray();

    /// <summary>The bootstrap's modifier groups linked to the product by its id or its name.</summary>
    public IReadOnlyList<ModifierGroup> ApplicableModifierGroups(MenuProduct product) =>
        (_bootstrap?.ModifierGroups ?? []).Where(group => group.LinkedDishes.Contains(product.Id) || group.LinkedDishes.Contains(product.Name)).ToArray();

    /// <summary>
    /// Adds one unit priced with the options' surcharges. A stop-listed product arrives here only after
    /// the window's confirmation, so it is added as confirmed.
    /// </summary>
    public void AddProduct(MenuProduct product, ModifierOption[]? options)
    {
        options ??= [];
        Cart.Add(new OrderLine
        {
            ProductId = product.Id, ProductName = product.Name, Unit = product.Unit, UnitPriceTiyn = product.PriceTiyn + options.Sum(option => option.SurchargeTiyn),
            Modifiers = [.. options.Select(option => option.Name)], StopListed = product.StopListed, StopListConfirmed = product.StopListed
        });
        OnPropertyChanged(nameof(CartTotalText));
    }

    /// <summary>The part already on the server goes down only through RemoveOrderLineAsync; a new line at zero leaves the cart.</summary>
    public void ChangeQuantity(OrderLine line, int deltaMilli)
    {
        line.QuantityMilli = Math.Max(line.QuantityMilli + deltaMilli, line.ServerQuantityMilli);
        if (line.QuantityMilli <= 0) Cart.Remove(line);
        // Replacing the item with itself redraws it, as OrderLine raises no change events.
        else Cart[Cart.IndexOf(line)] = line;
        OnPropertyChanged(nameof(CartTotalText));
    }

    public void ToggleDiscount()
    {
        IsDiscount = !IsDiscount;
        OnPropertyChanged(nameof(IsDiscount));
    }

    public Task SetVipAsync(bool value) => SetEditingVipAsync(value);

    private async Task SetEditingVipAsync(bool value)
    {
        IsVip = value;
        if (_editingOrder is null)
            return;
        // Read before the server call so the flag can go back to it.
        var previous = _editingOrder.IsVip;
        await RunAsync(() => SendActionAsync(new { action = "set_order_vip", orderId = _editingOrder.Id, expectedVersion = _editingOrder.Version, isVip = value }, value ? "Заказ отмечен как VIP" : "Отметка VIP снята"));
        // The VIP flag is kept only when the editing order reports the new value after the call;
        // otherwise it reverts.
        if (_editingOrder?.IsVip == value)
            return;
        IsVip = previous;
    }

    /// <summary>
    /// A line not yet on the server only leaves the cart; one on the server is cancelled there first,
    /// and a line the kitchen already has gets a cancel ticket.
    /// </summary>
    public async Task RemoveOrderLineAsync(OrderLine line)
    {
        if (line.ServerQuantityMilli > 0 && _editingOrder is { } order)
        {
            if (!await RunAsync(() => SendActionAsync(new { action = "cancel_order_line", orderId = order.Id, lineId = line.Id, expectedVersion = order.Version }, $"Позиция «{line.ProductName}» отменена")))
                return;
            if (line.SentQuantityMilli > 0 && _settings.AutoPrintKitchenTicket && !_settings.PrintAgentEnabled)
                TryPrintKitchen(order with { Lines = [line] }, "cancelled");
        }
        Cart.Remove(line);
        OnPropertyChanged(nameof(CartTotalText));
    }

    /// <summary>Starts a new sale: the cart empties and the POS page leaves append mode.</summary>
    public void ClearCart()
    {
        Cart.Clear();
        _currentOrder = _editingOrder = null;
        IsVip = false;
        IsDiscount = false;
        Guests = 1;
        PickupName = PickupPhone = PickupComment = RequestedPickupTime = CustomerSupportComment = "";
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Saves the cart as a draft (false) or sends it to the kitchen (true). A new order takes a new
    /// operation id as its id; in append mode the editing order's id is used and only what the cart
    /// adds to it is sent: new lines, and the increase of a line already on the server as a line of its own.
    /// </summary>
    public async Task SaveOrderAsync(bool submit)
    {
        var appendMode = _editingOrder is not null;
        var added = Cart.Where(line => line.QuantityMilli > line.ServerQuantityMilli)
            .Select(line => line.ServerQuantityMilli == 0 ? line : new OrderLine
            {
                ProductId = line.ProductId, ProductName = line.ProductName, Unit = line.Unit, UnitPriceTiyn = line.UnitPriceTiyn, Comment = line.Comment,
                Course = line.Course, Modifiers = line.Modifiers, QuantityMilli = line.QuantityMilli - line.ServerQuantityMilli
            }).ToArray();
        if (!appendMode && added.Length == 0)
        {
            Show("Добавьте позиции в заказ", true);
            return;
        }
        if (!IsPickupMode && string.IsNullOrWhiteSpace(Table))
        {
            Show("Выберите стол", true);
            return;
        }
        // Options go by name (the server prices them from its modifier groups) and quantities in
        // thousandths; the stock and station fields have no source here and stay empty.
        var additions = added.Select(line => (line.ProductId, line.ProductName, Guid.Empty, string.Join(", ", line.Modifiers), "", "", line.Unit, "", "", 0,
            line.Comment, line.UnitPriceTiyn / 100m, line.QuantityMilli, true, Array.Empty<ServiceLine>())).ToArray();
        var orderId = _editingOrder?.Id ?? Guid.NewGuid().ToString();
        await RunAsync(() => SubmitCartAfterCustomerAsync(submit, orderId, appendMode, additions, UnsentLines(Cart), PickupName, PickupPhone, PickupComment, RequestedPickupTime, CustomerSupportComment));
    }

    /// <summary>Each active line's quantity not yet sent to the kitchen (QuantityMilli − SentQuantityMilli): the lines of a kitchen ticket.</summary>
    private static OrderLine[] UnsentLines(IEnumerable<OrderLine> lines) => lines.Where(line => line.Status == "active" && line.QuantityMilli > line.SentQuantityMilli)
        .Select(line => new OrderLine
        {
            Id = line.Id, ProductId = line.ProductId, ProductName = line.ProductName, Unit = line.Unit, UnitPriceTiyn = line.UnitPriceTiyn, Comment = line.Comment,
            Course = line.Course, Modifiers = line.Modifiers, QuantityMilli = line.QuantityMilli - line.SentQuantityMilli
        }).ToArray();
}
