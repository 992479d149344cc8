/*
 * Opens a sale receipt with its refundable lines, carries out a refund through Kost Kassa, the
 * Kaspi terminal and the server, and retries a sale's fiscalization. A refund is tracked in the
 * store as a PendingFiscalReturn: it is saved as pending first, either kept for review or removed
 * if an outside step fails, then filled with the server payload and reported.
 * ReportFiscalReturnAsync removes the record once the server accepts it, and
 * ResendFiscalReturnsAsync reports again those that have a payload and are not under review. Both
 * operations end with RefreshCoreAsync, so the lists reflect the server.
 */
using System.Text.Json;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    public IReadOnlyList<SaleReceipt> RecentSales => _bootstrap?.RecentSales ?? [];
    public IReadOnlyList<FiscalOperation> FiscalOperations => _bootstrap?.FiscalOperations ?? [];
    public SaleReceipt? SelectedReceipt { get; private set; }
    public bool IsReceiptOpen => SelectedReceipt is not null;
    /// <summary>The shown receipt's lines with something left to refund, each selected with all of it.</summary>
    public IReadOnlyList<RefundLineSelection> RefundLines { get; private set; } = [];

    public void OpenReceipt(SaleReceipt receipt)
    {
        SelectedReceipt = receipt;
        RefundLines = [.. receipt.Lines.Where(line => line.RemainingMilli > 0).Select(line => new RefundLineSelection { Line = line, QuantityMilli = line.RemainingMilli })];
        // An empty property name tells WPF bindings that every property changed, which is needed
        // because SelectedReceipt, RefundLines and IsReceiptOpen raise nothing themselves.
        OnPropertyChanged(string.Empty);
    }

    public void CloseReceipt()
    {
        SelectedReceipt = null;
        RefundLines = [];
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The pending return is saved before any outside call; then Kost Kassa, the Kaspi Smart POS
    /// terminal of a sale paid on it (card or QR) and the server.
    /// </summary>
    public async Task RefundSelectedAsync()
    {
        if (SelectedReceipt is not { } receipt) return;
        // A ticked line with zero quantity is dropped, so selecting only zeros counts as selecting
        // nothing.
        List<RefundLineSelection> selected = [.. RefundLines.Where(line => line.Selected && line.QuantityMilli > 0)];
        if (!receipt.CanRefund || selected.Count == 0)
        {
            Show(receipt.CanRefund ? "Выберите позиции и количество для возврата" : "По этому чеку возврат невозможен", true);
            return;
        }
        await RunAsync(async () =>
        {
            // One id serves as the Kost Kassa external id, the server's operationId and, with the
            // "return:" prefix, the pending record's key.
            var operationId = Guid.NewGuid().ToString();
            var refund = new PendingFiscalReturn("return:" + operationId, operationId, receipt.Id, receipt.RegisterId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), "pending");
            // Saved before Kost Kassa or the terminal is called, so a crash after either acts
            // still leaves a record.
            await _store.SavePendingFiscalReturnAsync(refund, _lifetime.Token);
            KostFiscalReturnConfirmation? fiscal = null;
            try
            {
                // A sale that was never fiscalized gets no fiscal return; fiscal stays null and
                // the status later becomes "non_fiscal".
                if (receipt.Fiscal is { Status: "fiscalized" or "fiscalized_offline" })
                {
                    using var kassa = new KostKassaV1Client(await _api.KostKassaSettingsAsync(receipt.RegisterId, _lifetime.Token));
                    fiscal = await kassa.ReturnReceiptAsync(operationId, receipt, selected, _lifetime.Token);
                }
                // The amount is Kost Kassa's, else the lines' share of the total.
                if (receipt.TerminalPayment is { } payment)
                {
                    var (client, credentials, device) = await OpenKaspiSessionAsync();
                    using (client)
                    {
                        // For example, lines summing to 10000 with a discounted total of 9000:
                        // refunding 500 of 1000 milli of a 4000 line gives 2000, then 2000 × 9000
                        // / 10000 = 1800. Math.Max keeps the division defined when the lines sum
                        // to zero.
                        var process = await client.StartRefundAsync(fiscal?.AmountTiyn ?? (long)Math.Round(selected.Sum(line => (decimal)line.Line.AmountTiyn * line.QuantityMilli / line.Line.QuantityMilli)
                            * receipt.TotalTiyn / Math.Max(1, receipt.Lines.Sum(line => line.AmountTiyn)), MidpointRounding.AwayFromZero), payment.ActualMethod, payment.TransactionId, credentials.AccessToken, _lifetime.Token);
                        if ((await client.WaitForFinalAsync(process.ProcessId, credentials.AccessToken, device.TerminalId, new Progress<KaspiProcessResult>(ShowKaspiPaymentProgress), cancellationToken: _lifetime.Token)).Status == "fail")
                            throw new KaspiPosException("Возврат отклонён терминалом Kaspi POS");
                    }
                }
            }
            catch (Exception exception) when (fiscal is not null || exception is KostKassaException { OutcomeUncertain: true })
            {
                // Kost Kassa has (or may have) made the return, which cannot be repeated automatically.
                await _store.SavePendingFiscalReturnAsync(refund with { Status = fiscal?.Status ?? "uncertain", LastError = exception.Message, RequiresReview = true }, CancellationToken.None);
                // CancellationToken.None lets the record be written even while the app is shutting
                // down.
                throw;
            }
            catch
            {
                // Nothing was fiscally returned, so the record is dropped and is not resent later.
                await _store.CompletePendingFiscalReturnAsync(refund.Id, CancellationToken.None);
                throw;
            }
            // The server payload is built only after every outside step succeeded; a non-empty
            // ServerPayloadJson is what marks the return as ready to report.
            refund = refund with
            {
                Status = fiscal?.Status ?? "non_fiscal",
                ServerPayloadJson = JsonSerializer.Serialize(new
                {
                    action = "refund", saleId = receipt.Id, operationId,
                    lines = selected.Select(line => new { index = line.Line.Index, line.QuantityMilli }),
                    fiscalReturn = fiscal is null ? null : new { fiscal.ReceiptId, fiscal.FiscalSign, fiscal.FiscalUrl, fiscal.AmountTiyn, fiscal.OriginalFiscalSign, fiscal.ReturnedItems }
                }, PayOrderJson)
            };
            // Stored with its payload before reporting, so a report that fails can be resent by
            // ResendFiscalReturnsAsync.
            await _store.SavePendingFiscalReturnAsync(refund, _lifetime.Token);
            await ReportFiscalReturnAsync(refund);
            await RefreshCoreAsync();
            // Reopening with the refreshed sale updates the remaining quantities; if the sale is
            // no longer listed, the old receipt stays open.
            if (RecentSales.FirstOrDefault(sale => sale.Id == receipt.Id) is { } updated) OpenReceipt(updated);
            Show("Возврат проведён");
        });
    }

    /// <summary>A refusal keeps the return for review; other failures leave it for MaintenanceAsync.</summary>
    private async Task ReportFiscalReturnAsync(PendingFiscalReturn refund)
    {
        // A refusal from the server (ApiException) marks the return for review; any other failure
        // leaves it eligible for resending. Either way the error is rethrown to the caller.
        try
        {
            using var document = JsonDocument.Parse(refund.ServerPayloadJson);
            // Cloned because the element must outlive the JsonDocument, which the using disposes.
            await _api.SalesAsync(document.RootElement.Clone(), _lifetime.Token);
            await _store.CompletePendingFiscalReturnAsync(refund.Id, _lifetime.Token);
        }
        catch (Exception exception)
        {
            await _store.SavePendingFiscalReturnAsync(refund with { LastError = exception.Message, RequiresReview = exception is ApiException }, CancellationToken.None);
            throw;
        }
    }

    private async Task ResendFiscalReturnsAsync()
    {
        // A failure inside ReportFiscalReturnAsync rethrows and stops the loop, so later returns
        // wait for the next run.
        foreach (var refund in (await _store.PendingFiscalReturnsAsync(_lifetime.Token)).Where(refund => refund.ServerPayloadJson.Length > 0 && !refund.RequiresReview))
            await ReportFiscalReturnAsync(refund);
    }

    /// <summary>
    /// The operation's id is the external id, so a receipt Kost Kassa already issued for it is
    /// found rather than made twice.
    /// </summary>
    public async Task RetryFiscalAsync(FiscalOperation operation)
    {
        // Other statuses are ignored without a message.
        if (operation.Status is not ("failed" or "pending")) return;
        await RunAsync(async () =>
        {
            var receipt = RecentSales.FirstOrDefault(sale => sale.Id == operation.SourceId) ?? throw new InvalidOperationException("Продажа не найдена: обновите данные");
            List<OrderLine> lines = [.. receipt.Lines.Select(line => new OrderLine { ProductId = line.ProductId, ProductName = line.ProductName, Unit = line.Unit, QuantityMilli = line.QuantityMilli, UnitPriceTiyn = line.UnitPriceTiyn })];
            // For example, lines summing to 9000 on a receipt totalling 9500 get a service charge
            // line of 500.
            var subtotal = lines.Sum(line => line.LineTotalTiyn);
            // The sale's lines leave out the service charge, which the receipt carries as a line of its own.
            if (receipt.TotalTiyn > subtotal)
                lines.Add(ServiceChargeLine(receipt.TotalTiyn - subtotal));
            using var kassa = new KostKassaV1Client(await _api.KostKassaSettingsAsync(receipt.RegisterId, _lifetime.Token));
            // Passing the operation's id lets Kost Kassa return the receipt it already issued
            // under that id.
            var fiscal = await kassa.CreateReceiptAsync(operation.OperationId, lines, lines.Sum(line => line.LineTotalTiyn), receipt.TotalTiyn, receipt.PaymentMethod, _lifetime.Token);
            // Without a fiscal sign the server is not told, so the operation stays retryable.
            if (fiscal.Status is not ("fiscalized" or "fiscalized_offline")) throw new KostKassaException("Кост Касса не присвоила чеку фискальный признак");
            await _api.FiscalAsync(new
            {
                action = "confirm", operationId = operation.OperationId, saleId = receipt.Id,
                fiscal = new { fiscal.ExternalId, fiscal.Status, fiscal.ReceiptId, fiscal.FiscalSign, fiscal.FiscalUrl, fiscal.QrData, fiscal.IsOffline, fiscal.AmountTiyn, LineMappings = fiscal.LineMappings ?? [] }
            }, _lifetime.Token);
            await RefreshCoreAsync();
            Show("Продажа фискализирована");
        });
    }
}
