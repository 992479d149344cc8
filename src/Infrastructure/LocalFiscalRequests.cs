using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

/// <summary>Local fiscal payload. It intentionally has no server envelope or <c>role</c> property.</summary>
public sealed record LocalFiscalReceiptRequest(
    KostKassaClientSettings Settings,
    string ExternalId,
    long TotalTiyn,
    string PaymentMethod,
    IReadOnlyList<LocalFiscalLine> Lines);

/// <summary>Local fiscal test request. It does not include server <c>role</c>.</summary>
public sealed record LocalFiscalTestRequest(KostKassaClientSettings Settings);
