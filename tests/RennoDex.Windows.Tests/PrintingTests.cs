/*
 * Rendering tests for PrintDocuments cover a kitchen ticket on a 58 mm printer, a receipt on an 80
 * mm printer and the saving of printer settings through MainViewModel. Job wraps one payload and
 * printer into a job, adding a cancellation reason only for cancelled events. Row builds a line
 * whose right part is padded to the paper's character width, which is 32 for 58 mm and 48 for 80
 * mm in these asserts.
 */
using RennoDex.Stubs;
using RennoDex.Windows.Infrastructure;
using RennoDex.Windows.ViewModels;

namespace RennoDex.Windows.Tests;

public class PrintingTests : StubTest
{
    static readonly PrintAgentPrinter Kitchen58 = new("kitchen", "Кухня", "Kitchen", 58, 1), Receipt80 = new("receipt", "Чеки", "POS-80", 80, 1);

    static PrintAgentJob Job(string eventType, PrintAgentPrinter printer, params PrintAgentLine[] lines) => new("j-1", "", "Заказ 12", eventType, 1,
        new PrintAgentPayload("o-1", "12", "t-1", "Стол 1", "Айгерим", 2, "", "", eventType, eventType == "cancelled" ? "Гость ушёл" : "", 0, lines), printer);

    /// <summary>
    /// Pads the right text so it ends exactly at width; a left part longer than width makes PadLeft
    /// throw.
    /// </summary>
    static string Row(string left, string right, int width) => left + right.PadLeft(width - left.Length);

    [Fact]
    public void KitchenTicketShowsAnAddedLineAndACancelledOne()
    {
        var added = PrintDocuments.Lines(Job("added", Kitchen58, new PrintAgentLine("l-1", "p-latte", "Латте", 2000, ["Ваниль"], "без сахара", 1, "", "шт")));
        Assert.Equal("ДОЗАКАЗ № 12", added[0].Trim());
        Assert.Contains("Стол: Стол 1   Гостей: 2", added);
        // The name padded to 28 plus the four-character quantity fill the 32 columns. The modifier
        // line with + and the note line with ! follow it.
        Assert.Equal(["Латте".PadRight(28) + "2 шт", "  + Ваниль", "  ! без сахара"], added.SkipWhile(line => !line.StartsWith("Латте")).Take(3));
        Assert.All(added, line => Assert.True(line.Length <= 32, line));

        var cancelled = PrintDocuments.Lines(Job("cancelled", Kitchen58, new PrintAgentLine("l-2", "p-plov", "Плов", 1000, [], "", 2, "", "порц")));
        Assert.Equal("ОТМЕНА № 12", cancelled[0].Trim());
        // A cancelled line is prefixed with a minus sign and shows its course, with the quantity
        // right-aligned in 32 columns.
        Assert.Contains(Row("-Плов (курс 2)", "1 порц", 32), cancelled);
        Assert.Equal("Причина отмены: Гость ушёл", cancelled[^1]);
    }

    [Fact]
    public void ReceiptShowsTheServiceChargeTheChangeAndTheFiscalSign()
    {
        var receipt = new PrintAgentReceipt("s-1", "R-7", "Демо-кафе", "123456789012", "", "", "", "", "Айгерим", 0, "cash", new Dictionary<string, decimal>(),
            300000, 0, 330000, "fiscalized", new PrintAgentFiscal("fiscalized", "42", "SIGN1", "https://ofd.test/42"),
            [new("Плов", "порц", 1000, 250000, 250000), new("Чай чёрный", "шт", 2000, 25000, 50000)],
            ServiceChargePercent: 10, ServiceChargeTiyn: 30000, CashTenderedTiyn: 400000, CashChangeTiyn: 70000);
        var job = Job("receipt", Receipt80);
        job = job with { Payload = job.Payload with { Receipt = receipt } };

        var lines = PrintDocuments.Lines(job);
        Assert.Equal(["ФИСКАЛЬНЫЙ ЧЕК", "Продажа, чек № R-7"], lines.SkipWhile(line => line.Trim() != "ФИСКАЛЬНЫЙ ЧЕК").Take(2).Select(line => line.Trim()));
        // Two teas at 250.00 give 500.00, right-aligned in 48 columns.
        Assert.Contains(Row("  2 шт x 250.00", "500.00", 48), lines);
        // The 300000 tiyn subtotal prints as 3 000.00, and 10% service adds 300.00 for 3 300.00.
        // It is paid in cash from 4 000.00 with 700.00 change, and thousands are grouped with a
        // space.
        Assert.Equal(
            [Row("Подытог", "3 000.00", 48), Row("Обслуживание 10%", "300.00", 48), Row("ИТОГО", "3 300.00", 48), Row("Наличные", "3 300.00", 48), Row("Получено", "4 000.00", 48), Row("Сдача", "700.00", 48)],
            lines.SkipWhile(line => !line.StartsWith("Подытог")).Take(6));
        Assert.Equal(["ФП: SIGN1", "Чек ОФД: 42"], lines.TakeLast(2));
        // The QR text is the fiscal receipt's link.
        Assert.Equal("https://ofd.test/42", PrintDocuments.QrText(job));
    }

    [Fact]
    public async Task PrinterSettingsAreKeptAndAFailedPrintShowsItsReason()
    {
        using (var viewModel = new MainViewModel { ServerAddress = Server.ApiBaseUrl, Email = DemoVenue.Email })
        {
            await viewModel.LoginAsync(DemoVenue.Password);
            viewModel.ReceiptPrinterName = "POS-80";
            // A blank kitchen printer name is stored as no name, which the reload below reads back
            // as null.
            viewModel.KitchenPrinterName = " ";
            viewModel.KitchenPaperWidthMm = 58;
            viewModel.KitchenCopies = 2;
            viewModel.AutoPrintKitchenTicket = false;
            await viewModel.SavePrinterSettingsAsync();
            Assert.Equal("Настройки принтеров сохранены", viewModel.Message);

            // WPF printing is missing here, so the page fails, and the reason is shown.
            viewModel.TestKitchenPrinter();
            Assert.True(viewModel.MessageIsError);
            Assert.StartsWith("Тестовая страница не напечатана: ", viewModel.Message);
        }

        // A fresh view model, with no address or email entered, still signs in and must load the
        // settings saved above.
        using var again = new MainViewModel();
        await again.LoginAsync(DemoVenue.Password);
        Assert.Equal(("POS-80", null, 58, 2, false), (again.ReceiptPrinterName, again.KitchenPrinterName, again.KitchenPaperWidthMm, again.KitchenCopies, again.AutoPrintKitchenTicket));
    }

    [Fact]
    public void ValidatePrinterRefusesAnEmptyName() =>
        Assert.StartsWith("Принтер не выбран", Assert.Throws<InvalidOperationException>(() => new ReceiptPrinter().ValidatePrinter(" ")).Message);
}
