/*
 * Builds print jobs for this workstation's own printers and sends them through the shared
 * ReceiptPrinter: kitchen tickets, sale receipts, guest bills, the shift report and test pages.
 * Each document becomes a PrintAgentPayload from DocumentPayload, is wrapped by LocalJob with the
 * kitchen or receipt printer taken from a settings record, and goes to TryPrint, which prints and
 * turns any exception into a shown message. The printer choices on the profile page are edited in
 * a draft record that shadows the saved settings. Real documents read the saved settings, test
 * pages read the draft, and SavePrinterSettingsAsync folds the draft back into the settings.
 */
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private readonly ReceiptPrinter _printer = new();
    /// <summary>
    /// The printer choices edited on the profile page; null until something is edited, and they
    /// apply only once SavePrinterSettingsAsync keeps them.
    /// </summary>
    private AppSettings? _printerDraft;

    public IReadOnlyList<string> PrinterOptions { get; private set; } = [];
    /// <summary>
    /// Each setter copies the current draft (or the saved settings when there is no draft yet) with
    /// one field changed, so edits accumulate in _printerDraft. A blank or whitespace name is
    /// stored as null and any other name is trimmed, so " Kitchen 1 " becomes "Kitchen 1".
    /// </summary>
    public string? ReceiptPrinterName { get => PrinterDraft.ReceiptPrinter; set => _printerDraft = PrinterDraft with { ReceiptPrinter = string.IsNullOrWhiteSpace(value) ? null : value.Trim() }; }
    /// <summary>
    /// Left blank, kitchen tickets go to the receipt printer.
    /// </summary>
    public string? KitchenPrinterName { get => PrinterDraft.KitchenPrinter; set => _printerDraft = PrinterDraft with { KitchenPrinter = string.IsNullOrWhiteSpace(value) ? null : value.Trim() }; }
    /// <summary>
    /// Widths and copy counts are stored as given, with no range check here.
    /// </summary>
    public int ReceiptPaperWidthMm { get => PrinterDraft.ReceiptPaperWidthMm; set => _printerDraft = PrinterDraft with { ReceiptPaperWidthMm = value }; }
    public int ReceiptCopies { get => PrinterDraft.ReceiptCopies; set => _printerDraft = PrinterDraft with { ReceiptCopies = value }; }
    public int KitchenPaperWidthMm { get => PrinterDraft.KitchenPaperWidthMm; set => _printerDraft = PrinterDraft with { KitchenPaperWidthMm = value }; }
    public int KitchenCopies { get => PrinterDraft.KitchenCopies; set => _printerDraft = PrinterDraft with { KitchenCopies = value }; }
    public bool AutoPrintKitchenTicket { get => PrinterDraft.AutoPrintKitchenTicket; set => _printerDraft = PrinterDraft with { AutoPrintKitchenTicket = value }; }

    /// <summary>
    /// Reads fall back to the saved settings until the first edit, so the page starts from what is
    /// kept.
    /// </summary>
    private AppSettings PrinterDraft => _printerDraft ?? _settings;

    /// <summary>
    /// Built from the saved settings, not the draft, so a ticket goes to the kept kitchen printer,
    /// or to the receipt printer when no kitchen printer is set.
    /// </summary>
    private void TryPrintKitchen(ServiceOrder order, string eventType)
    {
        var lines = order.Lines.Select(line => new PrintAgentLine(line.Id, line.ProductId, line.ProductName, line.QuantityMilli, line.Modifiers, line.Comment, line.Course, "", line.Unit, line.UnitPriceTiyn, line.LineTotalTiyn)).ToArray();
        TryPrint(LocalJob(_settings, true, "Заказ " + order.Number, DocumentPayload(order.Id, order.Number, eventType, order) with { Lines = lines }), "Заказ отправлен на кухню, но кухонный талон не напечатан");
    }

    /// <summary>False when the receipt was not printed; its reason is shown.</summary>
    public bool PrintReceipt(SaleReceipt receipt, bool copy)
    {
        var subtotal = receipt.Lines.Sum(line => line.AmountTiyn);
        // The sale keeps only its total: what it adds to the lines is the service charge, what it
        // takes off them the discount.
        var serviceCharge = Math.Max(0, receipt.TotalTiyn - subtotal);
        // A sale without fiscal data prints with a default-constructed fiscal record.
        var fiscal = receipt.Fiscal ?? new();
        // Worked example: lines summing 10000 with a total of 11000 give a service charge of 1000,
        // a discount of 0 and a percent of 10.00. A total of 9000 gives a service charge of 0 and
        // a discount of 1000, so at most one of the two is non-zero.
        var document = new PrintAgentReceipt(receipt.Id, receipt.ReceiptNumber, LocationName, "", "", "", "", "", receipt.Cashier, receipt.CompletedAt, receipt.PaymentMethod,
            new Dictionary<string, decimal>(), subtotal, Math.Max(0, subtotal - receipt.TotalTiyn), receipt.TotalTiyn, receipt.FiscalStatus,
            new PrintAgentFiscal(fiscal.Status, fiscal.ReceiptId, fiscal.FiscalSign, fiscal.FiscalUrl, fiscal.QrData, fiscal.IsOffline),
            receipt.Lines.Select(line => new PrintAgentReceiptLine(line.ProductName, line.Unit, line.QuantityMilli, line.UnitPriceTiyn, line.AmountTiyn, line.ProductId)).ToArray(),
            ServiceChargePercent: serviceCharge > 0 && subtotal > 0 ? Math.Round(serviceCharge * 100m / subtotal, 2) : 0m, ServiceChargeTiyn: serviceCharge,
            CashTenderedTiyn: receipt.CashTenderedTiyn, CashChangeTiyn: receipt.CashChangeTiyn);
        var payload = DocumentPayload(receipt.Id, receipt.ReceiptNumber, copy ? "copy" : "receipt") with { Receipt = document };
        // TryPrint has already shown the reason, so only false is returned.
        if (!TryPrint(LocalJob(_settings, false, "Чек " + receipt.ReceiptNumber, payload), "Чек не напечатан")) return false;
        Show(copy ? "Копия чека отправлена на принтер" : "Чек отправлен на принтер");
        return true;
    }

    public Task PrintGuestOrderAsync(ServiceOrder order) => PrintOrderForGuestAsync(order, "guest_order", "Заказ гостя");

    public Task PrintCustomerPrecheckAsync(ServiceOrder order) => PrintOrderForGuestAsync(order, "precheck", "Предварительный счёт");

    /// <summary>
    /// The order is taken again from the server first, so the paper shows its current lines;
    /// offline, the copy at hand is printed. Its totals are the bill the payment panel shows.
    /// </summary>
    private async Task PrintOrderForGuestAsync(ServiceOrder order, string eventType, string title)
    {
        await QuietAsync(RefreshCoreAsync);
        // If the refreshed Orders no longer hold this id, the copy passed in is printed.
        order = Orders.FirstOrDefault(item => item.Id == order.Id) ?? order;
        // Only lines whose status is "active" reach the paper.
        var lines = order.Lines.Where(line => line.Status == "active")
            .Select(line => new PrintAgentReceiptLine(line.ProductName, line.Unit, line.QuantityMilli, line.UnitPriceTiyn, line.LineTotalTiyn, line.ProductId, line.Modifiers)).ToArray();
        // The totals come from OrderBill, not from summing the printed lines.
        var bill = OrderBill(order);
        var guestOrder = new PrintAgentGuestOrder(LocationName, "", "", bill.Subtotal, bill.Discount, bill.ServiceChargePercent, bill.ServiceCharge, bill.Total, lines, IsVip: order.IsVip);
        if (TryPrint(LocalJob(_settings, false, $"{title} {order.Number}", DocumentPayload(order.Id, order.Number, eventType, order) with { GuestOrder = guestOrder }), title + " не напечатан"))
            Show(title + " отправлен на принтер");
    }

    public void PrintShiftReport()
    {
        // The column count follows the receipt paper width, since the report goes to the receipt
        // printer.
        var lines = PrintDocuments.ShiftReport(CashSummary, LocationName, RegisterName, Profile?.DisplayName ?? "", DateTimeOffset.Now, PrintDocuments.Columns(_settings.ReceiptPaperWidthMm));
        if (TryPrint(LocalJob(_settings, false, "Отчёт по смене", DocumentPayload("", "", "shift_report") with { ReportLines = lines }), "Отчёт по смене не напечатан"))
            Show("Отчёт по смене отправлен на принтер");
    }

    public void RefreshPrinterOptions(bool showMessage)
    {
        try
        {
            PrinterOptions = _printer.InstalledPrinters();
        }
        catch (Exception exception)
        {
            // The previous list stays and no change is announced. With showMessage false, the
            // failure is silent.
            if (showMessage) Show("Не удалось получить список принтеров Windows: " + exception.Message, true);
            return;
        }
        OnPropertyChanged(nameof(PrinterOptions));
        if (showMessage) Show(PrinterOptions.Count == 0 ? "В Windows не установлено ни одного принтера" : $"Найдено принтеров: {PrinterOptions.Count}");
    }

    public async Task SavePrinterSettingsAsync()
    {
        // Waits for start-up, so _settings holds the stored settings before the draft is merged
        // into it.
        await _initialized;
        // The draft is taken once, before RunAsync, and that snapshot is what gets saved.
        var draft = PrinterDraft;
        await RunAsync(async () =>
        {
            // Only the seven printer fields come from the draft. Every other setting, such as
            // PrintAgentEnabled, keeps its current value.
            _settings = _settings with
            {
                ReceiptPrinter = draft.ReceiptPrinter, KitchenPrinter = draft.KitchenPrinter, AutoPrintKitchenTicket = draft.AutoPrintKitchenTicket,
                ReceiptPaperWidthMm = draft.ReceiptPaperWidthMm, ReceiptCopies = draft.ReceiptCopies, KitchenPaperWidthMm = draft.KitchenPaperWidthMm, KitchenCopies = draft.KitchenCopies
            };
            await _store.SaveSettingsAsync(_settings, _lifetime.Token);
            // Cleared only after the store call returns, so the page then reads the saved values.
            _printerDraft = null;
            Show("Настройки принтеров сохранены");
        });
    }

    /// <summary>
    /// The test pages use the choices on the page, saved or not, so a printer can be tried before
    /// it is kept.
    /// </summary>
    public void TestReceiptPrinter() => PrintTestPage(false);

    public void TestKitchenPrinter() => PrintTestPage(true);

    private void PrintTestPage(bool kitchen)
    {
        // The job is built first, so the page describes the resolved printer: for a kitchen test,
        // the receipt queue when no kitchen printer is chosen.
        var job = LocalJob(PrinterDraft, kitchen, "Тестовая страница", DocumentPayload("", "", "test"));
        var printer = job.Printer;
        job = job with { Payload = job.Payload with { ReportLines = PrintDocuments.TestPage(printer.Name, printer.QueueName, printer.PaperWidthMm, printer.Copies, DateTimeOffset.Now) } };
        if (TryPrint(job, "Тестовая страница не напечатана"))
            Show($"Тестовая страница отправлена на принтер «{printer.QueueName}»");
    }

    /// <summary>
    /// A failure is shown with its reason and goes no further: the sale or order it belongs to
    /// stands.
    /// </summary>
    private bool TryPrint(PrintAgentJob job, string failure)
    {
        try
        {
            // Printing runs on the calling thread, and the call returns only when the printer call
            // does.
            _printer.PrintJob(job);
            return true;
        }
        catch (Exception exception)
        {
            Show($"{failure}: {exception.Message}", true);
            return false;
        }
    }

    /// <summary>
    /// A job for this workstation's own printer: the kitchen printer (else the receipt printer)
    /// or the receipt printer, with its paper width and copies.
    /// </summary>
    private static PrintAgentJob LocalJob(AppSettings settings, bool kitchen, string title, PrintAgentPayload payload)
    {
        // With KitchenPrinter null and ReceiptPrinter "Front", kitchen jobs go to "Front". With
        // neither set, the queue name is "".
        var printer = kitchen
            ? new PrintAgentPrinter("kitchen", "Принтер заказников", settings.KitchenPrinter ?? settings.ReceiptPrinter ?? "", settings.KitchenPaperWidthMm, settings.KitchenCopies)
            : new PrintAgentPrinter("receipt", "Принтер чеков", settings.ReceiptPrinter ?? "", settings.ReceiptPaperWidthMm, settings.ReceiptCopies);
        // Each job gets a new Guid as its id, and its event type is copied from the payload.
        return new PrintAgentJob(Guid.NewGuid().ToString(), "", title, payload.EventType, 1, payload, printer);
    }

    /// <summary>
    /// Without an order, the table, waiter and comment are "" and the guest count is 0. The table
    /// name is looked up in Tables and is "" when the table is not listed. The timestamp is the
    /// current time in Unix milliseconds.
    /// </summary>
    private PrintAgentPayload DocumentPayload(string id, string number, string eventType, ServiceOrder? order = null) =>
        new(id, number, order?.TableId ?? "", Tables.FirstOrDefault(table => table.Id == order?.TableId)?.Name ?? "", order?.WaiterName ?? "", order?.Guests ?? 0,
            order?.Comment ?? "", "", eventType, "", DateTimeOffset.Now.ToUnixTimeMilliseconds(), [], OrderType: order?.OrderType ?? "");
}
