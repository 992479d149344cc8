// Stands in for the update server (HTTPS): the Windows client's manifest and its installer file.
using System.Security.Cryptography;

namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    public string UpdateVersion { get; set; } = "1.0.0";
    public byte[] UpdateInstaller { get; set; } = "RennoDex installer"u8.ToArray();
    /// <summary>The hash the manifest publishes; null publishes the installer's own SHA-256.</summary>
    public string? UpdateSha256 { get; set; }
}

public sealed class UpdatesArea : IHttpsStubArea
{
    public void Map(IEndpointRouteBuilder root, DemoVenue venue)
    {
        root.MapGet("updates/windows/manifest.json", () =>
        {
            lock (venue.Gate)
                return Results.Json(new
                {
                    version = venue.UpdateVersion,
                    url = $"{venue.HttpsBaseUrl}updates/windows/RennoDex-{venue.UpdateVersion}.exe",
                    sha256 = venue.UpdateSha256 ?? Convert.ToHexString(SHA256.HashData(venue.UpdateInstaller))
                });
        });
        root.MapGet("updates/windows/{file}", (string file) =>
        {
            lock (venue.Gate)
                return file == $"RennoDex-{venue.UpdateVersion}.exe"
                    ? Results.Bytes(venue.UpdateInstaller, "application/octet-stream") : Results.NotFound();
        });
    }
}
