/*
 * Immutable records pairing line indexes with posting parts and quantities.
 */
namespace RennoDex.Windows.Domain;

public sealed record FiscalLineMapping(int LineIndex, long PostingPartId, long FiscalQuantityMilli);

public sealed record KostFiscalReturnItem(int LineIndex, long PostingPartId, decimal Count);
