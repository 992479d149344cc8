namespace RennoDex.Windows.ViewModels;

/// <summary>
/// A modifier sent with an order line, with the stock identities the server writes off.
/// </summary>
public sealed record ServiceLine(Guid ModifierOptionId, string Station, string StockGroupIdentity, string ConsumableIdentity, string Unit, int Quantity);
