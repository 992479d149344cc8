using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Kaspi card edits not yet saved; null shows the saved settings.</summary>
    private KaspiPosSettings? _kaspiForm;
    /// <summary>The Kost Kassa card as last read from the register's settings, without the token.</summary>
    private KostKassaClientSettings _kostKassaForm = new();

    public string KostKassaToken { private get; set; } = "";

    private KaspiPosSettings KaspiForm => _kaspiForm ?? _settings.KaspiPos;
    public string KaspiHost { get => KaspiForm.Host; set => _kaspiForm = KaspiForm with { Host = value }; }
    public int KaspiPort { get => KaspiForm.Port; set => _kaspiForm = KaspiForm with { Port = value }; }
    public string KaspiCashDeskName { get => KaspiForm.CashDeskName; set => _kaspiForm = KaspiForm with { CashDeskName = value }; }
    public bool KaspiAllowCertificateNameMismatch { get => KaspiForm.AllowCertificateNameMismatch; set => _kaspiForm = KaspiForm with { AllowCertificateNameMismatch = value }; }

    public string KostKassaBaseUrl { get => _kostKassaForm.BaseUrl; set => _kostKassaForm = _kostKassaForm with { BaseUrl = value }; }
    public string KostKassaCashboxId { get => _kostKassaForm.CashboxId; set => _kostKassaForm = _kostKassaForm with { CashboxId = value }; }
    public bool KostKassaEnabled { get => _kostKassaForm.Enabled; set => _kostKassaForm = _kostKassaForm with { Enabled = value }; }
    public bool KostKassaAllowNonFiscal { get => _kostKassaForm.AllowNonFiscal; set => _kostKassaForm = _kostKassaForm with { AllowNonFiscal = value }; }

    public async Task SaveKaspiSettingsAsync()
    {
        await RunAsync(async () =>
        {
            _settings = _settings with { KaspiPos = KaspiForm.Validate() };
            await _store.SaveSettingsAsync(_settings, _lifetime.Token);
            _kaspiForm = null;
            Show("Настройки Kaspi POS сохранены");
        });
    }

    /// <summary>Registers the cash desk named in the saved settings and keeps the terminal's tokens (DPAPI, Windows only).</summary>
    public async Task RegisterKaspiPosAsync()
    {
        await RunAsync(async () =>
        {
            using var client = new KaspiSmartPosClient(_settings.KaspiPos);
            var credentials = await ReachAsync("Kaspi Smart POS недоступен", () => client.RegisterAsync(client.Settings.CashDeskName, _lifetime.Token));
            await _store.SaveKaspiCredentialsAsync(credentials, _lifetime.Token);
            Show("Касса зарегистрирована на Kaspi Smart POS");
        });
    }

    /// <summary>Reads the terminal's device info with the stored tokens, renewing them first once they have expired.</summary>
    public async Task TestKaspiPosAsync()
    {
        await RunAsync(async () =>
        {
            using var client = new KaspiSmartPosClient(_settings.KaspiPos);
            var credentials = await _store.LoadKaspiCredentialsAsync(_lifetime.Token)
                ?? throw new InvalidOperationException("Сначала зарегистрируйте кассу на Kaspi Smart POS");
            if (credentials.ExpirationDate > 0 && credentials.ExpirationDate <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                credentials = await ReachAsync("Kaspi Smart POS недоступен", () => client.RefreshCredentialsAsync(client.Settings.CashDeskName, credentials.RefreshToken, _lifetime.Token));
                await _store.SaveKaspiCredentialsAsync(credentials, _lifetime.Token);
            }
            var device = await ReachAsync("Kaspi Smart POS недоступен", () => client.DeviceInfoAsync(credentials.AccessToken, _lifetime.Token));
            Show($"Kaspi Smart POS на связи, терминал {device.TerminalId}");
        });
    }

    /// <summary>Sends the card with the typed token for the current register; enabled settings must pass their checks first.</summary>
    public async Task SaveKostKassaSettingsAsync()
    {
        await RunAsync(async () =>
        {
            var settings = _kostKassaForm with { Token = KostKassaToken.Trim() };
            if (settings.Enabled) settings.Validate();
            await _api.FiscalAsync(new { action = "save_settings", registerId = RegisterId, settings }, _lifetime.Token);
            Show("Настройки Кост Касса сохранены");
        });
    }

    public async Task TestKostKassaAsync()
    {
        await RunAsync(async () =>
        {
            var settings = await LoadKostKassaSettingsAsync();
            using var client = new KostKassaV1Client(settings);
            await ReachAsync("Кост Касса недоступна", async () => { await client.TestAsync(_lifetime.Token); return true; });
            Show($"Кост Касса на связи, касса {settings.CashboxId}");
        });
    }

    /// <summary>Fills the Kost Kassa card from the register's settings (also after sign-in); the token stays out of it.</summary>
    private async Task<KostKassaClientSettings> LoadKostKassaSettingsAsync()
    {
        var settings = await _api.KostKassaSettingsAsync(RegisterId, _lifetime.Token);
        _kostKassaForm = settings with { Token = "" };
        OnPropertyChanged(nameof(KostKassaBaseUrl));
        OnPropertyChanged(nameof(KostKassaCashboxId));
        OnPropertyChanged(nameof(KostKassaEnabled));
        OnPropertyChanged(nameof(KostKassaAllowNonFiscal));
        return settings;
    }

    /// <summary>
    /// A network failure of a device or outside service is reported as that service's, so it does
    /// not mark the RennoDex server offline.
    /// </summary>
    private async Task<T> ReachAsync<T>(string unreachable, Func<Task<T>> call)
    {
        try { return await call(); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !_lifetime.IsCancellationRequested)
        {
            throw new InvalidOperationException($"{unreachable}: {exception.GetBaseException().Message}", exception);
        }
    }
}
