using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private const string OrderTypeDineIn = "dine_in";
    private const string OrderTypePickup = "pickup";
    private const int KitchenDeliveryMinutes = 15;
    private ServiceOrder? _currentOrder;
    private ServiceOrder? _editingOrder;

    public System.Collections.ObjectModel.ObservableCollection<OrderLine> Cart { get; } = [];
    public bool IsPickupMode { get; set; }
    public string? Table { get; set; }
    public string? SelectedTenant { get; set; }
    public bool IsVip { get; set; }
    public int Guests { get; set; } = 1;

    public IReadOnlyList<ModifierGroup> ApplicableModifierGroups(MenuProduct product) => throw new NotImplementedException("Issue 4: Cart and kitchen orders");
    public void AddProduct(MenuProduct product, ModifierOption[]? options) => throw new NotImplementedException("Issue 4: Cart and kitchen orders");
    public void ChangeQuantity(OrderLine line, int deltaMilli) => throw new NotImplementedException("Issue 4: Cart and kitchen orders");
    public void ToggleDiscount() => throw new NotImplementedException("Issue 4: Cart and kitchen orders");
    public Task SetVipAsync(bool value) => throw new NotImplementedException("Issue 4: Cart and kitchen orders");
    public Task RemoveOrderLineAsync(OrderLine line) => throw new NotImplementedException("Issue 4: Cart and kitchen orders");
    /// <summary>Starts a new sale: the cart empties and the POS page leaves append mode.</summary>
    public void ClearCart()
    {
        Cart.Clear();
        _currentOrder = _editingOrder = null;
        IsVip = false;
        Guests = 1;
        OnPropertyChanged(string.Empty);
    }
    public Task SaveOrderAsync(bool submit) => throw new NotImplementedException("Issue 4: Cart and kitchen orders");
}
