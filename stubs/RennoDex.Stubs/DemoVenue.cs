// Stands in for the RennoDex server's database: one demo venue kept in memory.
using RennoDex.Stubs.Model;

namespace RennoDex.Stubs;

/// <summary>The venue's state; every handler reads and changes it under <see cref="Gate"/>.</summary>
public sealed partial class DemoVenue
{
    public const string Email = "cashier@demo.kz", Password = "demo1234";
    public Lock Gate { get; } = new();
    /// <summary>Where the HTTPS stand-ins answer (Kost Kassa, Kaspi Smart POS, updates); set by the server at start.</summary>
    public string HttpsBaseUrl { get; set; } = "";
    public List<Account> Accounts { get; } = [new(Email, Password, new("u-cashier", Email, "Айгерим Кассир", "Кассир", "cashier", ["pos.sell", "pos.refund", "orders.manage", "cash.shift", "halls.manage"], false))];
    public Dictionary<string, StubSession> Sessions { get; } = [];
    public List<Location> Locations { get; } = [new("loc-1", "Демо-кафе", "DEMO")];
    public List<CashRegister> Registers { get; } = [new("reg-1", "loc-1", "Касса 1", "K1")];
    public List<Hall> Halls { get; } = [new("hall-1", "loc-1", "Основной зал")];
    public List<DiningTable> Tables { get; } = [new("t-1", "loc-1", "hall-1", "Стол 1", 2), new("t-2", "loc-1", "hall-1", "Стол 2", 4), new("t-3", "loc-1", "hall-1", "Стол 3", 6)];
    public List<MenuProduct> Menu { get; } =
    [
        new("p-latte", "LAT", "Латте", "Напитки", "шт", 120000),
        new("p-tea", "TEA", "Чай чёрный", "Напитки", "шт", 60000),
        new("p-plov", "PLV", "Плов", "Горячее", "порц", 250000),
        new("p-salad", "SAL", "Салат Цезарь", "Салаты", "порц", 180000),
        new("p-cake", "CAK", "Чизкейк", "Десерты", "шт", 150000, StopListed: true),
    ];
    public List<ModifierGroup> ModifierGroups { get; } = [new("mg-syrup", "Сироп", false, 0, 1, ["p-latte"], [new("Ваниль", 20000), new("Карамель", 25000)])];
    public decimal DineInServiceChargePercent { get; set; } = 10;
    /// <summary>Taken off the total of an order sent with the discount flag.</summary>
    public decimal DiscountPercent { get; set; } = 10;
    public List<PosUser> PosUsers { get; } = [new("pu-1", "Айгерим Сапарова", "АС", "cashier", "1111"), new("pu-2", "Данияр Ахметов", "ДА", "waiter", "2222"), new("pu-3", "Марат Исаев", "МИ", "administrator", "3333")];
    public List<ServiceOrder> Orders { get; } = [];
    public List<GuestPreorder> GuestPreorders { get; } = [];
    public List<GuestOrderAddition> GuestOrderAdditions { get; } = [];
    public List<SaleReceipt> Sales { get; } = [];
    public List<FiscalOperation> FiscalOperations { get; } = [];

    /// <summary>Call under <see cref="Gate"/>.</summary>
    public Bootstrap Bootstrap(StubSession session) => new(session.Account.Profile, [.. Locations], [.. Registers], [.. Menu], [.. Halls], [.. Tables],
        [.. Orders], [.. GuestPreorders], [.. GuestOrderAdditions], [.. ModifierGroups], [.. Sales], [.. FiscalOperations], DineInServiceChargePercent);
}

/// <summary>One signed-in cookie session.</summary>
public sealed partial class StubSession(string id, Account account)
{
    public string Id { get; } = id;
    public Account Account { get; } = account;
}
