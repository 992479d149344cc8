/*
 * Keeps a local JSON journal of dining orders, queued sync commands and kitchen print jobs, so
 * that a point of sale can keep taking orders without the server. SetSnapshot loads the menu,
 * tables, modifier groups and print routes. Apply checks each request against that snapshot,
 * updates the order, appends a pending command and adds print jobs. MarkCommand, MarkPrint and the
 * two Retry methods record outcomes or return items to pending. Every change goes through Save
 * under one lock, and the in-memory state is replaced only after the file swap succeeds.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RennoDex.Windows.Infrastructure;

public sealed class OfflineDiningStore
{
    private readonly string _path;
    private OfflineState _state;
    private readonly object _gate = new();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The same options are used
    /// for the file, for Clone and for request hashing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public OfflineDiningStore(string path)
    {
        _path = path;
        // With no file, the store starts empty at revision 0. A file whose content deserializes to
        // null is rejected.
        _state = File.Exists(path)
            ? JsonSerializer.Deserialize<OfflineState>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("Журнал локальных заказов повреждён")
            : new OfflineState(null, [], [], [], 0);
        // Jobs still marked printing at startup were cut off mid-print. They become unknown rather
        // than pending, because a ticket may already exist. Only unknown jobs can be retried
        // through RetryPrint.
        if (_state.Prints.Any(p => p.State == "printing"))
            Save(_state with
            {
                Prints = _state.Prints.Select(p =>
                    p.State == "printing" ? p with { State = "unknown", Error = "Печать прервана перезапуском. Проверьте бумажный талон перед повтором." } : p).ToArray()
            });
    }
    public void Suspend()
    {
        // Setting ExpiresAt to 0 makes Apply reject new work until a fresh snapshot arrives.
        // Duplicate replays still succeed because Apply checks for them before expiry.
        lock (_gate) if (_state.Snapshot != null) Save(_state with { Snapshot = _state.Snapshot with { ExpiresAt = 0 } });
    }
    /// <summary>
    /// The JSON round-trip gives callers a deep copy, so they cannot change the arrays held in
    /// _state.
    /// </summary>
    public OfflineState Read() { lock (_gate) return Clone(_state); }
    public void SetSnapshot(OfflineSnapshot snapshot)
    {
        lock (_gate)
        {
            // A snapshot for another agent or location is refused while one is loaded.
            if (_state.Snapshot != null && (_state.Snapshot.AgentId != snapshot.AgentId || _state.Snapshot.LocationId != snapshot.LocationId))
                throw new InvalidOperationException("Другой агент или точка: сначала завершите перенос локального журнала");

            // An order with any unsynced command keeps its local copy. Every other order is taken
            // from the snapshot, and unprotected local orders missing from it are dropped.
            var protectedIds = _state.Commands.Where(c => c.State != "synced").Select(c => c.Command.OrderId).ToHashSet();
            var orders = snapshot.Orders.Where(o => !protectedIds.Contains(o.Id))
            .Concat(_state.Orders.Where(o => protectedIds.Contains(o.Id))).ToArray();
            // Revision rises only when the serialized order list changes, so an identical refresh
            // does not invalidate clients holding the current revision.
            Save(_state with { Snapshot = snapshot, Orders = orders, Revision = _state.Revision + (JsonSerializer.Serialize(orders, Json) == JsonSerializer.Serialize(_state.Orders, Json) ? 0 : 1) });
        }
    }
    public OfflineOrder Apply(OfflineRequest request)
    {
        lock (_gate)
        {
            // The GUID check also ensures OperationId is long enough for the [..8] slice used in
            // new order numbers.
            if (!Guid.TryParse(request.OperationId, out _) || request.Kind is not ("create" or "add" or "ready" or "cancel"))
                throw new InvalidOperationException("Недопустимая операция");
            // When both delivery fields are empty, the hash covers only the listed fields.
            // Otherwise it covers the whole request. A repeat with the same OperationId must
            // produce the same hash.
            var hash = Convert.ToHexString(SHA256.HashData(string.IsNullOrEmpty(request.DeliveryAddress) && string.IsNullOrEmpty(request.DeliveryContact)
                ? JsonSerializer.SerializeToUtf8Bytes(new { request.OperationId, request.Kind, request.OrderId, request.Revision, request.TableId, request.Guests, request.Items, request.Operator, request.Comment, request.Reason }, Json)
                : JsonSerializer.SerializeToUtf8Bytes(request, Json)));
            var duplicate = _state.Commands.FirstOrDefault(c => c.Command.OperationId == request.OperationId);
            if (duplicate != null)
            {
                if (duplicate.RequestHash != hash) throw new InvalidOperationException("Ключ операции уже использован для другого запроса");
                // A replay returns the current local order. If the snapshot has since replaced it,
                // a placeholder with synced status is returned. No new command is added.
                return _state.Orders.FirstOrDefault(o => o.Id == duplicate.Command.OrderId) ?? new(duplicate.Command.OrderId, "Синхронизирован", duplicate.Command.TableId, duplicate.Command.HallId, "synced", duplicate.Command.Guests, 0, [], "", "Локальный сервер", 0, "dine_in", "", "");
            }
            if (_state.Snapshot is not { } snapshot) throw new InvalidOperationException("Сначала подключите агент к серверу для загрузки меню и зала");
            if (snapshot.ExpiresAt < Now()) throw new InvalidOperationException("Локальная копия старше 48 часов. Восстановите связь с сервером");
            if (_state.Commands.Count >= 100_000) throw new InvalidOperationException("Журнал заполнен. Требуется обслуживание сервера");
            // This is optimistic concurrency: the request must carry the current Revision, and
            // each successful Apply adds 1 to it.
            if (request.Revision != _state.Revision) throw new InvalidOperationException("План изменился на другом устройстве. Обновите данные и повторите действие");

            var order = _state.Orders.FirstOrDefault(o => o.Id == request.OrderId);
            if (request.Kind == "create")
            {
                var table = snapshot.Tables.FirstOrDefault(t => t.Id == request.TableId) ?? throw new InvalidOperationException("Выберите стол этой точки");
                // Only dine_in tables are exclusive. Delivery and takeaway tables can hold many
                // open orders.
                if (table.OrderType == "dine_in" && _state.Orders.Any(o => o.TableId == table.Id && o.Status is not ("cancelled" or "paid")))
                    throw new InvalidOperationException("Стол уже занят");
                if (request.Guests is < 1 or > 100) throw new InvalidOperationException("Укажите от 1 до 100 гостей");
                if (table.OrderType == "delivery")
                {
                    if (string.IsNullOrWhiteSpace(request.DeliveryAddress) || string.IsNullOrWhiteSpace(request.DeliveryContact))
                        throw new InvalidOperationException("Укажите адрес и контакт для доставки");
                }
                // The id joins the agent id and the operation id. The number uses the first 8
                // characters of the operation id.
                order = new OfflineOrder("offline:" + snapshot.AgentId + ":" + request.OperationId, "Л-" + request.OperationId[..8], table.Id, table.HallId, "draft", request.Guests, 0, [], request.Comment, "Локальный сервер", 0, table.OrderType, Limit(request.DeliveryAddress, 1000), Limit(request.DeliveryContact, 200));
            }
            if (order is null || order.Status is not ("draft" or "submitted" or "ready"))
                throw new InvalidOperationException("Заказ недоступен для изменения");
            if (_state.Commands.Any(c => c.Command.OrderId == order.Id && c.State == "conflict"))
                throw new InvalidOperationException("Сначала разрешите конфликт синхронизации этого заказа");
            // Ready and cancel add no lines. Create and add must carry 1 to 100 items.
            var lines = request.Kind is "create" or "add" ? Normalize(snapshot, request.Items) : [];
            if (request.Kind == "ready" && order.Status != "submitted") throw new InvalidOperationException("На кухне нет отправленного заказа");
            if (request.Kind == "cancel" && string.IsNullOrWhiteSpace(request.Reason)) throw new InvalidOperationException("Укажите причину отмены");
            // Records the operation id of the latest unsynced command for this order, or an empty
            // string if there is none.
            var previous = _state.Commands.LastOrDefault(c => c.Command.OrderId == order.Id && c.State != "synced")?.Command.OperationId ?? "";
            var cmd = new OfflineCommand(request.OperationId, request.Kind, order.Id, order.TableId, order.HallId, order.Guests, lines, order.Version, previous, Limit(request.Operator, 120), Limit(request.Comment, 1000), Limit(request.Reason, 500), Now(), order.OrderType, order.DeliveryAddress, order.DeliveryContact);
            var newLines = order.Lines.Concat(lines).ToArray();
            // Create and add both leave the order submitted. A cancelled order keeps its lines and
            // total.
            var changed = order with { Lines = newLines, Status = request.Kind == "cancel" ? "cancelled" : request.Kind == "ready" ? "ready" : "submitted", TotalTiyn = newLines.Sum(l => l.LineTotalTiyn) };
            // Cancel prints every existing line, create and add print only the new lines, and
            // ready prints nothing.
            var changedLines = request.Kind == "cancel" ? order.Lines : lines;
            var createdPrints = request.Kind == "ready" ? [] : BuildPrintJobs(snapshot, changed, cmd, changedLines);
            // The order is removed and appended, so it moves to the end of the list.
            Save(_state with { Orders = _state.Orders.Where(o => o.Id != order.Id).Append(changed).ToArray(), Commands = _state.Commands.Append(new OfflineEnvelope(cmd, hash, "pending", "")).ToArray(), Prints = _state.Prints.Concat(createdPrints).ToArray(), Revision = _state.Revision + 1 });
            return changed;
        }
    }
    public void MarkCommand(string operationId, string state, string error = "", long? version = null)
    {
        lock (_gate)
        {
            // First throws for an unknown operation id. Version is written to the order only when
            // supplied.
            var id = _state.Commands.First(c => c.Command.OperationId == operationId).Command.OrderId;
            Save(_state with { Commands = _state.Commands.Select(c => c.Command.OperationId == operationId ? c with { State = state, Error = error } : c).ToArray(), Orders = _state.Orders.Select(o => o.Id == id && version != null ? o with { Version = version.Value } : o).ToArray() });
        }
    }
    /// <summary>
    /// An unknown id matches nothing, but the file is still rewritten.
    /// </summary>
    public void MarkPrint(string id, string state, string error = "") { lock (_gate) Save(_state with { Prints = _state.Prints.Select(p => p.Job.Id == id ? p with { State = state, Error = error } : p).ToArray() }); }
    /// <summary>
    /// The inner MarkPrint call takes the same lock again, which works because C# locks are
    /// re-entrant.
    /// </summary>
    public void RetryPrint(string id) { lock (_gate) { if (!_state.Prints.Any(p => p.Job.Id == id && p.State == "unknown")) throw new InvalidOperationException("Задание не требует проверки"); MarkPrint(id, "pending"); } }
    public void RetrySync(string id) { lock (_gate) { if (!_state.Commands.Any(c => c.Command.OperationId == id && c.State == "conflict")) throw new InvalidOperationException("Операция не требует проверки"); MarkCommand(id, "pending"); } }
    private static PrintAgentLine[] Normalize(OfflineSnapshot snapshot, IReadOnlyList<OfflineItem> items)
    {
        if (items == null || items.Count is < 1 or > 100) throw new InvalidOperationException("Добавьте от 1 до 100 позиций");
        return items.Select(item =>
        {
            // Stop-listed products count as unavailable.
            var product = snapshot.Menu.FirstOrDefault(p => p.Id == item.ProductId && !p.StopListed) ?? throw new InvalidOperationException("Блюдо недоступно в локальном меню");
            // Quantity is in thousandths: 1 to 100000 means 0.001 to 100 units.
            if (item.QuantityMilli is < 1 or > 100_000) throw new InvalidOperationException("Некорректное количество");
            // A group applies if it names the product by id or by name.
            var groups = snapshot.ModifierGroups.Where(g => g.LinkedDishes.Contains(product.Id) || g.LinkedDishes.Contains(product.Name)).ToArray();
            var selected = (item.Modifiers ?? []).Distinct().ToArray();
            if (selected.Length != (item.Modifiers?.Count ?? 0)) throw new InvalidOperationException("Повтор модификатора");
            var options = groups.SelectMany(g => g.Options).Where(o => o.Active).ToArray();
            // A name only needs to match some active option in any linked group. The per-group
            // bounds are checked below.
            if (selected.Any(name => !options.Any(o => o.Name == name))) throw new InvalidOperationException("Неизвестный модификатор");
            foreach (var group in groups)
            {
                var count = selected.Count(name => group.Options.Any(o => o.Active && o.Name == name));
                // The lower bound is Min, raised to 1 for required groups. With Min 0, Required
                // and Max 2, choosing 0 or 3 options fails.
                if (count < Math.Max(group.Min, group.Required ? 1 : 0) || count > group.Max) throw new InvalidOperationException("Проверьте модификаторы: " + group.Name);
            }
            // If several groups share an option name, the first one's surcharge is used. Overflow
            // throws instead of wrapping.
            var unit = checked(product.PriceTiyn + selected.Sum(name => options.First(o => o.Name == name).SurchargeTiyn));
            // The line total rounds half up. For unit 333 and quantity 1500: 333*1500+500 =
            // 500000, and 500000/1000 = 500 tiyn.
            return new PrintAgentLine(Guid.NewGuid().ToString(), product.Id, product.Name, item.QuantityMilli, selected, Limit(item.Comment, 500), 1, product.Workshop, product.Unit, unit, checked(unit * item.QuantityMilli + 500) / 1000);
        }).ToArray();
    }
    /// <summary>
    /// Builds one print job per workshop present in the given lines.
    /// </summary>
    private static OfflinePrint[] BuildPrintJobs(OfflineSnapshot snapshot, OfflineOrder order, OfflineCommand command, IReadOnlyList<PrintAgentLine> lines) =>
        lines.GroupBy(l => l.Workshop).Select(group =>
        {
            // Workshop names match case-insensitively, with a fallback to the route whose workshop
            // is empty. Throwing here aborts Apply before anything is saved.
            var route = snapshot.Routes.FirstOrDefault(r => string.Equals(r.Workshop, group.Key, StringComparison.OrdinalIgnoreCase))
                        ?? snapshot.Routes.FirstOrDefault(r => r.Workshop == "")
                        ?? throw new InvalidOperationException("Нет локального маршрута печати: " + group.Key);
            var table = snapshot.Tables.FirstOrDefault(t => t.Id == order.TableId);
            // If no table is found, the label falls back to the order type, and is empty for other
            // types.
            var payload = new PrintAgentPayload(order.Id, order.Number, order.TableId, table?.Name ?? (order.OrderType == "delivery" ? "Доставка" : order.OrderType == "takeaway" ? "Навынос" : ""), "Локально · " + command.Operator, order.Guests, command.Comment, group.Key,
                command.Kind == "cancel" ? "cancelled" : command.Kind == "create" ? "submitted" : "added", command.Reason, command.CreatedAt, group.ToArray(), null, null, "", null);
            // The job id is built from the operation id, the route id and the first 12 hex
            // characters of the workshop name's SHA-256.
            return new OfflinePrint(new PrintAgentJob("offline-print:" + command.OperationId + ":" + route.Id + ":" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(group.Key)))[..12], "", "ЛОКАЛЬНО · " + order.Number, payload.EventType, 1, payload, route.Printer), "pending", "");
        }).ToArray();
    private void Save(OfflineState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        // The temp file is flushed to disk before it replaces the journal. The previous journal is
        // kept as .bak.
        using (var file = new FileStream(_path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes);
            file.Flush(true);
        }
        if (File.Exists(_path)) File.Replace(_path + ".tmp", _path, _path + ".bak");
        else File.Move(_path + ".tmp", _path);
        // If the write fails, an exception is thrown before this line, so memory stays consistent
        // with the last saved file.
        _state = state;
    }
    private static OfflineState Clone(OfflineState state) => JsonSerializer.Deserialize<OfflineState>(JsonSerializer.SerializeToUtf8Bytes(state, Json), Json)!;
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Null becomes an empty string, and longer text is cut to length characters.
    /// </summary>
    private static string Limit(string value, int length) => (value ?? "")[..Math.Min(value?.Length ?? 0, length)];
}
