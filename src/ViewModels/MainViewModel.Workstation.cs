using System.Diagnostics;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private const string SupportUrl = "https://rennodex.example/support";
    private WorkstationDiagnostics? _diagnostics;

    public WorkstationDiagnostics? Diagnostics { get => _diagnostics; private set => Set(ref _diagnostics, value); }

    /// <summary>
    /// Checks the server, local storage, printers and disk; each failed check carries its reason.
    /// </summary>
    public async Task RunDiagnosticsAsync()
    {
        await RunAsync(async () =>
        {
            Diagnostics = await new WorkstationDoctor().CheckAsync(_api, _store, _printer, _settings, _lifetime.Token);
            Show(Diagnostics.Summary, !Diagnostics.IsHealthy);
        });
    }

    /// <summary>
    /// Reads the manifest at the settings' address; a newer version is downloaded, its hash
    /// checked, and only then its installer started.
    /// </summary>
    public async Task CheckUpdatesAsync()
    {
        await RunAsync(async () =>
        {
            var updates = new UpdateService();
            UpdateManifest? manifest;
            string installer;
            try
            {
                manifest = await updates.CheckAsync(_settings.UpdateManifestUrl, _lifetime.Token);
                if (manifest is null)
                {
                    Show($"Установлена последняя версия {ApiClient.ClientVersion}");
                    return;
                }
                installer = await updates.DownloadVerifiedAsync(manifest, _lifetime.Token);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !_lifetime.IsCancellationRequested)
            {
                // The update server is not the RennoDex API: its failure must not mark the app offline.
                throw new InvalidOperationException("Сервер обновлений недоступен: " + exception.Message, exception);
            }
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            Show($"Загружена версия {manifest.Version}, запущена установка");
        });
    }

    public void OpenSupport() => Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true });
}
