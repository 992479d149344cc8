using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public Task SavePrintAgentAsync() => throw new NotImplementedException("Issue 13: Print agent");
}
