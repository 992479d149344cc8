using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public Task RunDiagnosticsAsync() => throw new NotImplementedException("Issue 15: Workstation");
    public Task CheckUpdatesAsync() => throw new NotImplementedException("Issue 15: Workstation");
    public void OpenSupport() => throw new NotImplementedException("Issue 15: Workstation");
}
