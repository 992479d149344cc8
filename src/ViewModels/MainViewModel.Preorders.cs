using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public void OpenGuestPreorders() => throw new NotImplementedException("Issue 9: Guest QR preorders");
    public void GuestPreorderAlertDismiss() => throw new NotImplementedException("Issue 9: Guest QR preorders");
    public Task AcceptGuestPreorderAsync(GuestPreorder preorder) => throw new NotImplementedException("Issue 9: Guest QR preorders");
    public Task RejectGuestPreorderAsync(GuestPreorder preorder, string reason) => throw new NotImplementedException("Issue 9: Guest QR preorders");
    public Task AcceptGuestAdditionAsync(GuestOrderAddition addition) => throw new NotImplementedException("Issue 9: Guest QR preorders");
    public Task RejectGuestAdditionAsync(GuestOrderAddition addition) => throw new NotImplementedException("Issue 9: Guest QR preorders");
}
