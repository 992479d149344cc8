/*
 * Print-path tests cover three things. First, a kitchen order printed by PrintAgentWorker polling
 * the server with an agent token. Second, the local fiscal bridge's origin check and connection
 * test. Third, the offline dining journal, whose rules on totals, replays, revisions, tables and
 * modifiers are checked before a worker prints the tickets it holds. Until lets asynchronous work
 * settle by polling a condition rather than sleeping for a fixed time.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using RennoDex.Stubs;
using RennoDex.Windows.Domain;
using RennoDex.Windows.Infrastructure;
using RennoDex.Windows.ViewModels;
using StubServiceOrder = RennoDex.Stubs.Model.ServiceOrder;

namespace RennoDex.Windows.Tests;

public class PrintAgentTests : StubTest
{
    /// <summary>
    /// Checks up to 100 times, 100 ms apart (about ten seconds), then asserts once more, so a
    /// condition never met fails the test instead of hanging it.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task AnOrderSentToTheKitchenIsPrintedByTheAgentAndMarkedPrinted()
    {
        using var viewModel = await SignedInAsync();
        // Registers the agent; keeping its token needs DPAPI, which exists on Windows only.
        await viewModel.SavePrintAgentAsync();
        string token;
        // The agent is registered under the machine name, and its token is read from the venue
        // under the lock.
        lock (Venue.Gate) token = Venue.PrintAgents.Single(agent => agent.Name == Environment.MachineName).Token;
        var latte = viewModel.Menu.Single(product => product.Id == "p-latte");
        // Picks the latte with the first option of its first applicable modifier group, which the
        // ticket later shows as a + line.
        viewModel.AddProduct(latte, [viewModel.ApplicableModifierGroups(latte)[0].Options[0]]);
        viewModel.Table = "t-2";
        await viewModel.SaveOrderAsync(true);

        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // worker's callback when the job arrives.
        var printed = new TaskCompletionSource<PrintAgentJob>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var worker = new PrintAgentWorker(Server.ApiBaseUrl, token, job => { printed.TrySetResult(job); return Task.CompletedTask; }, () => ["Kitchen"], (_, _) => { }, null);
        Assert.True(worker.Start());
        // A second worker with the same token, started while the first one runs, must be refused.
        using (var second = new PrintAgentWorker(Server.ApiBaseUrl, token, _ => Task.CompletedTask, () => ["Kitchen"], (_, _) => { }, null))
            Assert.False(second.Start());

        var ticket = PrintDocuments.Lines(await printed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("ЗАКАЗ № 1", ticket[0].Trim());
        Assert.Contains("Стол: Стол 2   Гостей: 1", ticket);
        Assert.Contains("  + Ваниль", ticket);
        // The job's printed status reaches the server asynchronously, so it is awaited with Until
        // rather than checked at once.
        await Until(() => { lock (Venue.Gate) return Venue.PrintJobs.Single().Status == "printed"; });
    }

    [Fact]
    public async Task FiscalBridgeRefusesAForeignOriginAndReachesKostKassa()
    {
        using var bridge = new LocalFiscalBridge();
        bridge.Start();
        using var http = new HttpClient { BaseAddress = new Uri(LocalFiscalBridge.Prefix) };
        async Task<HttpResponseMessage> HealthFrom(string origin) => await http.SendAsync(new HttpRequestMessage(HttpMethod.Get, "health") { Headers = { { "Origin", origin } } });

        // A foreign Origin gets 403, while the allowed local origin gets the health answer and is
        // echoed in Access-Control-Allow-Origin.
        Assert.Equal(HttpStatusCode.Forbidden, (await HealthFrom("https://evil.example")).StatusCode);
        var health = await HealthFrom("http://localhost:3000");
        Assert.True((await health.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("available").GetBoolean());
        Assert.Equal("http://localhost:3000", health.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var settings = new KostKassaClientSettings(BaseUrl: Venue.HttpsBaseUrl, CashboxId: "1", Token: KostKassaCashbox.DemoToken, Enabled: true);
        // The bridge runs the connection test with these cashbox settings and reports connected.
        var test = await http.PostAsJsonAsync("v1/test", new LocalFiscalTestRequest(settings));
        Assert.Equal("connected", (await test.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());
    }

    [Fact]
    public async Task OfflineJournalKeepsItsRulesAndTheAgentPrintsItsTickets()
    {
        var journal = new OfflineDiningStore(Path.Combine(DataDir, "offline-dining.json"));
        // The snapshot expires 48 hours ahead and has table t-1 free, two products, two print
        // routes and a syrup group on the latte.
        journal.SetSnapshot(new("agent-1", "loc-1", 0, DateTimeOffset.UtcNow.AddHours(48).ToUnixTimeMilliseconds(), [], [], [new("t-1", "loc-1", "hall-1", "Стол 1", 2, "free")], [],
            [new("p-latte", "Латте", "шт", 120000, "Бар"), new("p-plov", "Плов", "порц", 250000, "Горячее")],
            [new("r-bar", "бар", new("pr-bar", "Бар", "Bar", 58, 1)), new("r-all", "", new("pr-kitchen", "Кухня", "Kitchen", 80, 1))],
            [new("mg-syrup", "Сироп", false, 0, 1, ["p-latte"], [new("Ваниль", 20000), new("Карамель", 25000)])]));
        var create = new OfflineRequest(Guid.NewGuid().ToString(), "create", "", 0, "t-1", 2, [new("p-latte", 1000, ["Ваниль"]), new("p-plov", 2000)], "Айгерим");

        // One latte with vanilla is 1200 + 200 = 1400 ₸ and two plovs are 5000 ₸, so the total is
        // 640000 tiyn. Replaying the same operation id returns that same order.
        var order = journal.Apply(create);
        Assert.Equal(640000, order.TotalTiyn);
        Assert.Equal(order, journal.Apply(create));
        string Refusal(OfflineRequest request) => Assert.Throws<InvalidOperationException>(() => journal.Apply(request)).Message;
        // A new operation at revision 0 is refused because the create moved the revision on, and
        // at revision 1 the table is already taken. Two syrups on one latte break the group's
        // rule.
        Assert.StartsWith("План изменился", Refusal(create with { OperationId = Guid.NewGuid().ToString() }));
        Assert.Equal("Стол уже занят", Refusal(create with { OperationId = Guid.NewGuid().ToString(), Revision = 1 }));
        Assert.Equal("Проверьте модификаторы: Сироп", Refusal(new(Guid.NewGuid().ToString(), "add", order.Id, 1, "", 0, [new("p-latte", 1000, ["Ваниль", "Карамель"])])));
        Assert.Equal(["Bar", "Kitchen"], journal.Read().Prints.Select(print => print.Job.Printer.QueueName).Order());

        var printed = new List<string>();
        // The token is unknown to the server, yet Start succeeds, and the worker prints the
        // journal's two tickets, one holding the latte and one the plov.
        using var worker = new PrintAgentWorker(Server.ApiBaseUrl, "no-such-agent", job => { lock (printed) printed.Add(string.Join("|", job.Payload.Lines.Select(line => line.ProductName))); return Task.CompletedTask; }, () => [], (_, _) => { }, journal);
        Assert.True(worker.Start());
        await Until(() => journal.Read().Prints.All(print => print.State == "printed"));
        Assert.Equal(["Латте", "Плов"], printed.Order());
    }
}
