using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private DateTimeOffset? _postKitchenLockDeadline;

    public bool IsPosUnlocked => false;

    public Task UnlockPosAsync(string pin) => throw new NotImplementedException("Issue 3: POS PIN lock");
    public void LockPos() => throw new NotImplementedException("Issue 3: POS PIN lock");
    public void CheckPostKitchenLock() => throw new NotImplementedException("Issue 3: POS PIN lock");
}
