using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using QRCoder;
using RennoDex.Windows.Infrastructure;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private async Task SubmitCartAfterCustomerAsync(bool submit, string orderId, bool appendMode, (string ProductId, string ProductName, Guid ModifierOptionId, string OptionName, string Station, string OptionGroup, string Unit, string StockGroupIdentity, string ConsumableIdentity, int UnitQuantity, string Comment, decimal Price, int Quantity, bool Print, ServiceLine[] Additions)[] additions, OrderLine[] kitchenAdditions, string pickupName, string pickupPhone, string pickupComment, string requestedPickupTime, string customerSupportComment)
    {
        // One request carries both dine-in and pickup fields; pickup details and the customer
        // comment are sent only in pickup mode, and the table only for dine-in.
        var payload = new
        {
            action = submit ? (appendMode ? "append_order" : "commit_order") : "save_order_draft",
            clientOrderId = orderId,
            lifecycleOperationId = appendMode ? orderId : null,
            expectedVersion = appendMode ? _currentOrder?.Version : null,
            tableId = IsPickupMode ? null : Table,
            orderType = IsPickupMode ? OrderTypePickup : OrderTypeDineIn,
            pickupName = IsPickupMode ? pickupName : null,
            pickupPhone = IsPickupMode ? pickupPhone : null,
            pickupComment = IsPickupMode ? pickupComment : null,
            requestedPickupTime = IsPickupMode ? requestedPickupTime : null,
            customerSupportComment = IsPickupMode ? customerSupportComment : null,
            tenantId = SelectedTenant,
            items = additions.Select(static line => new { productId = line.ProductId, modifierItemId = line.ModifierOptionId, optionName = line.OptionName, stationCode = line.Station, stockGroupIdentity = line.StockGroupIdentity, consumableIdentity = line.ConsumableIdentity, unitSoldQuantity = line.UnitQuantity, quantity = line.Quantity, comment = line.Comment, print = line.Print, deliveryMinutes = KitchenDeliveryMinutes, additions = line.Additions.Select(static modifier => new { modifierOptionId = modifier.ModifierOptionId, stationCode = modifier.Station, stockGroupIdentity = modifier.StockGroupIdentity, consumableIdentity = modifier.ConsumableIdentity, inventoryUnit = modifier.Unit, quantity = modifier.Quantity }).ToArray() })
        };
        // With no new lines the second step only moves the existing order on ("transition_order");
        // otherwise the added lines are confirmed.
        var submitPayload = new { action = additions.Length == 0 ? "transition_order" : "confirm_order", orderId, operationId = orderId };
        var saved = await _api.MobileActionAsync(payload, _lifetime.Token);
        var savedId = saved.TryGetProperty("id", out var savedIdValue) ? savedIdValue.GetString() ?? orderId : orderId;
        if (submit)
        {
            // The commit call targets the id the server returned from the save, falling back to
            // the client order id when the response has no string "id".
            await _api.MobileActionAsync(submitPayload with { orderId = savedId }, _lifetime.Token);
        }
        ClearCart();
        if (submit)
            _postKitchenLockDeadline = DateTimeOffset.Now.AddSeconds(30);
        // Refresh before printing so the ticket is taken from the server's copy of the order in
        // Orders.
        await RefreshCoreAsync();
        // Local printing is skipped when the print agent is enabled.
        if (submit && _settings.AutoPrintKitchenTicket && !_settings.PrintAgentEnabled)
        {
            var submittedOrder = Orders.FirstOrDefault(order => order.Id == savedId);
            if (submittedOrder is not null)
                TryPrintKitchen(appendMode ? submittedOrder with { Lines = kitchenAdditions } : submittedOrder, appendMode ? "added" : "submitted");
        }
        Show(submit ? appendMode ? "Дозаказ отправлен на кухню" : "Заказ отправлен на кухню" : "Заказ сохранён");
    }

    private async Task McpAsync(object payload, string success)
    {
        await _api.MobileActionAsync(payload, _lifetime.Token);
        await RefreshCoreAsync();
        Show(success, false);
    }

    private void ShowKaspiPaymentProgress(KaspiProcessResult item)
    {
        // "wait" and "unknown" get fixed cashier prompts; any other status shows the terminal's
        // own message.
        KaspiPosStatus = item.Status switch
        {
            "wait" => "Подтвердите оплату на Kaspi POS",
            "unknown" => "Сверяем результат с Kaspi POS…",
            _ => item.Message
        };
    }
}
