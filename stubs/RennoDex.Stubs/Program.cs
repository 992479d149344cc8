// Starts the stand-ins on fixed local ports for trying the app by hand.
using System.Security.Cryptography.X509Certificates;
using RennoDex.Stubs;

// The HTTPS stand-ins' certificate is trusted in the current user's root store, as the tests do (Windows asks to confirm).
using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
{
    root.Open(OpenFlags.ReadWrite);
    root.Add(X509CertificateLoader.LoadCertificate(StubServer.Certificate.RawData));
}
await using var server = await StubServer.StartAsync(5080, httpsPort: 5443);
Console.WriteLine($"RennoDex API stand-in: {server.ApiBaseUrl}");
Console.WriteLine($"Kost Kassa, Kaspi Smart POS and update stand-ins (HTTPS, self-signed for 127.0.0.1): {server.HttpsBaseUrl}");
Console.WriteLine($"Sign in as {DemoVenue.Email} / {DemoVenue.Password}. Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
