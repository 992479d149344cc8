using RennoDex.Windows.Domain;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Ids of the preorders and additions awaiting an answer that a poll has already returned.</summary>
    private readonly HashSet<string> _seenGuestRequests = [];
    private bool _hasGuestPreorderAlert;

    public IReadOnlyList<GuestPreorder> GuestPreorders => _bootstrap?.GuestPreorders ?? [];
    public IReadOnlyList<GuestOrderAddition> GuestOrderAdditions => _bootstrap?.GuestOrderAdditions ?? [];
    public bool HasGuestPreorderAlert { get => _hasGuestPreorderAlert; private set => Set(ref _hasGuestPreorderAlert, value); }

    public void OpenGuestPreorders()
    {
        HasGuestPreorderAlert = false;
        Navigate("preorders");
    }

    public void GuestPreorderAlertDismiss() => HasGuestPreorderAlert = false;

    public Task AcceptGuestPreorderAsync(GuestPreorder preorder) =>
        RunAsync(() => SendActionAsync(new { action = "accept_guest_preorder", preorderId = preorder.Id, registerId = RegisterId }, $"QR-заказ {preorder.Number} принят"));

    public Task RejectGuestPreorderAsync(GuestPreorder preorder, string reason) =>
        RunAsync(() => SendActionAsync(new { action = "reject_guest_preorder", preorderId = preorder.Id, reason }, $"QR-заказ {preorder.Number} отклонён"));

    public Task AcceptGuestAdditionAsync(GuestOrderAddition addition) =>
        RunAsync(() => SendActionAsync(new { action = "accept_guest_order_addition", additionId = addition.Id }, $"Дозаказ к заказу {addition.OrderNumber} принят"));

    public Task RejectGuestAdditionAsync(GuestOrderAddition addition) =>
        RunAsync(() => SendActionAsync(new { action = "reject_guest_order_addition", additionId = addition.Id }, $"Дозаказ к заказу {addition.OrderNumber} отклонён"));

    /// <summary>
    /// A maintenance step: takes the guest preorders and additions of the current location, and raises
    /// the alert when one awaiting an answer was not returned before.
    /// </summary>
    private async Task PollGuestPreordersAsync()
    {
        var response = await _api.GuestPreordersAsync(LocationId, _lifetime.Token);
        if (_bootstrap is null) return;
        _bootstrap = _bootstrap with { GuestPreorders = response.GuestPreorders, GuestOrderAdditions = response.GuestOrderAdditions ?? [] };
        var waiting = response.GuestPreorders.Where(preorder => preorder.CanRespond).Select(preorder => preorder.Id)
            .Concat(GuestOrderAdditions.Where(addition => addition.CanRespond).Select(addition => addition.Id));
        // Count runs over every id, so each one is marked seen.
        if (waiting.Count(_seenGuestRequests.Add) > 0)
            HasGuestPreorderAlert = true;
        OnPropertyChanged(nameof(GuestPreorders));
        OnPropertyChanged(nameof(GuestOrderAdditions));
    }
}
