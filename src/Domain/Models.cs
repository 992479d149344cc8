/*
 * Holds plain data records for a user profile, locations and cash registers. Profile maps its raw
 * Mode string onto the AppMode enum and a Russian display title, and both derived properties are
 * left out of JSON.
 */
namespace RennoDex.Windows.Domain;

public enum AppMode { Waiter, Cashier, Director, Administrator }

public sealed record Profile(string Id, string Email, string DisplayName, string RoleName, string Mode, IReadOnlyList<string> Permissions, bool IsOwner)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public AppMode AppMode => Mode switch { "director" => AppMode.Director, "administrator" => AppMode.Administrator, "cashier" => AppMode.Cashier, _ => AppMode.Waiter };
    [System.Text.Json.Serialization.JsonIgnore]
    public string ModeTitle => AppMode switch { AppMode.Director => "Директор", AppMode.Administrator => "Администратор", AppMode.Cashier => "Кассир", _ => "Официант" };
}

public sealed record Location(string Id, string Name, string Code = "");
public sealed record CashRegister(string Id, string LocationId, string Name, string Code = "", string? WarehouseId = null);
