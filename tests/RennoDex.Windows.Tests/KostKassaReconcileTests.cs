using System.Net;
using System.Text;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.Tests;

public class KostKassaReconcileTests
{
    const string Fiscal = """{"result":{"receiptId":"42","fiscal":{"is_fiscal":true,"sign":"SIGN1"}}}""";
    const string NonFiscal = """{"result":{"receiptId":"42","fiscal":{"is_fiscal":false}}}""";
    const string StatusFiscal = """{"result":{"status":"fiscalized","receiptId":"42","fiscal":{"sign":"SIGN1"}}}""";
    const string StatusPending = """{"result":{"status":"pending"}}""";
    const string StatusFiscalWithoutSign = """{"result":{"status":"fiscalized"}}""";

    sealed class FakeKostKassa(string? create, string status) : HttpMessageHandler
    {
        public List<string> Calls { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls.Add(request.RequestUri!.PathAndQuery);
            // A null create answer makes createReceipt fail as a reset connection. Every other
            // path gets the status body.
            var body = request.RequestUri.AbsolutePath.EndsWith("/createReceipt") ? create ?? throw new HttpRequestException("connection reset") : status;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Theory]
    [InlineData(Fiscal, StatusPending, false, "fiscalized")]
    [InlineData(null, StatusFiscal, false, "fiscalized")]
    [InlineData(null, StatusPending, false, "uncertain")]
    [InlineData(NonFiscal, StatusFiscalWithoutSign, true, "uncertain")]
    [InlineData(NonFiscal, StatusPending, true, "non_fiscal")]
    [InlineData(NonFiscal, StatusPending, false, "refused")]
    public async Task CreateReceiptReconcilesByExternalId(string? create, string status, bool allowNonFiscal, string expected)
    {
        var handler = new FakeKostKassa(create, status);
        using var client = new KostKassaV1Client(new(BaseUrl: "https://kost.test", CashboxId: "1", Token: "secret", Enabled: true, AllowNonFiscal: allowNonFiscal), handler);
        var externalId = Guid.NewGuid().ToString();
        var receipt = () => client.CreateReceiptAsync(externalId, [new OrderLine { Id = "l1", ProductId = "p1", ProductName = "Латте", UnitPriceTiyn = 120000 }], 120000, 120000, "cash");

        // An uncertain outcome and a refusal both throw. Only OutcomeUncertain tells them apart.
        if (expected is "uncertain" or "refused")
            Assert.Equal(expected == "uncertain", (await Assert.ThrowsAsync<KostKassaException>(receipt)).OutcomeUncertain);
        else
        {
            var confirmation = await receipt();
            Assert.Equal((expected, "42", externalId), (confirmation.Status, confirmation.ReceiptId, confirmation.ExternalId));
            if (expected == "fiscalized") Assert.Equal("SIGN1", confirmation.FiscalSign);
        }
        var lookups = handler.Calls.Where(call => call.Contains("/getReceiptStatus?")).ToList();
        // Only a direct fiscal answer from createReceipt skips the status lookup. Every other case
        // looks the receipt up once, by its externalId.
        Assert.Equal(create == Fiscal ? 0 : 1, lookups.Count);
        Assert.All(lookups, call => Assert.Contains("externalId=" + externalId, call));
    }
}
