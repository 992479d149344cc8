using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public Task SaveHallAsync() => throw new NotImplementedException("Issue 11: Halls and tables");
    public Task SaveTableAsync() => throw new NotImplementedException("Issue 11: Halls and tables");
}
