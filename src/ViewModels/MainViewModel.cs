/*
 * Holds the till window's session state and raises the property-change notifications that the
 * window binds to. The constructor starts loading the saved settings, and sign-in waits for that
 * load. Sign-in then saves the form's address and e-mail, replaces the API client, and either
 * fetches a fresh bootstrap or falls back to the cached one offline. The bootstrap feeds every
 * list property, and each refresh swaps it and re-points the open orders to their new copies. User
 * actions run through RunAsync under the busy flag, the periodic maintenance pass runs its steps
 * through QuietAsync, and the shared lifetime token lets both end on dispose.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RennoDex.Windows.Infrastructure;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Persists the settings, the queued actions and the last bootstrap that this class reads and
    /// writes.
    /// </summary>
    private readonly LocalStore _store = new();
    /// <summary>
    /// Cancelled only by Dispose. Every call here passes its token, and the error filters check it
    /// to tell shutdown apart from a network timeout.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The settings load started by the constructor. LoginAsync awaits it so the form fields and
    /// settings are in place before they are saved.
    /// </summary>
    private readonly Task _initialized;
    /// <summary>
    /// Built with an empty address. Each sign-in disposes it and creates a client for the saved
    /// server URL.
    /// </summary>
    private ApiClient _api = new("");
    private AppSettings _settings = new();
    /// <summary>
    /// Null before sign-in and after logout, when every list property below yields an empty list.
    /// </summary>
    private Bootstrap? _bootstrap;
    /// <summary>
    /// True while a maintenance pass is in progress, so overlapping timer ticks return at once.
    /// </summary>
    private bool _maintenanceRunning;
    private DateTimeOffset _lastActivity = DateTimeOffset.Now;
    private bool _isAuthenticated;
    private bool _isBusy;
    private bool _isOffline;
    private string _message = "";
    private bool _messageIsError;
    private string _serverAddress = "";
    private string _email = "";
    private string _currentPage = "pos";
    /// <summary>The password of a sign-in that started offline, in memory only, until the server takes it.</summary>
    private string? _offlinePassword;

    /// <summary>
    /// The load is not awaited here; if it fails, the exception surfaces when LoginAsync awaits
    /// _initialized.
    /// </summary>
    public MainViewModel() => _initialized = LoadSettingsAsync();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Navigate accepts only these keys. The starting page "pos" is the first entry.
    /// </summary>
    public IReadOnlyList<NavigationItem> NavigationItems { get; } =
    [
        new() { Key = "pos", Title = "Касса", Glyph = "🧾" },
        new() { Key = "orders", Title = "Заказы", Glyph = "🍽" },
        new() { Key = "preorders", Title = "QR-заказы", Glyph = "📱" },
        new() { Key = "receipts", Title = "Чеки", Glyph = "🧮" },
        new() { Key = "cash", Title = "Смена", Glyph = "💰" },
        new() { Key = "halls", Title = "Залы", Glyph = "🪑" },
        new() { Key = "queue", Title = "Очередь", Glyph = "⏳" },
        new() { Key = "profile", Title = "Рабочее место", Glyph = "⚙" }
    ];

    public bool IsAuthenticated { get => _isAuthenticated; private set => Set(ref _isAuthenticated, value); }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public bool IsOffline { get => _isOffline; private set => Set(ref _isOffline, value); }
    /// <summary>
    /// HasMessage is computed from Message, so it has to be raised by hand whenever the text
    /// changes.
    /// </summary>
    public string Message { get => _message; private set { Set(ref _message, value); OnPropertyChanged(nameof(HasMessage)); } }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }
    public bool HasMessage => Message.Length > 0;
    public string ServerAddress { get => _serverAddress; set => Set(ref _serverAddress, value); }
    public string Email { get => _email; set => Set(ref _email, value); }
    public string CurrentPage { get => _currentPage; private set => Set(ref _currentPage, value); }

    /// <summary>
    /// All of these read from the current bootstrap, so ApplyBootstrap's empty-name notification
    /// refreshes them together.
    /// </summary>
    public Profile? Profile => _bootstrap?.Profile;
    public IReadOnlyList<Location> Locations => _bootstrap?.Locations ?? [];
    public IReadOnlyList<CashRegister> Registers => _bootstrap?.Registers ?? [];
    public IReadOnlyList<MenuProduct> Menu => _bootstrap?.Menu ?? [];
    public IReadOnlyList<Hall> Halls => _bootstrap?.Halls ?? [];
    public IReadOnlyList<DiningTable> Tables => _bootstrap?.Tables ?? [];
    public IReadOnlyList<ServiceOrder> Orders => _bootstrap?.Orders ?? [];
    /// <summary>
    /// The location and register chosen in the settings while the bootstrap still lists them,
    /// else the first ones it lists.
    /// </summary>
    public string LocationId => Locations.FirstOrDefault(item => item.Id == _settings.LocationId)?.Id ?? Locations.FirstOrDefault()?.Id ?? _settings.LocationId;
    /// <summary>
    /// For example, a saved register that belongs to another location is skipped, and the first
    /// register of the resolved location is used instead. If that location has no registers, the
    /// saved id is returned as it is.
    /// </summary>
    public string RegisterId => Registers.FirstOrDefault(item => item.Id == _settings.RegisterId && item.LocationId == LocationId)?.Id
        ?? Registers.FirstOrDefault(item => item.LocationId == LocationId)?.Id ?? _settings.RegisterId;
    /// <summary>
    /// Empty when the resolved id is not in the list, for example before any bootstrap has loaded.
    /// </summary>
    public string LocationName => Locations.FirstOrDefault(item => item.Id == LocationId)?.Name ?? "";
    public string RegisterName => Registers.FirstOrDefault(item => item.Id == RegisterId)?.Name ?? "";

    /// <summary>
    /// Fills each form field only if the user has not typed into it yet, then awaits
    /// StartSavedPrintAgentAsync.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        _settings = await _store.LoadSettingsAsync(_lifetime.Token);
        if (string.IsNullOrWhiteSpace(ServerAddress)) ServerAddress = _settings.ServerUrl;
        if (string.IsNullOrWhiteSpace(Email)) Email = _settings.Email;
        await StartSavedPrintAgentAsync();
    }

    /// <summary>
    /// Signs in with the address and e-mail from the form, which are kept in the settings. When the
    /// server cannot be reached, the cached bootstrap is shown offline.
    /// </summary>
    public async Task LoginAsync(string password)
    {
        // A failed settings load rethrows here, outside RunAsync, so it reaches the caller rather
        // than the message bar.
        await _initialized;
        await RunAsync(async () =>
        {
            // The trimmed values are written back to the settings before any network call, so they
            // are kept even when sign-in fails.
            _settings = _settings with { ServerUrl = ServerAddress.Trim(), Email = Email.Trim() };
            await _store.SaveSettingsAsync(_settings, _lifetime.Token);
            // Loaded before the server is contacted, so the queue is visible after an offline
            // start too.
            QueuedActions = await _store.AllQueuedAsync(_lifetime.Token);
            _api.Dispose();
            _api = new ApiClient(_settings.ServerUrl);
            try
            {
                await _api.LoginAsync(_settings.Email, password, _lifetime.Token);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !_lifetime.IsCancellationRequested)
            {
                // Reached only for a network failure or timeout while the app is still running. A
                // rejected login goes on to RunAsync. With no cached bootstrap, the original
                // exception is rethrown and RunAsync reports it.
                var cached = await _store.LoadBootstrapAsync(_lifetime.Token);
                if (cached is null) throw;
                ApplyBootstrap(cached);
                IsOffline = true;
                IsAuthenticated = true;
                // Kept in memory so that ResumeOfflineSessionAsync can sign in once the server
                // answers.
                _offlinePassword = password;
                Show("Сервер недоступен: показаны сохранённые данные", true);
                return;
            }
            // Runs before IsAuthenticated is set, so a failed first refresh leaves the user signed
            // out with the error shown.
            await RefreshCoreAsync();
            // Wrapped in QuietAsync, so a failure of either load is shown but does not undo the
            // sign-in.
            await QuietAsync(LoadKostKassaSettingsAsync);
            await QuietAsync(LoadCashReportAsync);
            IsAuthenticated = true;
            Show("Вход выполнен");
        });
    }

    public async Task LogoutAsync()
    {
        // Local state is cleared first. A failed server logout is only reported by RunAsync and
        // does not stop the local sign-out.
        ClosePayment();
        CloseOrderDocument();
        ClearCart();
        MessageDismiss();
        _offlinePassword = null;
        await RunAsync(() => _api.LogoutAsync(_lifetime.Token));
        IsAuthenticated = false;
        _bootstrap = null;
        LockPos();
        // With _bootstrap now null, every bound list and name has to be re-read.
        OnPropertyChanged(string.Empty);
    }

    public void Navigate(string key)
    {
        // Unknown keys are ignored, so CurrentPage always names one of the navigation items.
        if (NavigationItems.Any(item => item.Key == key))
            CurrentPage = key;
    }

    public void Show(string message, bool error = false)
    {
        // The error flag is set before the text, so it is already correct when the message change
        // is raised.
        MessageIsError = error;
        Message = message;
    }

    public void MessageDismiss() => Message = "";

    public void RegisterActivity() => _lastActivity = DateTimeOffset.Now;

    public async Task RefreshAsync()
    {
        // The confirmation appears only when RunAsync reports success; failures have already shown
        // their own message.
        if (await RunAsync(RefreshCoreAsync))
            Show("Данные обновлены");
    }

    /// <summary>
    /// Reloads the bootstrap for the chosen location and register and caches it; the open
    /// documents are taken again from the new order list.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        // Runs first so that, after an offline start, the session exists before the bootstrap
        // request. If the server is still down, this throws and the refresh fails as a whole.
        await ResumeOfflineSessionAsync();
        // Uses the ids saved in the settings, not the LocationId and RegisterId properties
        // resolved from the previous bootstrap.
        var bootstrap = await _api.BootstrapAsync(_settings.LocationId, _settings.RegisterId, _lifetime.Token);
        ApplyBootstrap(bootstrap);
        await LoadPosUsersAsync();
        // Cleared only after a bootstrap has arrived, so a refresh that fails part way leaves the
        // offline state unchanged.
        IsOffline = false;
        // This copy is what LoginAsync falls back to when the server cannot be reached.
        await _store.SaveBootstrapAsync(bootstrap, _lifetime.Token);
    }

    /// <summary>After an offline start, signs in with the password given then once the server answers.</summary>
    private async Task ResumeOfflineSessionAsync()
    {
        // A no-op after a normal online sign-in.
        if (_offlinePassword is null) return;
        await _api.LoginAsync(_settings.Email, _offlinePassword, _lifetime.Token);
        // Cleared only after the server accepts the password, so a failed attempt is retried on
        // the next refresh.
        _offlinePassword = null;
    }

    private void ApplyBootstrap(Bootstrap bootstrap)
    {
        _bootstrap = bootstrap;
        // An order missing from the new list keeps its old object instead of becoming null.
        if (_currentOrder is not null) _currentOrder = Orders.FirstOrDefault(order => order.Id == _currentOrder.Id) ?? _currentOrder;
        if (_editingOrder is not null) _editingOrder = Orders.FirstOrDefault(order => order.Id == _editingOrder.Id) ?? _editingOrder;
        if (SelectedOrder is not null) SelectedOrder = Orders.FirstOrDefault(order => order.Id == SelectedOrder.Id) ?? SelectedOrder;
        // An empty name tells the window that every binding may have changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Called by the window every 15 seconds; a run still going on makes the next one a no-op.
    /// </summary>
    public async Task MaintenanceAsync()
    {
        // Runs on every tick, even when signed out or while an earlier pass is still running.
        LockPosWhenIdle();
        if (_maintenanceRunning || !IsAuthenticated) return;
        // Set before the first await, so a tick that arrives while this pass awaits returns at
        // once.
        _maintenanceRunning = true;
        try
        {
            // A failed refresh marks the app offline through QuietAsync, which skips the two
            // server steps that follow.
            await QuietAsync(RefreshCoreAsync);
            if (!IsOffline) await QuietAsync(PollGuestPreordersAsync);
            if (!IsOffline) await QuietAsync(SyncQueueCoreAsync);
            // Skipped while a user action runs, so a payment under way is not finished twice.
            if (!IsBusy) await QuietAsync(RetryPendingFiscalAsync);
            if (!IsBusy) await ReconcilePendingKaspiAsync();
            if (!IsBusy) await QuietAsync(ResendFiscalReturnsAsync);
        }
        finally
        {
            _maintenanceRunning = false;
        }
    }

    /// <summary>
    /// Runs a background step: a network failure only marks the app offline, and other errors
    /// are shown.
    /// </summary>
    private async Task QuietAsync(Func<Task> action)
    {
        // Unlike RunAsync, this does not check the lifetime token or set the busy flag, so a
        // cancellation on dispose also marks the app offline.
        try { await action(); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException) { IsOffline = true; }
        catch (Exception exception) { Show(exception.Message, true); }
    }

    /// <summary>
    /// Runs a user action under the busy flag. The server's refusals are shown as messages and a
    /// network failure marks the app offline; returns whether the action completed.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> action)
    {
        // Catch order matters: server refusals come first. Once the lifetime token is cancelled,
        // network and other exceptions pass the filters and propagate to the caller.
        IsBusy = true;
        try
        {
            await action();
            return true;
        }
        catch (ApiException exception)
        {
            Show(exception.Message, true);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !_lifetime.IsCancellationRequested)
        {
            IsOffline = true;
            Show("Нет связи с сервером RennoDex", true);
        }
        catch (Exception exception) when (!_lifetime.IsCancellationRequested)
        {
            Show(exception.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
        // Reached only after one of the handlers above has shown its message.
        return false;
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // An equal value neither writes nor notifies, so the window is not told about changes that
        // did not happen.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Cancels before disposing the client, so pending calls end with the lifetime cancelled
        // and the error filters let them pass instead of showing them.
        _lifetime.Cancel();
        _api.Dispose();
    }

    /// <summary>
    /// A draft save when submit is false. When submit is true, the order goes to the kitchen: as an
    /// addition to the current order in append mode, otherwise as a new order. The pickup fields
    /// are sent only in pickup mode, and the expected version is taken from the current order only
    /// when appending.
    /// </summary>
    private async Task SubmitCartAfterCustomerAsync(bool submit, string orderId, bool appendMode, (string ProductId, string ProductName, Guid ModifierOptionId, string OptionName, string Station, string OptionGroup, string Unit, string StockGroupIdentity, string ConsumableIdentity, int UnitQuantity, string Comment, decimal Price, int Quantity, bool Print, ServiceLine[] Additions)[] additions, OrderLine[] kitchenAdditions, string pickupName, string pickupPhone, string pickupComment, string requestedPickupTime, string customerSupportComment)
    {
        var payload = new
        {
            action = submit ? (appendMode ? "append_order" : "commit_order") : "save_order_draft",
            clientOrderId = orderId,
            lifecycleOperationId = appendMode ? Guid.NewGuid().ToString() : null,
            expectedVersion = appendMode ? _currentOrder?.Version : null,
            tableId = IsPickupMode ? null : Table,
            orderType = IsPickupMode ? OrderTypePickup : OrderTypeDineIn,
            guests = Guests,
            isVip = IsVip,
            isDiscount = IsDiscount,
            pickupName = IsPickupMode ? pickupName : null,
            pickupPhone = IsPickupMode ? pickupPhone : null,
            pickupComment = IsPickupMode ? pickupComment : null,
            requestedPickupTime = IsPickupMode ? requestedPickupTime : null,
            customerSupportComment = IsPickupMode ? customerSupportComment : null,
            tenantId = SelectedTenant,
            items = additions.Select(static line => new { productId = line.ProductId, modifierItemId = line.ModifierOptionId, optionName = line.OptionName, stationCode = line.Station, stockGroupIdentity = line.StockGroupIdentity, consumableIdentity = line.ConsumableIdentity, unitSoldQuantity = line.UnitQuantity, quantity = line.Quantity, comment = line.Comment, print = line.Print, deliveryMinutes = KitchenDeliveryMinutes, additions = line.Additions.Select(static modifier => new { modifierOptionId = modifier.ModifierOptionId, stationCode = modifier.Station, stockGroupIdentity = modifier.StockGroupIdentity, consumableIdentity = modifier.ConsumableIdentity, inventoryUnit = modifier.Unit, quantity = modifier.Quantity }).ToArray() })
        };
        // The kitchen step is "transition_order" when there are no new lines to confirm. Each send
        // gets a fresh operation id.
        var submitPayload = new { action = additions.Length == 0 ? "transition_order" : "confirm_order", orderId, operationId = Guid.NewGuid().ToString() };
        // The cart is done with once the order is sent or queued; a kitchen send, queued too, locks the till 30 s later.
        void CloseCart()
        {
            ClearCart();
            // Set only for a kitchen send; a draft save clears the cart without arming the lock.
            if (submit) _postKitchenLockDeadline = DateTimeOffset.Now.AddSeconds(30);
        }
        // Offline, the save and the kitchen step are both queued, so the order reaches the kitchen on the next sync.
        if (await SendOrQueueAsync(payload, submit ? [submitPayload] : []) is not { } saved) { CloseCart(); return; }
        // The id returned by the server is preferred, and the client id is used if the response
        // has none or it is null.
        var savedId = saved.TryGetProperty("id", out var savedIdValue) ? savedIdValue.GetString() ?? orderId : orderId;
        if (submit)
        {
            // The kitchen step is sent against the id from the save, which may differ from the
            // client-side id.
            if (await SendOrQueueAsync(submitPayload with { orderId = savedId }) is null) { CloseCart(); return; }
        }
        CloseCart();
        // Refreshes before printing, so the submitted order is looked up in the new order list.
        await RefreshCoreAsync();
        Show(submit ? appendMode ? "Дозаказ отправлен на кухню" : "Заказ отправлен на кухню" : "Заказ сохранён");
        // Printed here only when the print agent is off.
        if (submit && _settings.AutoPrintKitchenTicket && !_settings.PrintAgentEnabled)
        {
            // For an append, a copy of the order carrying only the new kitchen lines is printed.
            var submittedOrder = Orders.FirstOrDefault(order => order.Id == savedId);
            if (submittedOrder is not null)
                TryPrintKitchen(appendMode ? submittedOrder with { Lines = kitchenAdditions } : submittedOrder, appendMode ? "added" : "submitted");
        }
    }

    private async Task SendActionAsync(object payload, string success)
    {
        // A null result ends the method here, with no refresh and no success message.
        if (await SendOrQueueAsync(payload) is null) return;
        await RefreshCoreAsync();
        Show(success, false);
    }

    private void ShowKaspiPaymentProgress(KaspiProcessResult item)
    {
        // Only "wait" and "unknown" have fixed texts; any other status shows the result's own
        // message.
        KaspiPosStatus = item.Status switch
        {
            "wait" => "Подтвердите оплату на Kaspi POS",
            "unknown" => "Сверяем результат с Kaspi POS…",
            _ => item.Message
        };
    }
}
