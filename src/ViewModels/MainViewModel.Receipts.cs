using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public void OpenReceipt(SaleReceipt receipt) => throw new NotImplementedException("Issue 8: Receipts and refunds");
    public void CloseReceipt() => throw new NotImplementedException("Issue 8: Receipts and refunds");
    public Task RefundSelectedAsync() => throw new NotImplementedException("Issue 8: Receipts and refunds");
    public Task RetryFiscalAsync(FiscalOperation operation) => throw new NotImplementedException("Issue 8: Receipts and refunds");
}
