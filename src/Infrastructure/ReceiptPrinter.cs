using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// Prints the lines of PrintDocuments on a Windows print queue through WPF. Every member that
/// touches WPF or System.Printing is a method of its own, so where those assemblies are missing
/// the failure surfaces as an exception of the call instead of breaking its caller.
/// </summary>
public sealed class ReceiptPrinter
{
    private const string NoPrinter = "Принтер не выбран. Укажите его в настройках рабочего места";

    /// <summary>
    /// The local and connected queues by full name, sorted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IReadOnlyList<string> InstalledPrinters()
    {
        using var server = new LocalPrintServer();
        using var queues = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
        return queues.Select(queue => queue.FullName).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns the full name of the chosen queue when it is ready to print; throws with the reason
    /// when none is chosen, it is missing, offline, out of paper, paused or in error.
    /// </summary>
    public string ValidatePrinter(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException(NoPrinter);
        return ReadyQueueName(name.Trim());
    }

    /// <summary>
    /// Prints an agent job on its printer's queue, paper width and copies: a kitchen ticket, or
    /// the receipt, guest order or report its payload carries. Call it on an STA thread.
    /// </summary>
    public void PrintJob(PrintAgentJob job)
    {
        if (string.IsNullOrWhiteSpace(job.Printer.QueueName)) throw new InvalidOperationException(NoPrinter);
        Send(job.Printer.QueueName.Trim(), job.Title, PrintDocuments.Lines(job), PrintDocuments.QrText(job), job.Printer.PaperWidthMm, Math.Max(1, job.Printer.Copies));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string ReadyQueueName(string name)
    {
        using var server = new LocalPrintServer();
        using var queue = OpenReadyQueue(server, name);
        return queue.FullName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static PrintQueue OpenReadyQueue(LocalPrintServer server, string name)
    {
        // The list is left undisposed, since disposing it would close the queue returned from it.
        var queues = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
        var queue = queues.FirstOrDefault(item => string.Equals(item.FullName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Принтер «{name}» не найден в Windows");
        queue.Refresh();
        var problem = queue.IsOffline || queue.IsNotAvailable ? "не в сети"
            : queue.IsOutOfPaper || queue.HasPaperProblem ? "нет бумаги"
            : queue.IsPaused ? "приостановлен в Windows"
            : queue.IsInError || queue.IsPaperJammed || queue.IsDoorOpened ? "сообщает об ошибке"
            : "";
        if (problem.Length > 0) throw new InvalidOperationException($"Принтер «{name}» {problem}");
        return queue;
    }

    /// <summary>
    /// The lines go in a monospaced font sized so a line of PrintDocuments.Columns fills the
    /// paper; the page is as long as the text, and each copy is a job of its own, since roll
    /// printers often ignore a copy count.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Send(string queueName, string title, IReadOnlyList<string> lines, string qrText, int paperWidthMm, int copies)
    {
        using var server = new LocalPrintServer();
        using var queue = OpenReadyQueue(server, queueName);
        var pageWidth = (paperWidthMm > 0 ? paperWidthMm : 80) / 25.4 * 96;
        var margin = 3 / 25.4 * 96;
        // A Consolas character is about 0.55 em wide.
        var fontSize = (pageWidth - 2 * margin) / (PrintDocuments.Columns(paperWidthMm) * 0.55);
        var lineHeight = fontSize * 1.2;
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = fontSize,
            LineHeight = lineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            PagePadding = new Thickness(margin),
            PageWidth = pageWidth,
            ColumnWidth = pageWidth
        };
        foreach (var line in lines)
            document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0) });
        var qrSize = qrText.Length > 0 ? pageWidth * 0.6 : 0;
        if (qrSize > 0)
            document.Blocks.Add(new BlockUIContainer(new Image { Source = QrImage(qrText), Width = qrSize, Height = qrSize }) { Margin = new Thickness(0, lineHeight, 0, 0) });
        // Two spare lines leave room for a long name that wraps.
        document.PageHeight = 2 * margin + (lines.Count + 2) * lineHeight + (qrSize > 0 ? qrSize + lineHeight : 0);
        var ticket = queue.UserPrintTicket ?? new PrintTicket();
        ticket.PageMediaSize = new PageMediaSize(document.PageWidth, document.PageHeight);
        for (var copy = 0; copy < copies; copy++)
            new PrintDialog { PrintQueue = queue, PrintTicket = ticket }.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static BitmapImage QrImage(string text)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 8, true));
        image.EndInit();
        image.Freeze();
        return image;
    }
}
