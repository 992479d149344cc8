/*
 * Till-lock tests sign in, pick POS user pu-2 and unlock with that user's PIN, then check each way
 * the till locks again: LockPos, the deadline set after a kitchen send, and idleness detected by
 * MaintenanceAsync. Private lock fields are set by reflection, which moves a deadline or the last
 * activity into the past without waiting.
 */
using System.Reflection;
using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class PosLockTests : StubTest
{
    /// <summary>
    /// Hides the base sign-in so every test here starts with pu-2 selected; the PIN 2222 used below
    /// belongs to that user.
    /// </summary>
    new async Task<MainViewModel> SignedInAsync()
    {
        var viewModel = await base.SignedInAsync();
        viewModel.SelectedPosUserId = "pu-2";
        return viewModel;
    }

    /// <summary>
    /// Throws a null reference exception if the named private field no longer exists on
    /// MainViewModel.
    /// </summary>
    static void SetField(MainViewModel viewModel, string name, object value) =>
        typeof(MainViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(viewModel, value);

    [Fact]
    public async Task TheRightPinUnlocksTheTillForThatStaffMemberAndLockPosLocksIt()
    {
        using var viewModel = await SignedInAsync();
        Assert.Equal(3, viewModel.PosUsers.Count);
        Assert.False(viewModel.IsPosUnlocked);

        await viewModel.UnlockPosAsync("2222");
        Assert.True(viewModel.IsPosUnlocked);
        Assert.Equal(("Данияр Ахметов", "reg-1"), (viewModel.PosSession?.Name, viewModel.PosSession?.RegisterId));

        viewModel.LockPos();
        Assert.False(viewModel.IsPosUnlocked);
        Assert.Null(viewModel.PosSession);
    }

    [Fact]
    public async Task AnEmptyPinIsRefusedBeforeAnyCallAndAWrongPinKeepsTheTillLocked()
    {
        using var viewModel = await SignedInAsync();
        await viewModel.UnlockPosAsync("");
        Assert.Equal("Введите PIN", viewModel.Message);
        // An empty PIN must be refused locally, so the server records no PIN failure.
        lock (Venue.Gate) Assert.Empty(Venue.PinFailures);

        await viewModel.UnlockPosAsync("1111");
        Assert.False(viewModel.IsPosUnlocked);
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("Неверный PIN", viewModel.Message);
    }

    [Fact]
    public async Task TheTillLocksOncePastTheKitchenDeadlineAndWhenIdle()
    {
        using var viewModel = await SignedInAsync();
        await viewModel.UnlockPosAsync("2222");
        // SubmitCartAfterCustomerAsync sets the deadline 30 s after a kitchen send.
        SetField(viewModel, "_postKitchenLockDeadline", (DateTimeOffset?)DateTimeOffset.Now.AddSeconds(30));
        viewModel.CheckPostKitchenLock();
        Assert.True(viewModel.IsPosUnlocked);
        SetField(viewModel, "_postKitchenLockDeadline", (DateTimeOffset?)DateTimeOffset.Now.AddSeconds(-1));
        viewModel.CheckPostKitchenLock();
        Assert.False(viewModel.IsPosUnlocked);

        // Locking drops the deadline, so it never locks the next staff member out.
        SetField(viewModel, "_postKitchenLockDeadline", (DateTimeOffset?)DateTimeOffset.Now.AddSeconds(-1));
        viewModel.LockPos();
        await viewModel.UnlockPosAsync("2222");
        viewModel.CheckPostKitchenLock();
        Assert.True(viewModel.IsPosUnlocked);
        // Maintenance right after unlocking sees recent activity and keeps the till open, but with
        // the last activity six minutes back it locks the till.
        await viewModel.MaintenanceAsync();
        Assert.True(viewModel.IsPosUnlocked);
        SetField(viewModel, "_lastActivity", DateTimeOffset.Now.AddMinutes(-6));
        await viewModel.MaintenanceAsync();
        Assert.False(viewModel.IsPosUnlocked);
    }
}
