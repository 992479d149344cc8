using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private void TryPrintKitchen(ServiceOrder order, string eventType) { }
    public void PrintReceipt(SaleReceipt receipt, bool copy) => throw new NotImplementedException("Issue 12: Printing");
    public Task PrintGuestOrderAsync(ServiceOrder order) => throw new NotImplementedException("Issue 12: Printing");
    public Task PrintCustomerPrecheckAsync(ServiceOrder order) => throw new NotImplementedException("Issue 12: Printing");
    public void PrintShiftReport() => throw new NotImplementedException("Issue 12: Printing");
    public void RefreshPrinterOptions(bool showMessage) => throw new NotImplementedException("Issue 12: Printing");
    public Task SavePrinterSettingsAsync() => throw new NotImplementedException("Issue 12: Printing");
    public void TestReceiptPrinter() => throw new NotImplementedException("Issue 12: Printing");
    public void TestKitchenPrinter() => throw new NotImplementedException("Issue 12: Printing");
}
