// Stands in for Kost Kassa V1's returnReceipt: returns a fiscal receipt whole, or its items by posting_id and quantity.
using static RennoDex.Stubs.KostKassaArea;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>Receipt ids returned whole.</summary>
    public HashSet<long> KostKassaReturnedReceipts { get; } = [];
}

public sealed class KostKassaReturnsArea : IHttpsStubArea
{
    public void Map(IEndpointRouteBuilder root, DemoVenue venue) =>
        Method(root, venue, "returnReceipt", (kassa, body) =>
        {
            var receipt = venue.KostKassaReceipts.Values.FirstOrDefault(item => item.IsFiscal && item.FiscalSign == Text(body, "fiscal_sign")
                && (!body.TryGetProperty("receipt_id", out var id) || id.GetInt64() == item.ReceiptId));
            if (receipt is null) return Errors(404, "Исходный чек не найден");
            if (venue.KostKassaReturnedReceipts.Contains(receipt.ReceiptId)) return Errors(409, "Чек уже возвращён");
            var items = body.TryGetProperty("items", out var value) ? value.EnumerateArray().ToList() : [];
            if (items.Any(item => !receipt.PostingParts.Contains(item.GetProperty("posting_id").GetInt64()) || item.GetProperty("qty").GetDecimal() <= 0))
                return Errors(400, "Позиция возврата не найдена в исходном чеке");
            if (items.DistinctBy(item => item.GetProperty("posting_id").GetInt64()).Count() < items.Count) return Errors(400, "Позиция возврата повторяется");
            if (items.Count == 0) venue.KostKassaReturnedReceipts.Add(receipt.ReceiptId);
            return Result(new { return_receipt = new { receipt_id = venue.NextKostKassaId(), fiscal_sign = Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString() } });
        });
}
