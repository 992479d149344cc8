using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public void OpenOrderDocument(ServiceOrder order) => throw new NotImplementedException("Issue 5: Order documents");
    public void CloseOrderDocument() => throw new NotImplementedException("Issue 5: Order documents");
    public void EditSelectedOrder() => throw new NotImplementedException("Issue 5: Order documents");
    public Task MoveSelectedOrderAsync() => throw new NotImplementedException("Issue 5: Order documents");
    public Task TransferSelectedOrderAsync() => throw new NotImplementedException("Issue 5: Order documents");
    public Task MarkReadyAsync(ServiceOrder order) => throw new NotImplementedException("Issue 5: Order documents");
    public Task CancelOrderAsync(ServiceOrder order) => throw new NotImplementedException("Issue 5: Order documents");
}
