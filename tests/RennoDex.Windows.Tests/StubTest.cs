using System.Security.Cryptography.X509Certificates;
using RennoDex.Stubs;
using RennoDex.Windows.ViewModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RennoDex.Windows.Tests;

/// <summary>Per test: a fresh LocalApplicationData ($XDG_DATA_HOME) and a running RennoDex API stand-in.</summary>
public abstract class StubTest : IAsyncLifetime
{
    readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected string DataDir { get; } = Directory.CreateTempSubdirectory("rennodex-test-").FullName;
    protected StubServer Server { get; private set; } = null!;
    protected DemoVenue Venue => Server.Venue;

    static StubTest()
    {
        // The HTTPS stand-ins' self-signed certificate, trusted as a user would trust it on Windows.
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(X509CertificateLoader.LoadCertificate(StubServer.Certificate.RawData));
    }

    /// <summary>A view model signed in to the stand-in as the login form does it.</summary>
    protected async Task<MainViewModel> SignedInAsync()
    {
        var viewModel = new MainViewModel { ServerAddress = Server.ApiBaseUrl, Email = DemoVenue.Email };
        await viewModel.LoginAsync(DemoVenue.Password);
        return viewModel;
    }

    public virtual async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        Server = await StubServer.StartAsync();
    }

    public virtual async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(DataDir, true);
    }
}
