/*
 * Checks the workstation tools of a signed-in MainViewModel: the diagnostics report and the update
 * check against a manifest served over HTTPS by the test server. Each test signs in through the
 * local SignedInAsync, which first writes UpdateManifestUrl into the per-test settings so that the
 * check reads the server's manifest.
 */
using RennoDex.Stubs;
using RennoDex.Windows.Infrastructure;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class WorkstationTests : StubTest
{
    /// <summary>
    /// Declared with new, hiding StubTest.SignedInAsync; only calls made through this class get the
    /// saved manifest address.
    /// </summary>
    new async Task<MainViewModel> SignedInAsync()
    {
        // The manifest address is a workstation setting; here it points at the HTTPS stand-in.
        await new LocalStore().SaveSettingsAsync(new AppSettings { UpdateManifestUrl = Server.HttpsBaseUrl + "updates/windows/manifest.json" });
        return await base.SignedInAsync();
    }

    [Fact]
    public async Task DiagnosticsReportTheServerAndLocalStorageHealthyAndSayWhyPrintersFail()
    {
        using var viewModel = await SignedInAsync();
        await viewModel.RunDiagnosticsAsync();
        // Checks are keyed by their display name, so a duplicate name would make ToDictionary
        // throw.
        var checks = viewModel.Diagnostics!.Checks.ToDictionary(check => check.Name);
        Assert.True(checks["Сервер RennoDex"].Success);
        Assert.Equal("API и база данных доступны", checks["Сервер RennoDex"].Details);
        Assert.True(checks["Локальное хранилище"].Success);
        foreach (var printer in new[] { "Принтер чеков", "Принтер заказников" })
        {
            // Both printer checks are expected to fail and to give a non-empty reason.
            Assert.False(checks[printer].Success);
            Assert.NotEmpty(checks[printer].Details);
        }
        // With failing checks present, the report's summary is shown as an error message.
        Assert.True(viewModel.MessageIsError);
        Assert.Equal(viewModel.Diagnostics.Summary, viewModel.Message);
    }

    [Fact]
    public async Task AnOlderVersionIsNoUpdate()
    {
        using var viewModel = await SignedInAsync();
        await viewModel.CheckUpdatesAsync();
        Assert.False(viewModel.MessageIsError);
        // The served version is not newer than ApiClient.ClientVersion, so the message names the
        // installed version.
        Assert.Equal($"Установлена последняя версия {ApiClient.ClientVersion}", viewModel.Message);
    }

    [Fact]
    public async Task ANewerVersionWhoseFileDoesNotMatchItsHashIsRefused()
    {
        using var viewModel = await SignedInAsync();
        // Version 99.0.0 is newer than the client, which forces a download, and the hash set here
        // is one the served file does not match.
        lock (Venue.Gate) (Venue.UpdateVersion, Venue.UpdateSha256) = ("99.0.0", new string('0', 64));
        await viewModel.CheckUpdatesAsync();
        Assert.True(viewModel.MessageIsError);
        Assert.Equal("Контрольная сумма обновления не совпадает", viewModel.Message);
        Assert.False(viewModel.IsOffline);
        // A refused update must leave no installer in the temp folder and must not mark the
        // session offline.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "RennoDex-99.0.0.exe")));
    }
}
