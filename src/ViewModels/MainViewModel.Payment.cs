using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private bool _kaspiReconciliationRunning;

    public string KaspiPosStatus { get; private set; } = "";

    public void BeginPayment() => throw new NotImplementedException("Issue 6: Payment and fiscalization");
    public void ClosePayment() => throw new NotImplementedException("Issue 6: Payment and fiscalization");
    public Task PayOrderAsync(string method) => throw new NotImplementedException("Issue 6: Payment and fiscalization");
    private static void EnsureFiscalized(KostFiscalConfirmation fiscal) => throw new NotImplementedException("Issue 6: Payment and fiscalization");
    private object BuildPayOrderPayload(string orderId, string saleOperationId, string shiftId, string registerId, string method, long amountTiyn, KaspiPaymentConfirmation? terminal, KostFiscalConfirmation? fiscal) => throw new NotImplementedException("Issue 6: Payment and fiscalization");
    private Task<(KaspiSmartPosClient Client, KaspiPosCredentials Credentials, KaspiDeviceInfo Device)> OpenKaspiSessionAsync() => throw new NotImplementedException("Issue 6: Payment and fiscalization");
}
