/*
 * Holds fiscal receipt data, and every member defaults to empty or false.
 */
namespace RennoDex.Windows.Infrastructure;

public sealed record PrintAgentFiscal(
    string Status = "",
    string ReceiptId = "",
    string FiscalSign = "",
    string FiscalUrl = "",
    string QrData = "",
    bool IsOffline = false);
