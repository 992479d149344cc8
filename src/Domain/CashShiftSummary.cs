/*
 * Turns a cash shift report in JSON into a record of decimal totals and a check count.
 * FromResponse uses a nested "summary" object if there is one, otherwise a nested "report" object,
 * otherwise the response itself. Each field is read from a named key, and if that key is absent it
 * falls back to a "…Tiyn" key divided by 100. Payment amounts are looked up first in a nested
 * "payments" object. Input that is missing, not an object or cannot be parsed gives zeros instead
 * of throwing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RennoDex.Windows.Domain;

public sealed record CashShiftSummary(
    decimal NetSales,
    int Checks,
    decimal Refunds,
    decimal Cash,
    decimal BankCard,
    decimal MobilePayment,
    decimal KaspiQr,
    decimal KaspiPos,
    decimal CashIn,
    decimal CashOut,
    decimal ExpectedCash)
{
    public static CashShiftSummary Empty { get; } = new(
        NetSales: 0m,
        Checks: 0,
        Refunds: 0m,
        Cash: 0m,
        BankCard: 0m,
        MobilePayment: 0m,
        KaspiQr: 0m,
        KaspiPos: 0m,
        CashIn: 0m,
        CashOut: 0m,
        ExpectedCash: 0m);

    /// <summary>
    /// These derived totals are marked JsonIgnore so they are left out of serialized output and
    /// only the stored fields round-trip.
    /// </summary>
    [JsonIgnore]
    public decimal Card => BankCard + KaspiPos;

    [JsonIgnore]
    public decimal Kaspi => MobilePayment + KaspiQr;

    public static CashShiftSummary FromResponse(JsonElement response)
    {
        var source = response;
        if (response.ValueKind == JsonValueKind.Object &&
            response.TryGetProperty("summary", out var summary) &&
            summary.ValueKind == JsonValueKind.Object)
        {
            source = summary;
        }
        else if (response.ValueKind == JsonValueKind.Object &&
                 response.TryGetProperty("report", out var report) &&
                 report.ValueKind == JsonValueKind.Object)
        {
            source = report;
        }

        // This catches an array, string or undefined response, for which there is nothing to read.
        if (source.ValueKind != JsonValueKind.Object)
        {
            return Empty;
        }

        // Example: with no "refunds" key and "returnsTiyn": 1250, refunds is 12.50.
        var refunds = Money(source, "refunds", Money(source, "returnsTiyn") / 100m);
        // Example: with "salesTiyn" 10000 and "returnsTiyn" 1250, the fallback net sales is 87.50.
        var netSales = Money(source, "netSales", (Money(source, "salesTiyn") - Money(source, "returnsTiyn")) / 100m);
        // A default JsonElement has kind Undefined, so without a payments object every payments
        // lookup returns its fallback.
        var payments = source.TryGetProperty("payments", out var paymentsElement) && paymentsElement.ValueKind == JsonValueKind.Object
            ? paymentsElement
            : default;

        return new CashShiftSummary(
            NetSales: netSales,
            Checks: Integer(source, "checks", Integer(source, "salesCount")),
            Refunds: refunds,
            Cash: Money(payments, "cash", Money(source, "cashTiyn") / 100m),
            BankCard: Money(payments, "bankCard", Money(payments, "card", Money(source, "bankCardTiyn", Money(source, "cardTiyn")) / 100m)),
            MobilePayment: Money(payments, "mobilePayment", Money(payments, "kaspi", Money(source, "mobilePaymentTiyn", Money(source, "mobileTiyn")) / 100m)),
            KaspiQr: Money(payments, "kaspiQr", Money(source, "kaspiQrTiyn") / 100m),
            KaspiPos: Money(payments, "kaspiPos", Money(source, "kaspiPosTiyn") / 100m),
            CashIn: Money(source, "cashIn", Money(source, "cashInTiyn") / 100m),
            CashOut: Money(source, "cashOut", Money(source, "cashOutTiyn") / 100m),
            ExpectedCash: Money(source, "expectedCash", Money(source, "expectedCashTiyn") / 100m));
    }

    private static decimal Money(JsonElement element, string name, decimal fallback = 0m)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return fallback;
        }

        // A number too large for decimal fails here and then also fails the string check below, so
        // it returns the fallback.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
        {
            return number;
        }

        // Invariant culture means "1,234.50" is read as 1234.50.
        return value.ValueKind == JsonValueKind.String &&
               decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number)
            ? number
            : fallback;
    }

    private static int Integer(JsonElement element, string name, int fallback = 0)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return fallback;
        }

        // Unlike Money, a string or fractional value falls back here.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : fallback;
    }
}
