/*
 * Defines the receipt domain models: a refund line selection, a sale receipt with amounts in tiyn,
 * fiscal receipt data, and Kaspi Smart POS connection settings. The refund selection holds its
 * quantity in thousandths, limited to what remains refundable on its sale line. The POS settings
 * build an HTTPS base address and check themselves. Display-only properties are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace RennoDex.Windows.Domain;

public sealed class RefundLineSelection
{
    public required SaleReceiptLine Line { get; init; }
    public int QuantityMilli { get; set; }
    public bool Selected { get; set; } = true;

    [JsonIgnore] public string ProductName => Line.ProductName;
    [JsonIgnore] public string RemainingText => Line.RemainingText;
    [JsonIgnore] public decimal Quantity
    {
        get => QuantityMilli / 1000m;
        // Rounds to thousandths, then clamps to 0 through Line.RemainingMilli; for example, 1.2345
        // rounds to 1234 (midpoint goes to even) and becomes 1000 if only 1000 remain.
        set => QuantityMilli = Math.Clamp((int)Math.Round(value * 1000m), 0, Line.RemainingMilli);
    }
}

public sealed record SaleReceipt(
    string Id, string ReceiptNumber, string Status, string ShiftId, string LocationId,
    string RegisterId, string Cashier, string PaymentMethod, long TotalTiyn, long CostTiyn,
    long CompletedAt, string FiscalStatus, IReadOnlyList<SaleReceiptLine> Lines,
    KaspiPaymentConfirmation? TerminalPayment = null, FiscalReceiptData? Fiscal = null,
    long CashTenderedTiyn = 0, long CashChangeTiyn = 0)
{
    /// <summary>
    /// Tiyn are hundredths, so 150050 tiyn shows as 1500.50 in the current culture's number format.
    /// </summary>
    [JsonIgnore] public string TotalText => $"{TotalTiyn / 100m:N2} ₸";
    [JsonIgnore] public string CompletedText => DateTimeOffset.FromUnixTimeMilliseconds(CompletedAt).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// The status pattern and the remaining-quantity check must both hold, so a receipt with every
    /// line fully refunded cannot be refunded again.
    /// </summary>
    [JsonIgnore] public bool CanRefund => Status is "paid" or "fiscalized" or "partially_refunded" && Lines.Any(line => line.RemainingMilli > 0);
}

public sealed record FiscalReceiptData(
    string Status = "", string ReceiptId = "", string FiscalSign = "", string FiscalUrl = "", string QrData = "", bool IsOffline = false);

public sealed record KaspiPosSettings(
    string Host = "", int Port = 8080, string CashDeskName = "RennoDex-Cash-1",
    bool AllowCertificateNameMismatch = false)
{
    [JsonIgnore] public Uri BaseUri
    {
        get
        {
            var host = (Host ?? "").Trim();
            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = host[8..];
            if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Kaspi Smart POS подключается только по HTTPS");
            host = host.TrimEnd('/');
            return new Uri($"https://{host}:{Port}/", UriKind.Absolute);
        }
    }

    public KaspiPosSettings Validate()
    {
        if (string.IsNullOrWhiteSpace(Host)) throw new ArgumentException("Укажите IP-адрес или DNS-имя Kaspi Smart POS");
        if (Port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(Port));
        if (string.IsNullOrWhiteSpace(CashDeskName)) throw new ArgumentException("Укажите имя кассы для регистрации на Kaspi Smart POS");
        _ = BaseUri;
        return this;
    }
}
