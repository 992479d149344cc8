using System.Globalization;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// The text of every printed document as lines of monospaced characters that fit the paper;
/// ReceiptPrinter only lays these lines out and sends them to the queue.
/// </summary>
public static class PrintDocuments
{
    /// <summary>
    /// Money is printed as 1 234.50 whatever the workstation's culture.
    /// </summary>
    private static readonly NumberFormatInfo Number = new() { NumberGroupSeparator = " ", NumberDecimalSeparator = "." };

    /// <summary>
    /// Characters per line: 32 on 58 mm paper, 48 on 80 mm; an unset width counts as 80 mm.
    /// </summary>
    public static int Columns(int paperWidthMm) => paperWidthMm is > 0 and <= 58 ? 32 : 48;

    /// <summary>
    /// A job's payload carries a receipt, a guest order or report lines; any other job is a
    /// kitchen ticket.
    /// </summary>
    public static IReadOnlyList<string> Lines(PrintAgentJob job)
    {
        var width = Columns(job.Printer.PaperWidthMm);
        var payload = job.Payload;
        if (payload.Receipt is { } receipt) return Receipt(receipt, payload.EventType == "copy", width);
        if (payload.GuestOrder is { } guestOrder) return GuestOrder(payload, guestOrder, width);
        if (payload.ReportLines is { } report) return report;
        return KitchenTicket(payload, width);
    }

    /// <summary>
    /// The text of the fiscal QR code under a receipt: the QR data Kost Kassa gave, else the
    /// receipt's check address; empty when there is none.
    /// </summary>
    public static string QrText(PrintAgentJob job) =>
        job.Payload.Receipt?.Fiscal is { } fiscal ? string.IsNullOrEmpty(fiscal.QrData) ? fiscal.FiscalUrl ?? "" : fiscal.QrData : "";

    public static IReadOnlyList<string> KitchenTicket(PrintAgentPayload payload, int width)
    {
        var cancelled = payload.EventType == "cancelled";
        var lines = new List<string> { Center((cancelled ? "ОТМЕНА" : payload.EventType == "added" ? "ДОЗАКАЗ" : "ЗАКАЗ") + " № " + payload.Number, width) };
        if (!string.IsNullOrWhiteSpace(payload.Workshop)) lines.Add(Center(payload.Workshop.ToUpperInvariant(), width));
        lines.Add(string.IsNullOrWhiteSpace(payload.TableName) ? "С собой" : $"Стол: {payload.TableName}   Гостей: {payload.Guests}");
        lines.Add("Официант: " + payload.WaiterName);
        lines.Add(Time(payload.CreatedAt));
        lines.Add(Rule(width));
        foreach (var line in payload.Lines)
        {
            // A cancelled line is marked with a minus so the kitchen sees what to stop.
            lines.AddRange(Pair((cancelled ? "-" : "") + line.ProductName + (line.Course > 1 ? $" (курс {line.Course})" : ""), Quantity(line.QuantityMilli, line.Unit), width));
            lines.AddRange((line.Modifiers ?? []).Select(modifier => "  + " + modifier));
            if (!string.IsNullOrWhiteSpace(line.Comment)) lines.Add("  ! " + line.Comment);
        }
        lines.Add(Rule(width));
        if (!string.IsNullOrWhiteSpace(payload.Comment)) lines.Add("Комментарий: " + payload.Comment);
        if (cancelled && !string.IsNullOrWhiteSpace(payload.Reason)) lines.Add("Причина отмены: " + payload.Reason);
        return lines;
    }

    public static IReadOnlyList<string> Receipt(PrintAgentReceipt receipt, bool copy, int width)
    {
        var fiscalized = !string.IsNullOrEmpty(receipt.Fiscal?.FiscalSign);
        var lines = new List<string> { Center(receipt.OrganizationName, width) };
        if (!string.IsNullOrWhiteSpace(receipt.TaxpayerBin)) lines.Add(Center("БИН " + receipt.TaxpayerBin, width));
        if (!string.IsNullOrWhiteSpace(receipt.BusinessAddress)) lines.Add(Center(receipt.BusinessAddress, width));
        if (!string.IsNullOrWhiteSpace(receipt.KkmSerialNumber)) lines.Add("ЗНМ: " + receipt.KkmSerialNumber);
        if (!string.IsNullOrWhiteSpace(receipt.KkmRegistrationNumber)) lines.Add("РНМ: " + receipt.KkmRegistrationNumber);
        lines.Add(Center(copy ? "КОПИЯ ЧЕКА" : fiscalized ? "ФИСКАЛЬНЫЙ ЧЕК" : "ЧЕК", width));
        lines.Add("Продажа, чек № " + receipt.ReceiptNumber);
        lines.Add("Кассир: " + receipt.Cashier);
        lines.Add(Time(receipt.CompletedAt));
        if (receipt.IsVip) lines.Add("VIP");
        lines.Add(Rule(width));
        AddItems(lines, receipt.Lines, width);
        lines.Add(Rule(width));
        AddTotals(lines, receipt.SubtotalTiyn, receipt.DiscountTiyn, receipt.ServiceChargePercent, receipt.ServiceChargeTiyn, receipt.TotalTiyn, width);
        // The breakdown lists a split payment; without one the whole total went by one method.
        foreach (var (method, amount) in receipt.PaymentBreakdown is { Count: > 0 } breakdown ? breakdown.Select(item => (item.Key, item.Value)) : [(receipt.PaymentMethod, receipt.TotalTiyn / 100m)])
            lines.AddRange(Pair(PaymentTitle(method), amount.ToString("N2", Number), width));
        if (receipt.CashTenderedTiyn > 0) lines.AddRange(Pair("Получено", Money(receipt.CashTenderedTiyn), width));
        if (receipt.CashChangeTiyn > 0) lines.AddRange(Pair("Сдача", Money(receipt.CashChangeTiyn), width));
        lines.Add(Rule(width));
        if (!fiscalized)
        {
            lines.Add(Center("Фискальный признак не получен", width));
            return lines;
        }
        lines.Add("ФП: " + receipt.Fiscal!.FiscalSign);
        if (!string.IsNullOrWhiteSpace(receipt.Fiscal.ReceiptId)) lines.Add("Чек ОФД: " + receipt.Fiscal.ReceiptId);
        if (!string.IsNullOrWhiteSpace(receipt.OfdName)) lines.Add("ОФД: " + receipt.OfdName);
        if (receipt.Fiscal.IsOffline) lines.Add("Автономный режим");
        return lines;
    }

    /// <summary>
    /// The guest's copy of an open order: "precheck" is the bill handed over before payment, any
    /// other event the order as it stands. Neither is a fiscal receipt.
    /// </summary>
    public static IReadOnlyList<string> GuestOrder(PrintAgentPayload payload, PrintAgentGuestOrder order, int width)
    {
        var lines = new List<string> { Center(order.OrganizationName, width) };
        if (!string.IsNullOrWhiteSpace(order.BusinessAddress)) lines.Add(Center(order.BusinessAddress, width));
        lines.Add(Center(payload.EventType == "precheck" ? "ПРЕДВАРИТЕЛЬНЫЙ СЧЁТ" : "ЗАКАЗ ГОСТЯ", width));
        lines.Add("Заказ № " + payload.Number);
        lines.Add(string.IsNullOrWhiteSpace(payload.TableName) ? "С собой" : $"Стол: {payload.TableName}   Гостей: {payload.Guests}");
        lines.Add("Официант: " + payload.WaiterName);
        lines.Add(Time(payload.CreatedAt));
        if (order.IsVip) lines.Add("VIP");
        lines.Add(Rule(width));
        AddItems(lines, order.Lines, width);
        lines.Add(Rule(width));
        AddTotals(lines, order.SubtotalTiyn, order.DiscountTiyn, order.ServiceChargePercent, order.ServiceChargeTiyn, order.TotalTiyn, width);
        if (order.PaidTiyn > 0)
        {
            lines.AddRange(Pair("Оплачено", Money(order.PaidTiyn), width));
            lines.AddRange(Pair("К оплате", Money(order.RemainingTiyn), width));
        }
        if (!string.IsNullOrWhiteSpace(order.PendingWarning)) lines.Add(order.PendingWarning);
        lines.Add(Center("Не является фискальным чеком", width));
        return lines;
    }

    public static IReadOnlyList<string> ShiftReport(CashShiftSummary summary, string location, string register, string cashier, DateTimeOffset printedAt, int width)
    {
        var lines = new List<string> { Center("ОТЧЁТ ПО СМЕНЕ", width), location, register, "Кассир: " + cashier, printedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), Rule(width) };
        foreach (var (title, amount) in new[]
        {
            ("Продажи", summary.NetSales), ("Возвраты", summary.Refunds), ("Наличные", summary.Cash), ("Банковская карта", summary.BankCard),
            ("Kaspi POS", summary.KaspiPos), ("Kaspi QR", summary.KaspiQr), ("Мобильный платёж", summary.MobilePayment),
            ("Внесения", summary.CashIn), ("Изъятия", summary.CashOut), ("Наличные в кассе", summary.ExpectedCash)
        })
            lines.AddRange(Pair(title, amount.ToString("N2", Number), width));
        lines.AddRange(Pair("Чеков", summary.Checks.ToString(CultureInfo.InvariantCulture), width));
        return lines;
    }

    /// <summary>
    /// A ruler of the line width and the Kazakh letters show whether the paper width and the
    /// printer's font are right.
    /// </summary>
    public static IReadOnlyList<string> TestPage(string role, string printer, int paperWidthMm, int copies, DateTimeOffset printedAt)
    {
        var width = Columns(paperWidthMm);
        return
        [
            Center("ТЕСТОВАЯ СТРАНИЦА", width), role, "Принтер: " + printer, $"Бумага: {(paperWidthMm > 0 ? paperWidthMm : 80)} мм, {width} символов", $"Копий: {copies}",
            printedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), Rule(width),
            string.Concat(Enumerable.Range(1, width).Select(column => (char)('0' + column % 10))), "АБВГДЕЁЖЗ ӘҒҚҢӨҰҮҺІ 0123456789", Rule(width)
        ];
    }

    private static void AddItems(List<string> lines, IReadOnlyList<PrintAgentReceiptLine> items, int width)
    {
        foreach (var item in items)
        {
            lines.Add(item.ProductName);
            lines.AddRange((item.Modifiers ?? []).Select(modifier => "  + " + modifier));
            lines.AddRange(Pair($"  {Quantity(item.QuantityMilli, item.Unit)} x {Money(item.UnitPriceTiyn)}", Money(item.LineTotalTiyn), width));
        }
    }

    private static void AddTotals(List<string> lines, long subtotal, long discount, decimal serviceChargePercent, long serviceCharge, long total, int width)
    {
        if (discount > 0 || serviceCharge > 0) lines.AddRange(Pair("Подытог", Money(subtotal), width));
        if (discount > 0) lines.AddRange(Pair("Скидка", "-" + Money(discount), width));
        if (serviceCharge > 0) lines.AddRange(Pair($"Обслуживание {serviceChargePercent.ToString("0.##", Number)}%", Money(serviceCharge), width));
        lines.AddRange(Pair("ИТОГО", Money(total), width));
    }

    private static string PaymentTitle(string method) => method switch
    {
        "cash" => "Наличные",
        "card" or "bank_card" => "Банковская карта",
        "kaspi_pos" => "Kaspi POS",
        "kaspi_qr" or "kaspi" or "qr" => "Kaspi QR",
        "mobile" or "mobile_payment" => "Мобильный платёж",
        _ => method
    };

    /// <summary>
    /// Left and right text on one line, or the right text on a line of its own when both do not
    /// fit.
    /// </summary>
    private static string[] Pair(string left, string right, int width) =>
        left.Length + right.Length < width ? [left + right.PadLeft(width - left.Length)] : [left, right.PadLeft(width)];

    private static string Center(string text, int width) => text.Length >= width ? text : text.PadLeft((width + text.Length) / 2);

    private static string Rule(int width) => new('-', width);

    private static string Money(long tiyn) => (tiyn / 100m).ToString("N2", Number);

    private static string Quantity(long milli, string unit) => $"{(milli / 1000m).ToString("0.###", Number)} {unit}";

    private static string Time(long unixMilliseconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
}
