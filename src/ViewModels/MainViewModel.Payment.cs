using System.Globalization;
using System.Text.Json;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private bool _kaspiReconciliationRunning;
    private string _kaspiPosStatus = "";
    private string _cashTendered = "";
    private long _paymentSubtotalTiyn;
    private long _paymentDiscountTiyn;
    private long _paymentServiceChargeTiyn;
    private long _paymentTotalTiyn;
    /// <summary>The cash tendered of the sale whose pay_order payload is being built.</summary>
    private long _reportingCashTenderedTiyn;
    private static readonly JsonSerializerOptions PayOrderJson = new(JsonSerializerDefaults.Web);

    public string KaspiPosStatus { get => _kaspiPosStatus; private set => Set(ref _kaspiPosStatus, value); }
    public bool IsPaymentOpen { get; private set; }
    public string PaymentSubtotalText => Money(_paymentSubtotalTiyn);
    public string PaymentDiscountText => Money(_paymentDiscountTiyn);
    public string PaymentServiceChargeText => Money(_paymentServiceChargeTiyn);
    public string PaymentTotalText => Money(_paymentTotalTiyn);
    /// <summary>Tenge as typed by the cashier, e.g. "5000" or "4999,50".</summary>
    public string CashTendered { get => _cashTendered; set { Set(ref _cashTendered, value); OnPropertyChanged(nameof(CashChangeText)); } }
    public string CashChangeText => Money(Math.Max(0, CashTenderedTiyn - _paymentTotalTiyn));
    private long CashTenderedTiyn => TengeToTiyn(CashTendered);

    private static string Money(long tiyn) => $"{tiyn / 100m:N2} ₸";

    /// <summary>Tenge as typed ("500", "500.50" or "500,50") in tiyn; 0 for anything else or not above zero.</summary>
    private static long TengeToTiyn(string text) =>
        decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var tenge) && tenge > 0 ? (long)Math.Round(tenge * 100m) : 0;

    /// <summary>The service charge as a receipt line of its own.</summary>
    private static OrderLine ServiceChargeLine(long tiyn) =>
        new() { Id = "service-charge", ProductId = "service-charge", ProductName = "Обслуживание", Unit = "услуга", UnitPriceTiyn = tiyn };

    /// <summary>
    /// An order's bill: the discount is what the server's total leaves off the lines, and the
    /// bootstrap's service charge applies to dine-in orders except VIP.
    /// </summary>
    private (long Subtotal, long Discount, decimal ServiceChargePercent, long ServiceCharge, long Total) OrderBill(ServiceOrder order)
    {
        var subtotal = order.Lines.Where(line => line.Status == "active").Sum(line => line.LineTotalTiyn);
        var percent = order.IsVip || order.OrderType is OrderTypePickup ? 0m : _bootstrap?.DineInServiceChargePercent ?? 0m;
        var serviceCharge = (long)Math.Round(order.TotalTiyn * percent / 100m, MidpointRounding.AwayFromZero);
        return (subtotal, Math.Max(0, subtotal - order.TotalTiyn), percent, serviceCharge, order.TotalTiyn + serviceCharge);
    }

    /// <summary>Opens the payment panel for the current order's bill.</summary>
    public void BeginPayment()
    {
        if (_currentOrder is not { } order)
        {
            Show("Откройте сохранённый заказ для оплаты", true);
            return;
        }
        (_paymentSubtotalTiyn, _paymentDiscountTiyn, _, _paymentServiceChargeTiyn, _paymentTotalTiyn) = OrderBill(order);
        _cashTendered = "";
        IsPaymentOpen = true;
        OnPropertyChanged(string.Empty);
    }

    public void ClosePayment()
    {
        IsPaymentOpen = false;
        _cashTendered = "";
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Takes the payment for the current order: the sale is kept as a pending fiscal sale before any
    /// outside call, fiscalized by Kost Kassa and reported to the server; "kaspi_pos" is charged on
    /// the terminal first.
    /// </summary>
    public async Task PayOrderAsync(string method)
    {
        if (!IsPaymentOpen || _currentOrder is not { } order) return;
        var tendered = method == "cash" ? CashTenderedTiyn : 0;
        if (method == "cash" && tendered < _paymentTotalTiyn)
        {
            Show("Получено меньше суммы к оплате", true);
            return;
        }
        await RunAsync(async () =>
        {
            var operationId = Guid.NewGuid().ToString();
            List<OrderLine> lines = [.. order.Lines.Where(line => line.Status == "active")];
            // The service charge is a receipt line of its own, so the lines add up to the total
            // before the discount.
            if (_paymentServiceChargeTiyn > 0)
                lines.Add(ServiceChargeLine(_paymentServiceChargeTiyn));
            // A sale of this order left by a failed report goes on as it was, so it is never fiscalized twice.
            var sale = (await _store.PendingFiscalAsync(_lifetime.Token)).FirstOrDefault(item => item.OrderId == order.Id && item.PaymentMethod != "kaspi_pos")
                ?? new PendingFiscalSale("fiscal:" + operationId, order.Id, operationId, order.ShiftId, RegisterId, method, _paymentTotalTiyn,
                    lines.Sum(line => line.LineTotalTiyn), lines, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), CashTenderedTiyn: tendered);
            await _store.SavePendingFiscalAsync(sale, _lifetime.Token);
            SaleReceipt? receipt;
            try
            {
                if (sale.PaymentMethod == "kaspi_pos")
                {
                    var processId = await ReachAsync("Kaspi Smart POS недоступен", () => PayOnKaspiPosAsync(sale));
                    if (processId is null) return;
                    receipt = _bootstrap?.RecentSales?.FirstOrDefault(item => item.TerminalPayment?.ProcessId == processId);
                }
                else
                {
                    var saleId = await ReportSaleAsync(sale, TimeSpan.Zero);
                    await RefreshCoreAsync();
                    receipt = _bootstrap?.RecentSales?.FirstOrDefault(item => item.Id == saleId);
                }
            }
            finally
            {
                // A sale left pending for maintenance or reconciliation is paid: the panel closes as
                // for a completed one, so the order is never charged or fiscalized twice from it.
                if ((await _store.PendingFiscalAsync(_lifetime.Token)).Any(item => item.Id == sale.Id))
                {
                    ClearCart();
                    ClosePayment();
                }
            }
            ClearCart();
            ClosePayment();
            // A receipt that failed to print keeps its message; the sale still stands.
            if (receipt is not null && _settings.ReceiptPrinter is not null && !_settings.PrintAgentEnabled && !PrintReceipt(receipt, false))
                return;
            Show(tendered > _paymentTotalTiyn ? $"Оплата проведена. Сдача {Money(tendered - _paymentTotalTiyn)}" : "Оплата проведена");
        });
    }

    /// <summary>
    /// Charges the sale on Kaspi Smart POS and finishes it through ReconcilePendingKaspiAsync;
    /// returns the terminal's process id, or null when the sale is left for reconciliation.
    /// </summary>
    private async Task<string?> PayOnKaspiPosAsync(PendingFiscalSale sale)
    {
        KaspiSmartPosClient? client = null;
        PendingKaspiPayment? pending = null;
        try
        {
            (client, var credentials, var device) = await OpenKaspiSessionAsync();
            var process = await client.StartPaymentAsync(sale.AmountTiyn, credentials.AccessToken, _lifetime.Token);
            pending = new PendingKaspiPayment("kaspi:" + sale.OperationId, sale.OrderId, sale.OperationId, sale.ShiftId, sale.RegisterId, sale.PaymentMethod,
                sale.AmountTiyn, process.ProcessId, device.TerminalId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Lines: sale.Lines, SubtotalTiyn: sale.SubtotalTiyn);
            await _store.SavePendingKaspiAsync(pending, _lifetime.Token);
            var result = await client.WaitForFinalAsync(process.ProcessId, credentials.AccessToken, device.TerminalId,
                new Progress<KaspiProcessResult>(ShowKaspiPaymentProgress), cancellationToken: _lifetime.Token);
            if (result.Status == "fail")
            {
                await _store.CompletePendingKaspiAsync(pending.Id, _lifetime.Token);
                await _store.CompletePendingFiscalAsync(sale.Id, _lifetime.Token);
                throw new KaspiPosException(string.IsNullOrWhiteSpace(result.Message) ? "Оплата отклонена терминалом Kaspi POS" : result.Message);
            }
            var confirmed = client.ToConfirmation(result, sale.AmountTiyn);
            if (string.IsNullOrWhiteSpace(confirmed.TerminalId))
                confirmed = confirmed with { TerminalId = device.TerminalId };
            pending = pending with { Status = "success", Confirmation = confirmed };
            await _store.SavePendingKaspiAsync(pending, _lifetime.Token);
        }
        catch when (pending is null)
        {
            // No process was recorded, so no payment can have been taken for this sale.
            await _store.CompletePendingFiscalAsync(sale.Id, _lifetime.Token);
            throw;
        }
        finally
        {
            client?.Dispose();
        }
        await ReconcilePendingKaspiAsync();
        if ((await _store.PendingKaspiAsync(_lifetime.Token)).All(item => item.Id != pending.Id))
            return pending.ProcessId;
        Show($"Оплата Kaspi POS принята, продажа будет проведена при следующей сверке. {KaspiPosStatus}", true);
        return null;
    }

    /// <summary>
    /// Fiscalizes a pending sale once and reports it with pay_order; returns the server's sale id.
    /// The receipt and the payload are saved together before the report, so a retry only reports.
    /// A refused receipt drops the sale; other failures keep it, due again after retryDelay.
    /// </summary>
    private async Task<string> ReportSaleAsync(PendingFiscalSale sale, TimeSpan retryDelay)
    {
        try
        {
            if (sale.ServerPayloadJson.Length == 0)
            {
                var fiscal = sale.FiscalConfirmation;
                var kassa = await _api.KostKassaSettingsAsync(sale.RegisterId, _lifetime.Token);
                // With Kost Kassa off and non-fiscal sales allowed, the sale goes without a receipt.
                if (fiscal is null && (kassa.Enabled || !kassa.AllowNonFiscal))
                {
                    using var kassaClient = new KostKassaV1Client(kassa);
                    fiscal = await kassaClient.CreateReceiptAsync(sale.OperationId, sale.Lines, sale.SubtotalTiyn, sale.AmountTiyn, sale.PaymentMethod, _lifetime.Token);
                    EnsureFiscalized(fiscal);
                }
                _reportingCashTenderedTiyn = sale.CashTenderedTiyn;
                sale = sale with
                {
                    FiscalConfirmation = fiscal,
                    ServerPayloadJson = JsonSerializer.Serialize(BuildPayOrderPayload(sale.OrderId, sale.OperationId, sale.ShiftId, sale.RegisterId,
                        sale.PaymentMethod, sale.AmountTiyn, sale.TerminalConfirmation, fiscal))
                };
                await _store.SavePendingFiscalAsync(sale, _lifetime.Token);
            }
            using var document = JsonDocument.Parse(sale.ServerPayloadJson);
            var saved = await _api.MobileActionAsync(document.RootElement.Clone(), _lifetime.Token);
            await _store.CompletePendingFiscalAsync(sale.Id, _lifetime.Token);
            return saved.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
        }
        catch (Exception exception) when (sale.ServerPayloadJson.Length == 0 && exception is KostKassaException { OutcomeUncertain: false } or InvalidOperationException or ArgumentException)
        {
            // Refused before any receipt exists (non-fiscal answer, Kost Kassa off or misconfigured):
            // nothing was sold, and the cashier sees why.
            await _store.CompletePendingFiscalAsync(sale.Id, _lifetime.Token);
            throw;
        }
        catch (Exception exception)
        {
            await _store.SavePendingFiscalAsync(sale with
            {
                Attempts = sale.Attempts + 1,
                LastError = exception.Message,
                NextAttemptAt = DateTimeOffset.UtcNow.Add(retryDelay).ToUnixTimeMilliseconds()
            }, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Reports the pending sales that are due; sales paid on Kaspi POS are left to
    /// ReconcilePendingKaspiAsync, which completes them.
    /// </summary>
    private async Task RetryPendingFiscalAsync()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var due = (await _store.PendingFiscalAsync(_lifetime.Token)).Where(sale => sale.NextAttemptAt <= now && sale.PaymentMethod != "kaspi_pos").ToList();
        foreach (var sale in due)
            await ReportSaleAsync(sale, TimeSpan.FromSeconds(Math.Min(300, Math.Pow(2, Math.Min(sale.Attempts + 1, 8)))));
        if (due.Count == 0) return;
        await RefreshCoreAsync();
        Show("Отложенные продажи проведены");
    }

    /// <summary>
    /// KostKassaV1Client returns a non-fiscal answer only where the settings allow non-fiscal
    /// sales; any other answer must be fiscalized with the receipt's number and sign.
    /// </summary>
    private static void EnsureFiscalized(KostFiscalConfirmation fiscal)
    {
        if (fiscal.Status == "non_fiscal") return;
        if (fiscal.Status is not ("fiscalized" or "fiscalized_offline") || string.IsNullOrWhiteSpace(fiscal.ReceiptId) || string.IsNullOrWhiteSpace(fiscal.FiscalSign))
            throw new KostKassaException("Кост Касса не присвоила чеку фискальный признак");
    }

    /// <summary>
    /// Built as a JSON element with the API's camelCase names, so the copy stored with a pending
    /// sale is sent unchanged.
    /// </summary>
    private object BuildPayOrderPayload(string orderId, string saleOperationId, string shiftId, string registerId, string method, long amountTiyn, KaspiPaymentConfirmation? terminal, KostFiscalConfirmation? fiscal) => JsonSerializer.SerializeToElement(new
    {
        action = "pay_order",
        orderId,
        operationId = saleOperationId,
        shiftId,
        registerId,
        paymentMethod = method,
        amountTiyn,
        cashTenderedTiyn = method == "cash" ? _reportingCashTenderedTiyn : 0,
        terminalPayment = terminal,
        fiscal = fiscal is null ? null : new
        {
            fiscal.Provider, fiscal.ExternalId, fiscal.Status, fiscal.ReceiptId, fiscal.FiscalSign, fiscal.FiscalUrl, fiscal.QrData,
            fiscal.IsOffline, fiscal.AmountTiyn, fiscal.ReceivedAt, LineMappings = fiscal.LineMappings ?? []
        }
    }, PayOrderJson);

    /// <summary>
    /// Connects to the Kaspi Smart POS from the settings with the stored credentials (DPAPI,
    /// Windows only), refreshing them once expired, and reads the terminal's id.
    /// </summary>
    private async Task<(KaspiSmartPosClient Client, KaspiPosCredentials Credentials, KaspiDeviceInfo Device)> OpenKaspiSessionAsync()
    {
        var client = new KaspiSmartPosClient(_settings.KaspiPos);
        try
        {
            var credentials = await _store.LoadKaspiCredentialsAsync(_lifetime.Token)
                ?? throw new InvalidOperationException("Kaspi POS не зарегистрирован: выполните регистрацию в настройках");
            if (credentials.ExpirationDate > 0 && credentials.ExpirationDate <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                credentials = await client.RefreshCredentialsAsync(client.Settings.CashDeskName, credentials.RefreshToken, _lifetime.Token);
                await _store.SaveKaspiCredentialsAsync(credentials, _lifetime.Token);
            }
            return (client, credentials, await client.DeviceInfoAsync(credentials.AccessToken, _lifetime.Token));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
