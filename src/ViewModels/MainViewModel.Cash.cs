using System.Text.Json;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private CashShiftSummary _cashSummary = CashShiftSummary.Empty;
    private string _shiftStatus = "Состояние смены не загружено";
    private string _cashAmount = "";

    /// <summary>The last report read: the open shift's, or after closing the closed shift's.</summary>
    public CashShiftSummary CashSummary { get => _cashSummary; private set => Set(ref _cashSummary, value); }
    public string ShiftStatus { get => _shiftStatus; private set => Set(ref _shiftStatus, value); }
    /// <summary>The cash in or out amount in tenge, as typed.</summary>
    public string CashAmount { get => _cashAmount; set => Set(ref _cashAmount, value); }

    public async Task OpenShiftAsync()
    {
        if (await RunAsync(async () => ApplyCashReport(await _api.CashAsync(new { action = "open_shift", locationId = LocationId, registerId = RegisterId }, _lifetime.Token))))
            Show("Смена открыта");
    }

    /// <summary>
    /// The Kost Kassa shift is closed first; when that fails or its outcome is unknown, the
    /// server's shift stays open.
    /// </summary>
    public async Task CloseShiftAsync()
    {
        if (await RunAsync(async () =>
            {
                using (var kassa = await KostKassaClientAsync())
                    if (kassa is not null) await kassa.CloseShiftAsync(_lifetime.Token);
                ApplyCashReport(await _api.CashAsync(new { action = "close_shift", locationId = LocationId, registerId = RegisterId }, _lifetime.Token));
            }))
            Show("Смена закрыта");
    }

    /// <summary>
    /// kind is "cash_in" or "cash_out". The cashbox moves first; an uncertain Kost Kassa outcome
    /// shows its manual-check message and nothing is reported to the server.
    /// </summary>
    public async Task CashEventAsync(string kind)
    {
        var amountTiyn = TengeToTiyn(CashAmount);
        if (amountTiyn <= 0)
        {
            Show("Укажите сумму больше нуля", true);
            return;
        }
        // Kost Kassa's cashbox is not moved while the page shows no open shift: the server would refuse the event.
        if (!ShiftStatus.StartsWith("Смена открыта"))
        {
            Show("На этой кассе нет открытой смены", true);
            return;
        }
        if (await RunAsync(async () =>
            {
                using (var kassa = await KostKassaClientAsync())
                    if (kassa is not null) await (kind == "cash_out" ? kassa.CashOutAsync(amountTiyn, _lifetime.Token) : kassa.CashInAsync(amountTiyn, _lifetime.Token));
                ApplyCashReport(await _api.CashAsync(new { action = kind, locationId = LocationId, registerId = RegisterId, amountTiyn }, _lifetime.Token));
            }))
        {
            CashAmount = "";
            Show(kind == "cash_out" ? "Изъятие записано" : "Внесение записано");
        }
    }

    public Task RefreshCashReportAsync() => RunAsync(LoadCashReportAsync);

    private async Task LoadCashReportAsync() => ApplyCashReport(await _api.GetCashAsync(LocationId, RegisterId, _lifetime.Token));

    /// <summary>Null when Kost Kassa is off for the register.</summary>
    private async Task<KostKassaV1Client?> KostKassaClientAsync()
    {
        var settings = await _api.KostKassaSettingsAsync(RegisterId, _lifetime.Token);
        return settings is { Enabled: true } ? new KostKassaV1Client(settings) : null;
    }

    /// <summary>Reads the server's answer: {"shift": {status, openedAt, ...} or null, "summary": {...}}.</summary>
    private void ApplyCashReport(JsonElement response)
    {
        CashSummary = CashShiftSummary.FromResponse(response);
        var shift = response.TryGetProperty("shift", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
        ShiftStatus = shift.ValueKind != JsonValueKind.Object ? "Смена не открыта"
            : shift.GetProperty("status").GetString() == "open"
                ? "Смена открыта с " + DateTimeOffset.FromUnixTimeMilliseconds(shift.GetProperty("openedAt").GetInt64()).ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : "Смена закрыта";
    }
}
