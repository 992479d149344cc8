using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public Task SyncQueueAsync() => throw new NotImplementedException("Issue 10: Offline queue");
    public Task RetryQueuedAsync(QueuedAction action) => throw new NotImplementedException("Issue 10: Offline queue");
    public Task DiscardQueuedAsync(QueuedAction action) => throw new NotImplementedException("Issue 10: Offline queue");
}
