// Stands in for the RennoDex API's sign-in, bootstrap and health endpoints.
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

/// <summary>
/// Maps sign-in, sign-out, bootstrap and health routes onto the shared DemoVenue. Sign-in matches
/// the trimmed email case-insensitively and stores a new session, all under Gate.
/// </summary>
public sealed class AuthArea : IStubArea
{
    public sealed record Credentials(string? Email, string? Password);

    public void Map(RouteGroupBuilder api, DemoVenue venue)
    {
        api.MapPost("auth/login", (HttpContext http, Credentials body) =>
        {
            lock (venue.Gate)
            {
                var account = venue.Accounts.FirstOrDefault(a => string.Equals(a.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);
                if (account is null) return Stub.Error("invalid_credentials", 401);
                var session = new StubSession(Guid.NewGuid().ToString("N"), account);
                venue.Sessions[session.Id] = session;
                http.Response.Cookies.Append(Stub.SessionCookie, session.Id, new() { HttpOnly = true, Path = "/" });
                return Results.Json(new { ok = true });
            }
        });
        api.MapPost("auth/logout", (HttpContext http) =>
        {
            lock (venue.Gate)
                if (http.Request.Cookies.TryGetValue(Stub.SessionCookie, out var id) && id is not null) venue.Sessions.Remove(id);
            http.Response.Cookies.Delete(Stub.SessionCookie);
            return Results.Json(new { ok = true });
        });
        api.MapGet("mobile/bootstrap", (HttpContext http) => venue.SignedIn(http, session => Results.Json(venue.Bootstrap(session))));
        api.MapGet("health", () => Results.Json(new { status = "ok", database = "ok" }));
    }
}
