// Stands in for the RennoDex API's fiscal operations: one per sale recorded without a receipt, and their confirm action (POST fiscal) once the till has fiscalized the sale.
using System.Text.Json;
using RennoDex.Stubs.Model;
using static RennoDex.Stubs.KostKassaArea;

namespace RennoDex.Stubs;

public static class FiscalOperationsArea
{
    /// <summary>Call under the venue's lock: gives the operation's sale the receipt Kost Kassa issued for its external id.</summary>
    public static IResult Confirm(DemoVenue venue, JsonElement body)
    {
        var index = venue.FiscalOperations.FindIndex(item => item.OperationId == Text(body, "operationId"));
        if (index < 0) return Stub.Error("fiscal_operation_not_found", 404);
        var operation = venue.FiscalOperations[index];
        var saleIndex = venue.Sales.FindIndex(sale => sale.Id == operation.SourceId);
        var (sale, fiscal) = (venue.Sales[saleIndex], body.GetProperty("fiscal"));
        var (status, sign, url) = (Text(fiscal, "status"), Text(fiscal, "fiscalSign"), Text(fiscal, "fiscalUrl"));
        if (Text(fiscal, "externalId") != operation.OperationId) return Stub.Error("fiscal_external_id_mismatch");
        if (fiscal.GetProperty("amountTiyn").GetInt64() != sale.TotalTiyn) return Stub.Error("fiscal_amount_mismatch");
        if (status is not ("fiscalized" or "fiscalized_offline") || Text(fiscal, "receiptId") == "" || sign == "")
            return Stub.Error("fiscal_confirmation_invalid");
        var mappings = fiscal.GetProperty("lineMappings").EnumerateArray().ToList();
        var offline = fiscal.GetProperty("isOffline").GetBoolean();
        venue.Sales[saleIndex] = sale with
        {
            FiscalStatus = status,
            Fiscal = new FiscalReceiptData(status, Text(fiscal, "receiptId"), sign, url, Text(fiscal, "qrData"), offline),
            Lines = [.. sale.Lines.Select(line => mappings.FirstOrDefault(item => item.GetProperty("lineIndex").GetInt32() == line.Index) is { ValueKind: JsonValueKind.Object } mapping
                ? line with { PostingPartId = mapping.GetProperty("postingPartId").GetInt64(), FiscalQuantityMilli = mapping.GetProperty("fiscalQuantityMilli").GetInt64() } : line)]
        };
        venue.FiscalOperations[index] = operation with { Status = status, FiscalSign = sign, FiscalUrl = url, IsOffline = offline, ErrorCode = "", AttemptCount = operation.AttemptCount + 1 };
        return Results.Json(new { ok = true });
    }
}
