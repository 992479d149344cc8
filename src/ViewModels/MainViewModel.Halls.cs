/*
 * Creates halls and tables at the current location from form fields. Each save checks its fields,
 * then sends one management action through RunAsync, clears the name field and shows a message
 * when that succeeds. ManagementAsync sends the action and then reloads through RefreshCoreAsync,
 * so the new hall or table shows up only after that reload.
 */
namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private string _hallName = "";
    private string _tableHallId = "";
    private string _tableName = "";
    /// <summary>
    /// A new table starts at two seats, and SaveTableAsync refuses any value below one.
    /// </summary>
    private int _tableSeats = 2;

    public string HallName { get => _hallName; set => Set(ref _hallName, value); }
    public string TableHallId { get => _tableHallId; set => Set(ref _tableHallId, value); }
    public string TableName { get => _tableName; set => Set(ref _tableName, value); }
    public int TableSeats { get => _tableSeats; set => Set(ref _tableSeats, value); }

    /// <summary>
    /// Adds a hall to the current location; the lists are reloaded from the bootstrap.
    /// </summary>
    public async Task SaveHallAsync()
    {
        if (string.IsNullOrWhiteSpace(HallName))
        {
            Show("Укажите название зала", true);
            return;
        }
        // The name is trimmed before it is sent, and HallName is cleared only when RunAsync
        // returns true, so a failed save keeps what was typed.
        if (await RunAsync(() => ManagementAsync(new { action = "create_hall", locationId = LocationId, name = HallName.Trim() })))
        {
            HallName = "";
            Show("Зал добавлен");
        }
    }

    /// <summary>
    /// Adds a table to the chosen hall; a table needs a name and at least one seat.
    /// </summary>
    public async Task SaveTableAsync()
    {
        if (string.IsNullOrWhiteSpace(TableHallId))
        {
            Show("Выберите зал", true);
            return;
        }
        if (string.IsNullOrWhiteSpace(TableName))
        {
            Show("Укажите название стола", true);
            return;
        }
        if (TableSeats < 1)
        {
            Show("Количество мест должно быть не меньше 1", true);
            return;
        }
        if (await RunAsync(() => ManagementAsync(new { action = "create_table", locationId = LocationId, hallId = TableHallId, name = TableName.Trim(), seats = TableSeats })))
        {
            TableName = "";
            Show("Стол добавлен");
        }
    }

    private async Task ManagementAsync(object payload)
    {
        await _api.ManagementActionAsync(payload, _lifetime.Token);
        await RefreshCoreAsync();
    }
}
