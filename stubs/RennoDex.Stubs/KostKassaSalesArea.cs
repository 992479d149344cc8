// Stands in for Kost Kassa V1's sale receipts: createReceipt (keyed by externalId) and getReceiptStatus.
using System.Text.Json;

namespace RennoDex.Stubs;

/// <summary>A receipt the cashbox issued; PostingParts has one id per receipt line.</summary>
public sealed record KostKassaReceipt(string ExternalId, long ReceiptId, bool IsFiscal, string FiscalSign, IReadOnlyList<long> PostingParts);

public sealed partial class DemoVenue
{
    public Dictionary<string, KostKassaReceipt> KostKassaReceipts { get; } = [];
    /// <summary>When set, the cashbox issues receipts without a fiscal sign.</summary>
    public bool KostKassaNonFiscal { get; set; }
    long _kostKassaIds = 1000;
    public long NextKostKassaId() => ++_kostKassaIds;
}

public sealed class KostKassaSalesArea : IHttpsStubArea
{
    public void Map(IEndpointRouteBuilder root, DemoVenue venue)
    {
        KostKassaArea.Method(root, venue, "createReceipt", (kassa, body) =>
        {
            var externalId = KostKassaArea.Text(body, "externalId");
            if (!Guid.TryParse(externalId, out _)) return KostKassaArea.Errors(400, "Некорректный externalId");
            // A repeated externalId gets the receipt already issued, never a second one.
            if (venue.KostKassaReceipts.TryGetValue(externalId, out var existing)) return KostKassaArea.Result(Body(existing));
            var items = body.GetProperty("items").EnumerateArray().ToList();
            var total = items.Sum(item => item.GetProperty("quantity").GetDecimal() * item.GetProperty("price").GetDecimal())
                + (body.TryGetProperty("discount", out var discount) ? discount.GetDecimal() : 0m);
            if (items.Count == 0 || total != body.GetProperty("payments").EnumerateArray().Sum(payment => payment.GetProperty("sum").GetDecimal()))
                return KostKassaArea.Errors(400, "Сумма оплат не совпадает с суммой чека");
            var receipt = new KostKassaReceipt(externalId, venue.NextKostKassaId(), !venue.KostKassaNonFiscal,
                venue.KostKassaNonFiscal ? "" : Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString(),
                [.. items.Select(_ => venue.NextKostKassaId())]);
            venue.KostKassaReceipts[externalId] = receipt;
            return KostKassaArea.Result(Body(receipt));
        });
        root.MapGet("api/v1/getReceiptStatus", (string? token, string? externalId) =>
        {
            lock (venue.Gate)
            {
                if (token != venue.KostKassa.Token) return KostKassaArea.Errors(401, "Неверный токен");
                return externalId is not null && venue.KostKassaReceipts.TryGetValue(externalId, out var receipt)
                    ? KostKassaArea.Result(Body(receipt)) : KostKassaArea.Errors(404, "Чек не найден");
            }
        });
    }

    static object Body(KostKassaReceipt receipt) => new
    {
        status = receipt.IsFiscal ? "fiscalized" : "non_fiscal",
        receiptId = receipt.ReceiptId.ToString(),
        fiscal = new
        {
            is_fiscal = receipt.IsFiscal, is_offline = false, sign = receipt.FiscalSign,
            url_check = receipt.IsFiscal ? $"https://ofd.example/check?sign={receipt.FiscalSign}" : "", qr = receipt.IsFiscal ? receipt.FiscalSign : ""
        },
        postingParts = receipt.PostingParts.Select(id => new { postingPartId = id })
    };
}
