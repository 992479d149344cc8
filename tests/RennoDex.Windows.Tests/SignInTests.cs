/*
 * Covers the sign-in life cycle of MainViewModel: an online login that loads the bootstrap data,
 * an offline start from the local cache, failed logins, navigation, maintenance refresh and
 * logout. Cache and settings live in the per-test data directory set by StubTest, so a second view
 * model in one test sees what the first saved. Server.StopAsync and RestartAsync take the server
 * away and bring it back mid-test.
 */
using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class SignInTests : StubTest
{
    [Fact]
    public async Task SignInLoadsTheBootstrapAndStartsOfflineFromTheCacheWhenTheServerIsGone()
    {
        using (var viewModel = new MainViewModel { ServerAddress = Server.ApiBaseUrl, Email = DemoVenue.Email })
        {
            // The --print-agent-setup window opens on the profile page, and sign-in keeps it there.
            viewModel.Navigate("profile");
            // Logging in does not move away from the page chosen before it.
            await viewModel.LoginAsync(DemoVenue.Password);
            Assert.Equal("profile", viewModel.CurrentPage);
            Assert.True(viewModel.IsAuthenticated);
            Assert.False(viewModel.IsOffline);
            Assert.Equal(("Демо-кафе", "Касса 1", "Айгерим Кассир"), (viewModel.LocationName, viewModel.RegisterName, viewModel.Profile?.DisplayName));
            Assert.Equal(5, viewModel.Menu.Count);
            Assert.Equal(3, viewModel.Tables.Count);
        }
        // The first window has cached the bootstrap; with the server stopped, the next login can
        // only be served from that cache.
        await Server.StopAsync();

        // A new window takes the address and e-mail from the saved settings.
        using var offline = new MainViewModel();
        // No address or e-mail is set on this instance, so both must come from the saved settings.
        await offline.LoginAsync(DemoVenue.Password);
        Assert.Equal(Server.ApiBaseUrl, offline.ServerAddress);
        Assert.True(offline.IsAuthenticated);
        Assert.True(offline.IsOffline);
        // An offline start still reports an error message, even though the user is signed in and
        // the 5 cached menu items are shown.
        Assert.True(offline.MessageIsError);
        Assert.Equal(5, offline.Menu.Count);

        // Once the server is back, the session started offline signs in again.
        await Server.RestartAsync();
        // MaintenanceAsync is what retries the online sign-in for a session that began offline.
        await offline.MaintenanceAsync();
        Assert.False(offline.IsOffline);
    }

    [Fact]
    public async Task WrongPasswordShowsTheServersMessage()
    {
        using var viewModel = new MainViewModel { ServerAddress = Server.ApiBaseUrl, Email = DemoVenue.Email };
        await viewModel.LoginAsync("wrong");
        Assert.False(viewModel.IsAuthenticated);
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("Неверный email или пароль", viewModel.Message);
        Assert.Empty(viewModel.Menu);
    }

    [Fact]
    public async Task NoServerAndNoCacheLeavesTheLoginFormOffline()
    {
        await Server.StopAsync();
        // With no server and an empty data directory there is nothing to fall back on:
        // authentication fails, but the form is flagged offline.
        using var viewModel = await SignedInAsync();
        Assert.False(viewModel.IsAuthenticated);
        Assert.True(viewModel.IsOffline);
        Assert.True(viewModel.MessageIsError);
    }

    [Fact]
    public async Task NavigationMaintenanceRefreshAndLogout()
    {
        using var viewModel = await SignedInAsync();
        viewModel.Navigate("orders");
        // An unknown page name is ignored and the previous page stays current.
        viewModel.Navigate("no-such-page");
        Assert.Equal("orders", viewModel.CurrentPage);

        lock (Venue.Gate) Venue.Menu.Add(new("p-soup", "SOU", "Суп", "Горячее", "порц", 150000));
        // Maintenance reloads the menu from the server and picks up the added soup: 5 + 1 = 6
        // items.
        await viewModel.MaintenanceAsync();
        Assert.Equal(6, viewModel.Menu.Count);

        await Server.StopAsync();
        // A failed maintenance call switches the session to offline instead of signing out.
        await viewModel.MaintenanceAsync();
        Assert.True(viewModel.IsOffline);
        await Server.RestartAsync();
        await viewModel.RefreshAsync();
        Assert.False(viewModel.IsOffline);
        Assert.Equal("Данные обновлены", viewModel.Message);
        viewModel.MessageDismiss();
        Assert.False(viewModel.HasMessage);

        viewModel.AddProduct(viewModel.Menu[0], null);
        viewModel.BeginPayment();
        // Logout clears the cart and the message and ends the server session; after it,
        // maintenance loads no menu.
        await viewModel.LogoutAsync();
        Assert.False(viewModel.IsAuthenticated);
        Assert.Equal((0, false), (viewModel.Cart.Count, viewModel.HasMessage));
        Assert.Empty(Venue.Sessions);
        await viewModel.MaintenanceAsync();
        Assert.Empty(viewModel.Menu);
    }
}
