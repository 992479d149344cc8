/*
 * Code-behind for the main cashier window, which forwards nearly every button, key and checkbox
 * event to one shared MainViewModel that is also the window's DataContext. Most handlers pull an
 * item from the sender's Tag, optionally ask for confirmation in a message box, then call or await
 * one view-model method. The constructor reads command-line switches to choose between the normal
 * layout, a minimized start, and a compact printer-setup layout. Two dispatcher timers drive
 * periodic maintenance and a post-kitchen lock check until the window closes, when they are
 * stopped before the view model is disposed. Choosing modifiers is the only logic built here in
 * code: a dialog that checks each group's Min/Max rules before adding the product.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RennoDex.Windows.Domain;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created with the window and owned by it: it becomes the DataContext, receives every
    /// forwarded event, and is disposed in OnClosed.
    /// </summary>
    private readonly MainViewModel _viewModel = new();

    /// <summary>
    /// Fires on the UI thread every 15 seconds and awaits MaintenanceAsync. The tick handler is an
    /// async lambda, so the timer does not wait for one run to finish before counting toward the
    /// next tick.
    /// </summary>
    private readonly DispatcherTimer _maintenanceTimer = new()
    {
        Interval = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Fires once a second on the UI thread to let the view model decide whether the post-kitchen
    /// lock should apply.
    /// </summary>
    private readonly DispatcherTimer _postKitchenLockTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    // Launch modes are intentionally explicit so the same executable can run
    // as a normal cashier client or as a service-mode print provider.
    private readonly bool _openPrintAgentSetup;

    public MainWindow()
    {
        // InitializeComponent must run first, because ConfigureCompactPrintAgentWindow touches
        // named XAML elements that only exist after it.
        InitializeComponent();
        // The first element of the array is the executable path, so Any simply searches every
        // element for an exact, case-sensitive switch match.
        var arguments = Environment.GetCommandLineArgs();
        _openPrintAgentSetup = arguments.Any(value => value == "--print-agent-setup");
        if (arguments.Any(value => value == "--print-agent"))
            WindowState = WindowState.Minimized;
        DataContext = _viewModel;
        // In setup mode the chrome is trimmed and the profile page selected before the window is
        // shown; scrolling to the printer card waits for Loaded.
        if (_openPrintAgentSetup)
        {
            ConfigureCompactPrintAgentWindow();
            _viewModel.Navigate("profile");
        }
        Loaded += OnWindowLoaded;
        // Preview events tunnel from the window down, so any click or key press counts as activity
        // even when a child control handles the event.
        PreviewMouseDown += (_, _) => _viewModel.RegisterActivity();
        PreviewKeyDown += (_, _) => _viewModel.RegisterActivity();
        _maintenanceTimer.Tick += async (_, _) => await _viewModel.MaintenanceAsync();
        _maintenanceTimer.Start();
        _postKitchenLockTimer.Tick += (_, _) => _viewModel.CheckPostKitchenLock();
        _postKitchenLockTimer.Start();
    }

    /// <summary>
    /// Fits the window to the screen's work area, excluding the taskbar, by clamping each size with
    /// Math.Min. On a 1366×728 work area it gets Width 960, Height 720 and MinHeight 440. On an
    /// 800×600 work area it gets Width 800, Height 600, MinWidth 640 and MinHeight 440. The max
    /// sizes keep it from growing past the screen.
    /// </summary>
    private void ConfigureCompactPrintAgentWindow()
    {
        var work = SystemParameters.WorkArea;
        MinWidth = Math.Min(640d, work.Width);
        MinHeight = Math.Min(440d, work.Height);
        MaxWidth = work.Width;
        MaxHeight = work.Height;
        Width = Math.Min(960d, work.Width);
        Height = Math.Min(720d, work.Height);
        Title = "RennoDex — настройка принтеров";
        // A zero-width column plus a collapsed sidebar removes navigation, so the operator stays
        // on the profile page.
        NavigationColumn.Width = new GridLength(0);
        NavigationSidebar.Visibility = Visibility.Collapsed;
        WorkstationProfileCard.Visibility = Visibility.Collapsed;
        KostKassaSettingsCard.Visibility = Visibility.Collapsed;
        KaspiPosSettingsCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The password is read from the PasswordBox at click time because PasswordBox.Password cannot
    /// be data-bound.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e) => await _viewModel.LoginAsync(LoginPassword.Password);

    private async void Password_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Handled is set before the await because an async handler returns to WPF at its first
        // await. Set after it, the flag would come too late to stop the Enter key from routing on.
        e.Handled = true;
        await _viewModel.LoginAsync(LoginPassword.Password);
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.LogoutAsync();
        // The box is cleared only after logout has finished.
        LoginPassword.Clear();
    }

    private void Navigation_Click(object sender, RoutedEventArgs e)
    {
        // Buttons whose Tag is not a string are ignored; the string is the page key passed to
        // Navigate.
        if (sender is Button { Tag: string key })
            _viewModel.Navigate(key);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await _viewModel.RefreshAsync();
    private void Support_Click(object sender, RoutedEventArgs e) => _viewModel.OpenSupport();

    private async void RefreshCashReport_Click(object sender, RoutedEventArgs e) => await _viewModel.RefreshCashReportAsync();
    private void PrintShiftReport_Click(object sender, RoutedEventArgs e) => _viewModel.PrintShiftReport();

    private async void Sync_Click(object sender, RoutedEventArgs e) => await _viewModel.SyncQueueAsync();
    private void DismissMessage_Click(object sender, RoutedEventArgs e) => _viewModel.MessageDismiss();

    private void GuestPreorderAlert_Click(object sender, RoutedEventArgs e) => _viewModel.OpenGuestPreorders();

    private void DismissGuestPreorderAlert_Click(object sender, RoutedEventArgs e) => _viewModel.GuestPreorderAlertDismiss();

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: MenuProduct product }) return;
        // Stop-listed products need an explicit Yes. Answering No or closing the box returns
        // before any modifier lookup.
        if (product.StopListed && MessageBox.Show($"«{product.Name}» находится в стоп-листе. Всё равно добавить в заказ?", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var groups = _viewModel.ApplicableModifierGroups(product);
        // A product with no applicable modifier groups is added with null modifiers and no dialog.
        // Otherwise the dialog decides what is added, if anything.
        if (groups.Count == 0)
        {
            _viewModel.AddProduct(product, null);
            return;
        }
        ShowModifierDialog(product, groups);
    }

    private void IncreaseLine_Click(object sender, RoutedEventArgs e)
    {
        // The step is 1000 in the units ChangeQuantity takes, the same milli-suffixed scale as
        // SentQuantityMilli; the decrease handler passes -1000.
        if (sender is Button { Tag: OrderLine line }) _viewModel.ChangeQuantity(line, 1000);
    }

    private void DecreaseLine_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: OrderLine line }) _viewModel.ChangeQuantity(line, -1000);
    }

    private void Guests_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag holds a signed delta as text, for example "-1" lowers Guests by one. A
        // Tag that does not parse as an int is ignored.
        if (sender is Button { Tag: string raw } && int.TryParse(raw, out var delta))
            _viewModel.Guests += delta;
    }

    private void Discount_Click(object sender, RoutedEventArgs e) => _viewModel.ToggleDiscount();

    private async void Vip_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate checkbox (null) counts as not VIP.
        if (sender is CheckBox { IsChecked: var vip })
            await _viewModel.SetVipAsync(vip == true);
    }

    private void BeginPayment_Click(object sender, RoutedEventArgs e) => _viewModel.BeginPayment();

    private void ClosePayment_Click(object sender, RoutedEventArgs e) => _viewModel.ClosePayment();

    private async void SaveOrder_Click(object sender, RoutedEventArgs e) => await _viewModel.SaveOrderAsync(false);

    private async void SubmitOrder_Click(object sender, RoutedEventArgs e) => await _viewModel.SaveOrderAsync(true);

    private void ClearCart_Click(object sender, RoutedEventArgs e) => _viewModel.ClearCart();

    private void NewSale_Click(object sender, RoutedEventArgs e)
    {
        // An empty cart is cleared without a prompt thanks to short-circuit evaluation; a
        // non-empty one needs a Yes first.
        if (_viewModel.Cart.Count == 0 || MessageBox.Show("Очистить текущий документ и начать новую продажу?", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _viewModel.ClearCart();
    }

    private async void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: OrderLine line }) return;
        // A confirmation is asked only when some quantity of the line has already been sent, where
        // removal means a kitchen cancellation. Unsent lines are removed straight away.
        if (line.SentQuantityMilli > 0 && MessageBox.Show($"Отменить блюдо «{line.ProductName}» и отправить отмену на кухню?", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _viewModel.RemoveOrderLineAsync(line);
    }

    private async void UnlockPos_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.UnlockPosAsync(PosPin.Password);
        // The PIN is cleared only on success, so after a failed attempt the typed PIN stays in the
        // box for a retry.
        if (_viewModel.IsPosUnlocked) PosPin.Clear();
    }

    private async void PosPin_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Same flow as UnlockPos_Click, with Handled set before the await for the reason given in
        // Password_KeyDown.
        await _viewModel.UnlockPosAsync(PosPin.Password);
        if (_viewModel.IsPosUnlocked) PosPin.Clear();
    }

    private void LockPos_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.LockPos();
        PosPin.Clear();
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string method })
            await _viewModel.PayOrderAsync(method);
    }

    private void LoadOrder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ServiceOrder order })
            _viewModel.OpenOrderDocument(order);
    }

    private void CloseOrderDocument_Click(object sender, RoutedEventArgs e) => _viewModel.CloseOrderDocument();
    private void EditOrderDocument_Click(object sender, RoutedEventArgs e) => _viewModel.EditSelectedOrder();

    private async void MoveOrder_Click(object sender, RoutedEventArgs e) => await _viewModel.MoveSelectedOrderAsync();
    private async void TransferOrder_Click(object sender, RoutedEventArgs e) => await _viewModel.TransferSelectedOrderAsync();

    private async void PrintGuestOrder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ServiceOrder order })
            await _viewModel.PrintGuestOrderAsync(order);
    }

    private async void PrintCustomerPrecheck_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ServiceOrder order })
            await _viewModel.PrintCustomerPrecheckAsync(order);
    }

    private async void ReadyOrder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ServiceOrder order })
            await _viewModel.MarkReadyAsync(order);
    }

    private async void CancelOrder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ServiceOrder order }) return;
        if (MessageBox.Show($"Отменить заказ {order.Number}?", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await _viewModel.CancelOrderAsync(order);
    }

    private async void AcceptGuestPreorder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: GuestPreorder preorder })
            await _viewModel.AcceptGuestPreorderAsync(preorder);
    }

    private async void RejectGuestPreorder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: GuestPreorder preorder }) return;
        // The reason passed on is the same text quoted in the prompt, so the guest sees exactly
        // what the cashier confirmed.
        if (MessageBox.Show($"Отклонить QR-предзаказ {preorder.Number}? Гость увидит причину «Позиции временно недоступны».", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await _viewModel.RejectGuestPreorderAsync(preorder, "Позиции временно недоступны");
    }

    private async void AcceptGuestAddition_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: GuestOrderAddition addition })
            await _viewModel.AcceptGuestAdditionAsync(addition);
    }

    private async void RejectGuestAddition_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: GuestOrderAddition addition })
            await _viewModel.RejectGuestAdditionAsync(addition);
    }

    private async void OpenShift_Click(object sender, RoutedEventArgs e) => await _viewModel.OpenShiftAsync();

    private async void CloseShift_Click(object sender, RoutedEventArgs e)
    {
        // The shift is closed only after an explicit Yes; closing the prompt any other way leaves
        // it open.
        if (MessageBox.Show("Закрыть кассовую смену? После закрытия продажи в этой смене будут недоступны.", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await _viewModel.CloseShiftAsync();
    }

    private async void CashEvent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string kind })
            await _viewModel.CashEventAsync(kind);
    }

    private async void SaveHall_Click(object sender, RoutedEventArgs e) => await _viewModel.SaveHallAsync();
    private async void SaveTable_Click(object sender, RoutedEventArgs e) => await _viewModel.SaveTableAsync();

    private void OpenReceipt_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: SaleReceipt receipt })
            _viewModel.OpenReceipt(receipt);
    }

    private void CloseReceipt_Click(object sender, RoutedEventArgs e) => _viewModel.CloseReceipt();

    private async void RefundReceipt_Click(object sender, RoutedEventArgs e)
    {
        // The refund applies to whatever the view model has selected on the open receipt; this
        // handler only asks for confirmation.
        if (MessageBox.Show("Провести возврат выбранных позиций? Остатки, деньги и фискальная операция будут скорректированы.", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await _viewModel.RefundSelectedAsync();
    }

    private void PrintReceipt_Click(object sender, RoutedEventArgs e)
    {
        // The second argument is passed as true for every print started from this button.
        if (sender is Button { Tag: SaleReceipt receipt })
            _viewModel.PrintReceipt(receipt, true);
    }

    private async void RetryFiscal_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: FiscalOperation operation })
            await _viewModel.RetryFiscalAsync(operation);
    }

    private async void Diagnostics_Click(object sender, RoutedEventArgs e) => await _viewModel.RunDiagnosticsAsync();
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await _viewModel.CheckUpdatesAsync();
    private void RefreshPrinters_Click(object sender, RoutedEventArgs e) => _viewModel.RefreshPrinterOptions(true);
    private async void SavePrinterSettings_Click(object sender, RoutedEventArgs e) => await _viewModel.SavePrinterSettingsAsync();
    private async void SavePrintAgent_Click(object sender, RoutedEventArgs e) => await _viewModel.SavePrintAgentAsync();
    private void TestReceiptPrinter_Click(object sender, RoutedEventArgs e) => _viewModel.TestReceiptPrinter();
    private void TestKitchenPrinter_Click(object sender, RoutedEventArgs e) => _viewModel.TestKitchenPrinter();

    private void OpenPrintAgentSettings_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Navigate("profile");
        // BringIntoView is queued on the dispatcher instead of called directly, so it runs after
        // this click handler returns and after the navigation it started.
        Dispatcher.BeginInvoke(new Action(PrintAgentSettingsCard.BringIntoView));
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Only setup mode scrolls to the printer card; the call is queued for the reason given in
        // OpenPrintAgentSettings_Click.
        if (_openPrintAgentSetup)
            Dispatcher.BeginInvoke(new Action(PrintAgentSettingsCard.BringIntoView));
    }

    private void InstallPrintAgentService_Click(object sender, RoutedEventArgs e)
    {
        // The installer script is looked up beside the executable, not in the working directory.
        var installerPath = System.IO.Path.Combine(AppContext.BaseDirectory, "INSTALL-PRINT-AGENT-SERVICE.cmd");
        if (!System.IO.File.Exists(installerPath))
        {
            MessageBox.Show(
                "Файл установки службы отсутствует. Скачайте отдельный архив «Агент печати RennoDex».",
                "RennoDex",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Verb "runas" works only with UseShellExecute true and asks Windows for elevation. If
            // the user declines the elevation prompt, Process.Start throws, and the catch below
            // shows the message.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Не удалось запустить установку службы.\n\n" + exception.Message,
                "RennoDex",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void SaveKaspiSettings_Click(object sender, RoutedEventArgs e) => await _viewModel.SaveKaspiSettingsAsync();
    private async void RegisterKaspiPos_Click(object sender, RoutedEventArgs e) => await _viewModel.RegisterKaspiPosAsync();
    private async void TestKaspiPos_Click(object sender, RoutedEventArgs e) => await _viewModel.TestKaspiPosAsync();

    private void KostKassaToken_Changed(object sender, RoutedEventArgs e)
    {
        // PasswordBox cannot be bound, so every change is copied into the view model by hand.
        if (sender is PasswordBox { Password: var password })
            _viewModel.KostKassaToken = password;
    }

    private async void SaveKostKassaSettings_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveKostKassaSettingsAsync();
        // The box is cleared only after the save has finished, so the token is not left on screen.
        KostKassaToken.Clear();
    }

    private async void TestKostKassa_Click(object sender, RoutedEventArgs e) => await _viewModel.TestKostKassaAsync();

    private async void RetryQueued_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: QueuedAction action })
            await _viewModel.RetryQueuedAsync(action);
    }

    private async void DiscardQueued_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: QueuedAction action }) return;
        // Discarding needs a Yes because the prompt warns the local operation cannot be restored.
        if (MessageBox.Show("Удалить локальную операцию? Если она не была принята сервером, восстановить её будет невозможно.", "RennoDex", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await _viewModel.DiscardQueuedAsync(action);
    }

    private void ShowModifierDialog(MenuProduct product, IReadOnlyList<ModifierGroup> groups)
    {
        // Built in code as a modal child of this window. Its result comes back through
        // DialogResult plus the selected options stored in Tag.
        var dialog = new Window
        {
            Title = $"Настройка: {product.Name}",
            Owner = this,
            Width = 520,
            Height = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = System.Windows.Media.Brushes.White
        };
        var root = new DockPanel { Margin = new Thickness(22) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The buttons must be added and docked at the bottom before the ScrollViewer, because
        // DockPanel lets its last child fill the space that is left.
        DockPanel.SetDock(buttons, Dock.Bottom);
        var cancel = new Button { Content = "Отмена", MinWidth = 100 };
        // Setting DialogResult closes the modal dialog, and ShowDialog returns false.
        cancel.Click += (_, _) => dialog.DialogResult = false;
        var add = new Button
        {
            Content = "Добавить",
            MinWidth = 120,
            Margin = new Thickness(8, 0, 0, 0),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 123, 84)),
            Foreground = System.Windows.Media.Brushes.White
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(add);
        root.Children.Add(buttons);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = product.Name, FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });
        var selectors = new List<(ModifierGroup Group, List<CheckBox> Checkboxes)>();
        foreach (var group in groups)
        {
            stack.Children.Add(new TextBlock
            {
                Text = $"{group.Name}{(group.Required ? " · обязательно" : "")}",
                FontWeight = FontWeights.SemiBold,
                FontSize = 16,
                Margin = new Thickness(0, 12, 0, 5)
            });
            var checkboxes = new List<CheckBox>();
            // Inactive options get no checkbox, so they can never be counted or selected.
            foreach (var option in group.Options.Where(option => option.Active))
            {
                var check = new CheckBox
                {
                    Content = option.DisplayText,
                    Tag = option,
                    Margin = new Thickness(4),
                    FontSize = 14
                };
                // Single-choice groups act like radio buttons: checking one box unchecks its
                // siblings. The lambda captures the list itself, so boxes added after this one are
                // covered too. Unchecking is still possible, and Min decides whether that is
                // allowed.
                if (group.Max == 1)
                {
                    check.Checked += (_, _) =>
                    {
                        foreach (var other in checkboxes.Where(item => item != check)) other.IsChecked = false;
                    };
                }
                checkboxes.Add(check);
                stack.Children.Add(check);
            }
            selectors.Add((group, checkboxes));
        }
        add.Click += (_, _) =>
        {
            foreach (var (group, checkboxes) in selectors)
            {
                // Each group is checked against its inclusive range. With Min 1 and Max 1 and
                // nothing ticked, the message appears, and the dialog stays open because
                // DialogResult is left unset.
                var selectedCount = checkboxes.Count(option => option.IsChecked == true);
                if (selectedCount < group.Min || selectedCount > group.Max)
                {
                    MessageBox.Show($"Для группы «{group.Name}» выберите от {group.Min} до {group.Max} вариантов.", "RennoDex", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            // Selected options from all groups are flattened into one array in display order. If
            // every group allows zero and nothing is ticked, the array is empty instead of null.
            dialog.Tag = selectors
                .SelectMany(item => item.Checkboxes)
                .Where(option => option.IsChecked == true)
                .Select(option => (ModifierOption)option.Tag)
                .ToArray();
            dialog.DialogResult = true;
        };
        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        dialog.Content = root;
        // Closing with the title-bar button leaves DialogResult unset, so ShowDialog returns false
        // and nothing is added.
        if (dialog.ShowDialog() == true && dialog.Tag is ModifierOption[] selected)
            _viewModel.AddProduct(product, selected);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timers are stopped before Dispose so that no later tick calls into a disposed view
        // model.
        _maintenanceTimer.Stop();
        _postKitchenLockTimer.Stop();
        _viewModel.Dispose();
        base.OnClosed(e);
    }
}
