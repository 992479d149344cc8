namespace RennoDex.Windows.Domain;

/// <summary>
/// Cheque data the terminal returns with a finished operation; TerminalId may be missing.
/// </summary>
public sealed record KaspiChequeInfo(string? Method, string? Rrn, string? OrderNumber, string? TerminalId);

/// <summary>
/// A payment or refund process as the terminal reports it; ChequeInfo is set once it succeeds.
/// </summary>
public sealed record KaspiProcessResult(string ProcessId, string Status, string SubStatus, string Message, string TransactionId, KaspiChequeInfo? ChequeInfo);

/// <summary>
/// Tokens the terminal issues to a registered cash desk; ExpirationDate is in Unix milliseconds.
/// </summary>
public sealed record KaspiPosCredentials(string AccessToken, string RefreshToken, long ExpirationDate = 0);

public sealed record KaspiDeviceInfo(string TerminalId);
