namespace RennoDex.Windows.Domain;

/// <summary>
/// Cheque data the terminal returns with a finished operation; TerminalId may be missing.
/// </summary>
public sealed record KaspiChequeInfo(string? Method, string? Rrn, string? OrderNumber, string? TerminalId);
