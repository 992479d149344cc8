namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// Workstation settings kept in settings.json by LocalStore. A null KitchenPrinter means the
/// receipt printer also prints kitchen tickets.
/// </summary>
public sealed record AppSettings
{
    public string ServerUrl { get; init; } = "";
    public string Email { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string RegisterId { get; init; } = "";
    public string? ReceiptPrinter { get; init; }
    public string? KitchenPrinter { get; init; }
    public bool AutoPrintKitchenTicket { get; init; } = true;
    public bool PrintAgentEnabled { get; init; }
    public Domain.KaspiPosSettings KaspiPos { get; init; } = new();
}
