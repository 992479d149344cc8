/*
 * Immutable records for point-of-sale halls, tables and staff, plus the user list returned
 * alongside registers and the session that a login response wraps.
 */
namespace RennoDex.Windows.Domain;

public sealed record Hall(string Id, string LocationId, string Name, int SortOrder = 0);
/// <summary>
/// OrderType falls back to "dine_in" when not given; Status stays a free string.
/// </summary>
public sealed record DiningTable(string Id, string LocationId, string HallId, string Name, int Seats, string Status, string OrderType = "dine_in");
public sealed record PosUser(string Id, string Name, string Initials, string Role);
public sealed record PosUsersResponse(IReadOnlyList<PosUser> Users, IReadOnlyList<CashRegister> Registers);
/// <summary>
/// SessionToken is optional and defaults to empty.
/// </summary>
public sealed record PosSession(string Id, string Name, string Initials, string Role, string RegisterId, string RegisterName, IReadOnlyList<string> Permissions, string SessionToken = "");
public sealed record PosLoginResponse(PosSession User);
