/*
 * Wraps one HttpClient that exchanges JSON with the back-office server. Each public method builds
 * a relative path, an optional query string and an optional body, then passes them to SendAsync.
 * SendAsync serializes the body, sends the request, and either throws ApiException with a readable
 * message or deserializes the reply. Cookies the server sets, for example on login, are kept in a
 * container shared by every later request of the same instance. NormalizeBaseUrl fixes the base
 * address once at construction, and ExtractError and ErrorTitle turn failed replies into
 * operator-facing text.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

public sealed class ApiClient : IDisposable
{
    public static string ClientVersion => typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    private readonly HttpClient _http;
    /// <summary>
    /// Bound to the handler in the constructor, so cookies from any response are stored here and
    /// sent back on later requests to the same server.
    /// </summary>
    private readonly CookieContainer _cookies = new();
    /// <summary>
    /// Web defaults write camelCase property names, and reading matches names without regard to
    /// case.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public ApiClient(string baseUrl)
    {
        // DecompressionMethods.All lets the handler decode compressed bodies before SendAsync
        // reads them as text.
        var handler = new HttpClientHandler { CookieContainer = _cookies, AutomaticDecompression = DecompressionMethods.All };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(NormalizeBaseUrl(baseUrl)),
            Timeout = TimeSpan.FromSeconds(30)
        };
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RennoDex-Windows/" + ClientVersion);
    }

    public async Task LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        // The reply is parsed only so that errors surface and is then dropped; any cookie it sets
        // stays in the shared container.
        await SendAsync<JsonElement>(HttpMethod.Post, "auth/login", new { email, password }, cancellationToken);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Sends an empty JSON object as the body; an empty reply still succeeds through the
        // JsonElement fallback in SendAsync.
        await SendAsync<JsonElement>(HttpMethod.Post, "auth/logout", new { }, cancellationToken);
    }

    public Task<Bootstrap> BootstrapAsync(string locationId = "", string registerId = "", CancellationToken cancellationToken = default)
    {
        // Only non-blank identifiers go into the query, each escaped: with both blank the path is
        // plain "mobile/bootstrap", and with only registerId "r 1" it becomes
        // "mobile/bootstrap?registerId=r%201".
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(locationId)) query.Add("locationId=" + Uri.EscapeDataString(locationId));
        if (!string.IsNullOrWhiteSpace(registerId)) query.Add("registerId=" + Uri.EscapeDataString(registerId));
        var path = query.Count == 0 ? "mobile/bootstrap" : "mobile/bootstrap?" + string.Join("&", query);
        return SendAsync<Bootstrap>(HttpMethod.Get, path, cancellationToken: cancellationToken);
    }

    public Task<JsonElement> MobileActionAsync(object body, CancellationToken cancellationToken = default)
    {
        return SendAsync<JsonElement>(HttpMethod.Post, "mobile/actions", body, cancellationToken);
    }

    public Task<JsonElement> ManagementActionAsync(object body, CancellationToken cancellationToken = default)
    {
        return SendAsync<JsonElement>(HttpMethod.Post, "management", body, cancellationToken);
    }

    public Task<GuestPreordersResponse> GuestPreordersAsync(string locationId = "", CancellationToken cancellationToken = default)
    {
        // A blank locationId leaves the query off entirely rather than sending an empty parameter.
        var query = string.IsNullOrWhiteSpace(locationId) ? "" : "?locationId=" + Uri.EscapeDataString(locationId);
        return SendAsync<GuestPreordersResponse>(HttpMethod.Get, "mobile/preorders" + query, cancellationToken: cancellationToken);
    }

    public Task<JsonElement> CashAsync(object body, CancellationToken cancellationToken = default)
    {
        return SendAsync<JsonElement>(HttpMethod.Post, "cash", body, cancellationToken);
    }

    public Task<JsonElement> GetCashAsync(string locationId, string registerId, CancellationToken cancellationToken = default)
    {
        // Both identifiers are always sent, even when empty, which gives
        // "cash?locationId=&registerId=" for blanks.
        return SendAsync<JsonElement>(HttpMethod.Get, "cash?locationId=" + Uri.EscapeDataString(locationId) + "&registerId=" + Uri.EscapeDataString(registerId), cancellationToken: cancellationToken);
    }

    public Task<JsonElement> DashboardAsync(CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Get, "dashboard", cancellationToken: cancellationToken);

    public Task<JsonElement> HealthAsync(CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Get, "health", cancellationToken: cancellationToken);

    public Task<JsonElement> SalesAsync(object body, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "sales", body, cancellationToken);

    public Task<JsonElement> FiscalAsync(object body, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "fiscal", body, cancellationToken);

    public async Task<KostKassaClientSettings> KostKassaSettingsAsync(string registerId, CancellationToken cancellationToken = default)
    {
        // Unwraps the Result field of the envelope; an HTTP failure or a null envelope throws
        // inside SendAsync before this point.
        var envelope = await SendAsync<KostKassaSettingsEnvelope>(
            HttpMethod.Get,
            "fiscal?registerId=" + Uri.EscapeDataString(registerId) + "&client=1",
            cancellationToken: cancellationToken);
        return envelope.Result;
    }

    public Task<JsonElement> ReportsAsync(string report, string locationId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        // Dates travel as Unix milliseconds, so DateTimeOffset.UnixEpoch becomes 0; only the first
        // page of at most 200 rows is requested.
        var path = $"reports?report={Uri.EscapeDataString(report)}&locationId={Uri.EscapeDataString(locationId)}&from={from.ToUnixTimeMilliseconds()}&to={to.ToUnixTimeMilliseconds()}&page=1&pageSize=200";
        return SendAsync<JsonElement>(HttpMethod.Get, path, cancellationToken: cancellationToken);
    }

    public Task<JsonElement> AdminAsync(CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Get, "admin", cancellationToken: cancellationToken);

    public Task<JsonElement> PrintingAsync(CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Get, "printing", cancellationToken: cancellationToken);

    public Task<JsonElement> PrintingActionAsync(object body, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "printing", body, cancellationToken);

    public Task<PosUsersResponse> GetPosUsersAsync(string locationId, string registerId, CancellationToken cancellationToken = default)
    {
        // Both identifiers are always included in the query, escaped, even when empty.
        return SendAsync<PosUsersResponse>(HttpMethod.Get, "pos-users?locationId=" + Uri.EscapeDataString(locationId) + "&registerId=" + Uri.EscapeDataString(registerId), cancellationToken: cancellationToken);
    }

    public Task<PosLoginResponse> PosLoginAsync(string userId, string locationId, string registerId, string pin, CancellationToken cancellationToken = default)
    {
        // The PIN travels in the JSON body, not in the query string.
        return SendAsync<PosLoginResponse>(HttpMethod.Post, "pos-users", new { userId, locationId, registerId, pin }, cancellationToken);
    }

    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken cancellationToken = default)
    {
        // Both the request and the response are disposed when the method returns, after the body
        // has been read into a string.
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            // A null body sends no content, which is how every GET method here calls this.
            request.Content = new StringContent(JsonSerializer.Serialize(body, _json), Encoding.UTF8, "application/json");
        }

        using var response = await _http.SendAsync(request, cancellationToken);
        // The whole body is read before the status check so that a failure can be turned into a
        // message.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = ExtractError(text);
            // Every non-2xx status becomes an ApiException carrying that status and the text
            // ExtractError chooses.
            throw new ApiException((int)response.StatusCode, error);
        }

        // An empty or whitespace reply is accepted only for JsonElement results, which get
        // {"success":true}; for other types it reaches Deserialize, which throws JsonException on
        // empty text.
        if (typeof(T) == typeof(JsonElement) && string.IsNullOrWhiteSpace(text))
        {
            return (T)(object)JsonSerializer.SerializeToElement(new { success = true }, _json);
        }

        var payload = JsonSerializer.Deserialize<T>(text, _json);
        // A JSON literal null yields null only for reference-type results and is reported as a
        // 500; value-type results such as JsonElement never take this branch.
        if (payload == null) throw new ApiException(500, "Сервер вернул пустой ответ");
        return payload;
    }

    public static string NormalizeBaseUrl(string? value)
    {
        // Blank input falls back to the built-in default address; any other input is trimmed
        // first.
        var url = string.IsNullOrWhiteSpace(value) ? "https://rennodex.example/api/v2/" : value.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Некорректный адрес сервера");
        }

        return url.EndsWith('/') ? url : url + "/";
    }

    /// <summary>
    /// Messages are chosen in order: the "message" property as given, then the "error" code through
    /// ErrorTitle, then the raw body. A body that is not JSON, or not an object with string fields, skips
    /// to the raw text.
    /// </summary>
    private static string ExtractError(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.TryGetProperty("message", out var message) && !string.IsNullOrWhiteSpace(message.GetString()))
                return message.GetString()!;
            if (document.RootElement.TryGetProperty("error", out var code) && !string.IsNullOrWhiteSpace(code.GetString()))
                return ErrorTitle(code.GetString()!);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { }

        // A blank body yields a generic failure text; otherwise the raw body is cut to 300
        // characters, so a 1,000-character HTML error page yields its first 300.
        return string.IsNullOrWhiteSpace(text) ? "Не удалось выполнить запрос" : text[..Math.Min(text.Length, 300)];
    }

    private static string ErrorTitle(string code)
    {
        // Known server codes map to fixed Russian messages; any other code is shown with
        // underscores turned into spaces, so "shift_closed" reads "shift closed".
        return code switch
        {
            "invalid_credentials" => "Неверный email или пароль",
            "account_locked" => "Вход временно заблокирован",
            "operation_forbidden" => "Недостаточно прав для операции",
            "order_not_editable" => "Заказ уже нельзя изменять",
            "order_version_conflict" => "Заказ изменён на другом устройстве. Откройте его заново и повторите действие",
            "vip_service_charge_forbidden" => "Для VIP-заказа обслуживание должно быть 0%",
            "order_not_payable" => "Заказ уже нельзя оплатить",
            "stop_list_confirmation_required" => "Позиция находится в стоп-листе; обновите меню и подтвердите её добавление повторно",
            "order_not_awaiting_payment" => "Заказ уже вышел из режима оплаты",
            "table_occupied" => "На выбранном столе уже есть активный заказ",
            "print_route_not_configured" => "Для цеха не настроен принтер; заказ не отправлен на кухню",
            "cancel_reason_required" => "Укажите причину отмены заказа",
            "open_shift_exists" => "На этой кассе уже открыта смена",
            "invalid_pin" => "Неверный PIN",
            "pin_locked" => "Вход по PIN временно заблокирован",
            "register_forbidden" => "Касса недоступна этому сотруднику",
            "pos_access_forbidden" => "Сотруднику запрещён доступ к этой кассе",
            "fiscal_confirmation_required" => "Сначала выполните фискализацию напрямую через Кост Касса",
            "fiscal_confirmation_invalid" => "RennoDex отклонил неполные данные фискального чека",
            "fiscal_external_id_mismatch" => "Идентификатор фискального чека не совпадает с продажей",
            "fiscal_amount_mismatch" => "Сумма фискального чека не совпадает с продажей",
            "fiscalization_required" => "Кост Касса не присвоила обязательный фискальный признак",
            "fiscal_confirmation_expired" => "Результат фискализации устарел; выполните сверку",
            "fiscal_return_confirmation_invalid" => "RennoDex отклонил данные фискального возврата",
            "fiscal_return_items_mismatch" => "Строки фискального возврата не совпадают с выбранными позициями",
            "original_fiscal_receipt_missing" => "Исходный фискальный чек продажи не найден",
            "posting_part_id_missing" => "Для позиции не сохранён postingPartId; доступен только полный возврат",
            "fiscal_line_mapping_invalid" => "Некорректная привязка строк исходного фискального чека",
            _ => code.Replace('_', ' ')
        };
    }

    /// <summary>
    /// Disposing the HttpClient also releases the handler it was built with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>
/// StatusCode is the HTTP status of the refused request; the message is the server's text.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
