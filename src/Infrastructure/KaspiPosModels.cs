namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// A payment or refund process as the terminal reports it; ChequeInfo is set once it succeeds.
/// </summary>
public sealed record KaspiProcessResult(string ProcessId, string Status, string SubStatus, string Message, string TransactionId, Domain.KaspiChequeInfo? ChequeInfo);

/// <summary>
/// Tokens the terminal issues to a registered cash desk; ExpirationDate is in Unix milliseconds.
/// </summary>
public sealed record KaspiPosCredentials(string AccessToken, string RefreshToken, long ExpirationDate = 0);

public sealed record KaspiDeviceInfo(string TerminalId);
