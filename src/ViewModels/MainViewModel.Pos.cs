using RennoDex.Windows.Domain;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>The till locks itself after this long without a click or key.</summary>
    private static readonly TimeSpan PosIdleLockAfter = TimeSpan.FromMinutes(5);
    private DateTimeOffset? _postKitchenLockDeadline;

    /// <summary>Staff of the current location and register, reloaded with the bootstrap.</summary>
    public IReadOnlyList<PosUser> PosUsers { get; private set; } = [];
    /// <summary>The staff member the PIN is entered for.</summary>
    public string? SelectedPosUserId { get; set; }
    /// <summary>The staff member who unlocked the till; null while it is locked.</summary>
    public PosSession? PosSession { get; private set; }
    public bool IsPosUnlocked => PosSession is not null;

    /// <summary>
    /// Signs the chosen staff member in with the PIN; a refused PIN leaves the till locked with the
    /// server's message. An empty PIN is refused before any call.
    /// </summary>
    public async Task UnlockPosAsync(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            Show("Введите PIN", true);
            return;
        }
        if (PosUsers.FirstOrDefault(user => user.Id == SelectedPosUserId) is not { } chosen)
        {
            Show("Выберите сотрудника", true);
            return;
        }
        await RunAsync(async () =>
        {
            var response = await _api.PosLoginAsync(chosen.Id, LocationId, RegisterId, pin, _lifetime.Token);
            SetPosSession(response.User);
            Show($"Касса разблокирована: {response.User.Name}");
        });
    }

    /// <summary>Locks the till; the deadline of the last kitchen send goes with the staff member who made it.</summary>
    public void LockPos()
    {
        _postKitchenLockDeadline = null;
        SetPosSession(null);
    }

    /// <summary>Called by the window every second: once the deadline set after a kitchen send has passed, the till locks.</summary>
    public void CheckPostKitchenLock()
    {
        if (_postKitchenLockDeadline is not { } deadline || DateTimeOffset.Now < deadline) return;
        _postKitchenLockDeadline = null;
        LockPos();
    }

    /// <summary>A step of MaintenanceAsync: locks the till after <see cref="PosIdleLockAfter"/> without activity.</summary>
    private void LockPosWhenIdle()
    {
        if (IsPosUnlocked && DateTimeOffset.Now - _lastActivity >= PosIdleLockAfter) LockPos();
    }

    /// <summary>A step of RefreshCoreAsync. The list is replaced only when it changed, so the choosers keep their selection.</summary>
    private async Task LoadPosUsersAsync()
    {
        var users = (await _api.GetPosUsersAsync(LocationId, RegisterId, _lifetime.Token)).Users;
        if (users.SequenceEqual(PosUsers)) return;
        PosUsers = users;
        OnPropertyChanged(nameof(PosUsers));
    }

    private void SetPosSession(PosSession? session)
    {
        PosSession = session;
        OnPropertyChanged(nameof(PosSession));
        OnPropertyChanged(nameof(IsPosUnlocked));
    }
}
