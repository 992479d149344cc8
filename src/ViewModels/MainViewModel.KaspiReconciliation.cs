/*
 * Resumes Kaspi POS payments left pending in the local store. Each one passes through up to three
 * stages: terminal confirmation, a fiscal receipt, then posting to the server. The item is saved
 * after each stage, so a later run picks up where the last one stopped. Network errors and
 * cancellation mark the view model offline, and any other error is shown in the Kaspi status text.
 * A pass over a non-empty list that ends without error refreshes the core data.
 */
using System.ComponentModel;
using System.Text.Json;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private async Task ReconcilePendingKaspiAsync()
    {
        // Returns without touching the store when a run is already in progress or the user is not
        // signed in.
        if (_kaspiReconciliationRunning || !IsAuthenticated)
            return;
        // Set before the pending list is read, so a second call made meanwhile returns at once;
        // the finally below clears it on every path, an empty list included.
        _kaspiReconciliationRunning = true;
        try
        {
            var pending = await _store.PendingKaspiAsync(_lifetime.Token);
            if (pending.Count == 0)
                return;
            // One session serves every item, and the inner finally disposes it even when an item
            // throws, which ends the whole pass.
            var (client, credentials, device) = await OpenKaspiSessionAsync();
            try
            {
                foreach (var pendingItem in pending)
                {
                    // Copied to a local because each stage replaces it with an updated record, and
                    // later stages read that copy.
                    var item = pendingItem;
                    if (item.Confirmation is null)
                    {
                        // The item's own terminal id is used when it has one; an empty id falls
                        // back to the session device's terminal.
                        var result = await client.StatusAsync(item.ProcessId, credentials.AccessToken,
                            item.TerminalId.Length > 0 ? item.TerminalId : device.TerminalId, _lifetime.Token);
                        // An "unknown" status triggers an actualize request, and its result
                        // replaces the status result.
                        if (result.Status == "unknown")
                            result = await client.ActualizeAsync(item.ProcessId, credentials.AccessToken,
                                item.TerminalId.Length > 0 ? item.TerminalId : device.TerminalId, _lifetime.Token);
                        // "wait" leaves the item for a later run, and any status other than wait,
                        // fail or success is skipped unchanged as well.
                        if (result.Status == "wait")
                            continue;
                        if (result.Status == "fail")
                        {
                            // A terminal rejection drops the item from the store, with no fiscal
                            // or server step.
                            await _store.CompletePendingKaspiAsync(item.Id, _lifetime.Token);
                            Show("Незавершённая операция Kaspi POS отклонена терминалом", true);
                            continue;
                        }
                        if (result.Status != "success")
                            continue;
                        var confirmed = client.ToConfirmation(result, item.AmountTiyn);
                        if (string.IsNullOrWhiteSpace(confirmed.TerminalId))
                            confirmed = confirmed with { TerminalId = device.TerminalId };
                        item = item with { Status = "success", Confirmation = confirmed, LastError = "" };
                        await _store.SavePendingKaspiAsync(item, _lifetime.Token);
                    }

                    if (item.FiscalConfirmation is null && item.Confirmation is not null)
                    {
                        // Stage two fetches the kassa settings of the item's own register; a null
                        // line list is sent as empty.
                        var kassa = await _api.KostKassaSettingsAsync(item.RegisterId, _lifetime.Token);
                        using var kassaClient = new KostKassaV1Client(kassa);
                        var method = KaspiSmartPosClient.CanonicalPaymentMethod(item.RequestedMethod,
                            item.Confirmation.ActualMethod);
                        var fiscal = await kassaClient.CreateReceiptAsync(item.SaleOperationId,
                            item.Lines ?? [], item.SubtotalTiyn, item.AmountTiyn, method,
                            _lifetime.Token);
                        // The receipt is saved only after EnsureFiscalized returns. If it throws,
                        // the item keeps no receipt and the pass stops.
                        EnsureFiscalized(fiscal);
                        item = item with { FiscalConfirmation = fiscal };
                        await _store.SavePendingKaspiAsync(item, _lifetime.Token);
                    }

                    // The payload is built once and saved, so a retry resends the same JSON
                    // instead of rebuilding it.
                    if (string.IsNullOrWhiteSpace(item.ServerPayloadJson) && item.Confirmation is not null && item.FiscalConfirmation is not null)
                    {
                        var method = KaspiSmartPosClient.CanonicalPaymentMethod(item.RequestedMethod,
                            item.Confirmation.ActualMethod);
                        item = item with
                        {
                            ServerPayloadJson = JsonSerializer.Serialize(BuildPayOrderPayload(
                                item.OrderId, item.SaleOperationId, item.ShiftId,
                                item.RegisterId, method, item.AmountTiyn,
                                item.Confirmation, item.FiscalConfirmation))
                        };
                        await _store.SavePendingKaspiAsync(item, _lifetime.Token);
                    }
                    using var document = JsonDocument.Parse(item.ServerPayloadJson);
                    // Clone keeps the element valid after the using disposes the document.
                    await _api.MobileActionAsync(document.RootElement.Clone(), _lifetime.Token);
                    // Both the pending item and its fiscal entry, keyed as "fiscal:" plus the sale
                    // operation id, are removed only after the server call returns.
                    await _store.CompletePendingKaspiAsync(item.Id, _lifetime.Token);
                    await _store.CompletePendingFiscalAsync($"fiscal:{item.SaleOperationId}", _lifetime.Token);
                    KaspiPosStatus = "Отложенная оплата проведена";
                    Show("Подтверждённая Kaspi-оплата автоматически проведена на сервере");
                }
            }
            finally
            {
                client?.Dispose();
            }
            await RefreshCoreAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Progress saved before the failure stays in the store for the next run.
            IsOffline = true;
        }
        catch (Exception exception)
        {
            KaspiPosStatus = $"Требуется проверка: {exception.Message}";
        }
        finally
        {
            _kaspiReconciliationRunning = false;
        }
    }
}
