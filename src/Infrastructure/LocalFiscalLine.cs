/*
 * Immutable record holding one receipt line for a local fiscal receipt.
 */
namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// Modifiers defaults to null, not an empty list, when omitted.
/// </summary>
public sealed record LocalFiscalLine(
    string ProductId,
    string ProductName,
    string Unit,
    int QuantityMilli,
    long UnitPriceTiyn,
    IReadOnlyList<string>? Modifiers = null);
