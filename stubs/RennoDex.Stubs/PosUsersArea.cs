// Stands in for the RennoDex API's POS staff endpoints: the staff and registers of a location (GET pos-users) and the PIN sign-in (POST pos-users).
namespace RennoDex.Stubs;

public sealed partial class DemoVenue
{
    /// <summary>Wrong PINs in a row per POS user, and until when the user's PIN sign-in is locked.</summary>
    public Dictionary<string, (int Failures, DateTimeOffset LockedUntil)> PinFailures { get; } = [];
}

public sealed class PosUsersArea : IStubArea
{
    public const int PinAttempts = 5;
    public static readonly TimeSpan PinLock = TimeSpan.FromMinutes(5);

    public sealed record PinSignIn(string? UserId, string? LocationId, string? RegisterId, string? Pin);

    public void Map(RouteGroupBuilder api, DemoVenue venue)
    {
        api.MapGet("pos-users", (HttpContext http, string locationId) => venue.SignedIn(http, _ =>
            Results.Json(new { users = venue.PosUsers.ToList(), registers = venue.Registers.Where(register => register.LocationId == locationId).ToList() })));
        api.MapPost("pos-users", (HttpContext http, PinSignIn body) => venue.SignedIn(http, _ =>
        {
            var user = venue.PosUsers.FirstOrDefault(item => item.Id == body.UserId);
            var register = venue.Registers.FirstOrDefault(item => item.Id == body.RegisterId && item.LocationId == body.LocationId);
            if (user is null || register is null) return Stub.Error("not_found", 404);
            var (failures, lockedUntil) = venue.PinFailures.GetValueOrDefault(user.Id);
            if (lockedUntil > DateTimeOffset.UtcNow) return Stub.Error("pin_locked", 423);
            if (body.Pin != user.Pin)
            {
                // The last allowed attempt locks the PIN sign-in for a while and starts the count again.
                if (++failures < PinAttempts)
                {
                    venue.PinFailures[user.Id] = (failures, default);
                    return Stub.Error("invalid_pin", 401);
                }
                venue.PinFailures[user.Id] = (0, DateTimeOffset.UtcNow + PinLock);
                return Stub.Error("pin_locked", 423);
            }
            venue.PinFailures.Remove(user.Id);
            return Results.Json(new
            {
                user = new
                {
                    user.Id, user.Name, user.Initials, user.Role, registerId = register.Id, registerName = register.Name,
                    permissions = Array.Empty<string>(), sessionToken = Guid.NewGuid().ToString("N")
                }
            });
        }));
    }
}
