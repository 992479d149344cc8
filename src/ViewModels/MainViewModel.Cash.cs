using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public Task OpenShiftAsync() => throw new NotImplementedException("Issue 7: Cash shift");
    public Task CloseShiftAsync() => throw new NotImplementedException("Issue 7: Cash shift");
    public Task CashEventAsync(string kind) => throw new NotImplementedException("Issue 7: Cash shift");
    public Task RefreshCashReportAsync() => throw new NotImplementedException("Issue 7: Cash shift");
}
