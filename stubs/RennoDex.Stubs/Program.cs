// Starts the stand-ins on fixed local ports for trying the app by hand.
using RennoDex.Stubs;

await using var server = await StubServer.StartAsync(5080, httpsPort: 5443);
Console.WriteLine($"RennoDex API stand-in: {server.ApiBaseUrl}");
Console.WriteLine($"Kost Kassa, Kaspi Smart POS and update stand-ins (HTTPS, self-signed for 127.0.0.1): {server.HttpsBaseUrl}");
Console.WriteLine($"Sign in as {DemoVenue.Email} / {DemoVenue.Password}. Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
