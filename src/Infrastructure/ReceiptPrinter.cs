using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

public sealed class ReceiptPrinter
{
    public IReadOnlyList<string> InstalledPrinters() => throw new NotImplementedException("Issue 12: Printing");

    public string ValidatePrinter(string? name) => throw new NotImplementedException("Issue 12: Printing");

    public void PrintKitchenJob(PrintAgentJob job) => throw new NotImplementedException("Issue 12: Printing");
}
