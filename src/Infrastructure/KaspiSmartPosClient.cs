/*
 * Talks to a local payment terminal service using HTTPS GET requests. Each operation builds a
 * query path and GetDataAsync adds the access token and terminal headers, sends the request and
 * unwraps a JSON envelope whose StatusCode must be 0; any other outcome throws KaspiPosException.
 * Amounts arrive in tiyn and are sent as whole tenge. After a payment or refund starts,
 * WaitForFinalAsync polls until success or fail or throws KaspiPaymentUncertainException when time
 * runs out, and ToConfirmation turns a successful result into a confirmation record.
 */
using System.Net;
using System.Text.Json;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// StatusCode is either the envelope's code or the HTTP status of a refused call, and 0 when the
/// thrower passes none.
/// </summary>
public class KaspiPosException : Exception
{
    public KaspiPosException(string message, int statusCode = 0) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>
/// Thrown when polling ends without a final status; Process holds the last reported state, and the
/// inherited StatusCode stays 0.
/// </summary>
public sealed class KaspiPaymentUncertainException : KaspiPosException
{
    public KaspiPaymentUncertainException(string message, KaspiProcessResult process) : base(message)
    {
        Process = process;
    }

    public KaspiProcessResult Process { get; }
}

/// <summary>
/// Shape of every reply body; GetDataAsync treats StatusCode 0 as success and reads ErrorText only
/// on failure.
/// </summary>
public sealed record KaspiEnvelope<T>(T Data, int StatusCode, string ErrorText = "") where T : class;

/// <summary>
/// Direct client for the local Kaspi POS SMART Payment HTTP service.
///
/// The API uses a self-signed local HTTPS certificate while exposing the
/// machine's LAN addresses. The callback accepts a name mismatch only when the
/// settings allow it, but never an untrusted chain.
/// </summary>
public sealed class KaspiSmartPosClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// True only when this instance built its own handler, which is then disposed with the
    /// HttpClient; an injected handler stays with its caller.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public KaspiSmartPosClient(KaspiPosSettings settings, HttpMessageHandler? handler = null)
    {
        // Keeps the object returned by Validate, whose BaseUri and name-mismatch flag configure
        // the client below.
        Settings = settings.Validate();
        _ownsHttp = handler == null;
        handler ??= CreateHandler(Settings.AllowCertificateNameMismatch);
        // Each request times out after 20 seconds; the overall wait for a payment is bounded
        // separately in WaitForFinalAsync.
        _http = new HttpClient(handler, disposeHandler: _ownsHttp)
        {
            BaseAddress = Settings.BaseUri,
            Timeout = TimeSpan.FromSeconds(20)
        };
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RennoDex-Windows/" + ApiClient.ClientVersion);
    }

    public KaspiPosSettings Settings { get; }

    /// <summary>
    /// Registration and token refresh send neither access token nor terminal headers, and the cash
    /// desk name is escaped into the query.
    /// </summary>
    public Task<KaspiPosCredentials> RegisterAsync(string cashDeskName, CancellationToken cancellationToken = default)
        => GetDataAsync<KaspiPosCredentials>("v2/register?name=" + Uri.EscapeDataString(cashDeskName), null, null, cancellationToken);

    public Task<KaspiPosCredentials> RefreshCredentialsAsync(string cashDeskName, string refreshToken, CancellationToken cancellationToken = default)
        => GetDataAsync<KaspiPosCredentials>("v2/revoke?name=" + Uri.EscapeDataString(cashDeskName) + "&refreshToken=" + Uri.EscapeDataString(refreshToken), null, null, cancellationToken);

    public Task<KaspiDeviceInfo> DeviceInfoAsync(string accessToken, CancellationToken cancellationToken = default)
        => GetDataAsync<KaspiDeviceInfo>("v2/deviceinfo", accessToken, null, cancellationToken);

    public Task<KaspiProcessResult> StartPaymentAsync(long amountTiyn, string accessToken, CancellationToken cancellationToken = default)
    {
        // Converts before sending: 150000 tiyn becomes amount=1500, while 150050 throws because
        // tiyn are left over.
        var amount = WholeTenge(amountTiyn);
        return GetDataAsync<KaspiProcessResult>(
            $"v2/payment?amount={amount}&owncheque=true",
            accessToken, null, cancellationToken);
    }

    /// <summary>
    /// Status and actualize calls send both the access token and the terminal id headers.
    /// </summary>
    public Task<KaspiProcessResult> StatusAsync(string processId, string accessToken, string terminalId, CancellationToken cancellationToken = default)
        => GetDataAsync<KaspiProcessResult>("v2/status?processId=" + Uri.EscapeDataString(processId), accessToken, terminalId, cancellationToken);

    public Task<KaspiProcessResult> ActualizeAsync(string processId, string accessToken, string terminalId, CancellationToken cancellationToken = default)
        => GetDataAsync<KaspiProcessResult>("v2/actualize?processId=" + Uri.EscapeDataString(processId), accessToken, terminalId, cancellationToken);

    public Task<KaspiProcessResult> StartRefundAsync(long amountTiyn, string method, string transactionId,
        string accessToken, CancellationToken cancellationToken = default)
    {
        // The amount is checked before the method, so a fractional sum throws first even with an
        // unknown method; only qr, card and alaqan, matched exactly, are accepted.
        var amount = WholeTenge(amountTiyn);
        if (method is not ("qr" or "card" or "alaqan"))
            throw new ArgumentException("Неизвестный способ операции Kaspi POS", nameof(method));
        return GetDataAsync<KaspiProcessResult>(
            $"v2/refund?amount={amount}&method={Uri.EscapeDataString(method)}&transactionId={Uri.EscapeDataString(transactionId)}&owncheque=true",
            accessToken, null, cancellationToken);
    }

    public async Task<KaspiProcessResult> WaitForFinalAsync(
        string processId,
        string accessToken,
        string terminalId,
        IProgress<KaspiProcessResult>? progress = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // Defaults to 250 seconds; a StatusAsync call already in flight can finish a little after
        // the deadline.
        var deadline = DateTimeOffset.UtcNow + (timeout ?? TimeSpan.FromSeconds(250));
        KaspiProcessResult? last = null;
        // MinValue makes the first unknown status actualize at once; after that, actualize runs at
        // most once per 10 seconds.
        var nextActualize = DateTimeOffset.MinValue;
        while (DateTimeOffset.UtcNow < deadline)
        {
            // Cancellation surfaces as OperationCanceledException, not as
            // KaspiPaymentUncertainException.
            cancellationToken.ThrowIfCancellationRequested();
            last = await StatusAsync(processId, accessToken, terminalId, cancellationToken);
            progress?.Report(last);
            // Only success and fail end the wait; any other status keeps polling.
            if (last.Status is "success" or "fail") return last;

            if (last.Status == "unknown" && DateTimeOffset.UtcNow >= nextActualize)
            {
                // Kaspi recommends /actualize every ~10s for unknown. Use only a
                // throttled diagnostic refresh; do not call Start again, which may
                // create a second live transaction.
                last = await ActualizeAsync(processId, accessToken, terminalId, cancellationToken);
                // Listeners see the actualize result as well as the plain status result.
                progress?.Report(last);
                if (last.Status is "success" or "fail") return last;
                nextActualize = DateTimeOffset.UtcNow.AddSeconds(10);
            }

            // Polls every 2 seconds while the status is unknown and every 1 second otherwise; with
            // an unknown status that never changes, actualize therefore runs on roughly every
            // fifth round.
            await Task.Delay(last.Status == "unknown" ? 2000 : 1000, cancellationToken);
        }
        // If the loop never ran, as with a zero timeout, the exception carries a synthetic unknown
        // result for the process id.
        throw new KaspiPaymentUncertainException(
            "Статус оплаты Kaspi POS не определён. Продажа не проведена; требуется сверка с терминалом.",
            last ?? new KaspiProcessResult(processId, "unknown", "", "Истекло время ожидания", "", null));
    }

    public KaspiPaymentConfirmation ToConfirmation(KaspiProcessResult result, long amountTiyn)
    {
        // Only a success result can become a confirmation; fail or unknown throws here.
        if (result.Status != "success") throw new InvalidOperationException("Операция Kaspi POS не подтверждена");
        var cheque = result.ChequeInfo ?? throw new InvalidOperationException("Kaspi POS не вернул чековые данные");
        // The method is trimmed and lower-cased, so " Card" counts as card; a missing method
        // becomes empty and is rejected.
        var method = (cheque.Method ?? "").Trim().ToLowerInvariant();
        if (method is not ("qr" or "card" or "alaqan"))
            throw new InvalidOperationException("Kaspi POS вернул неизвестный способ оплаты");

        // Without a TransactionId, card payments fall back to the RRN and
        // other methods to the OrderNumber.
        var transactionId = result.TransactionId;
        if (string.IsNullOrWhiteSpace(transactionId))
            transactionId = method == "card" ? cheque.Rrn : cheque.OrderNumber;
        // If the fallback is blank too, no confirmation can be built.
        if (string.IsNullOrWhiteSpace(transactionId))
            throw new InvalidOperationException("Kaspi POS не вернул идентификатор транзакции");

        // The timestamp is taken locally at confirmation time in Unix milliseconds rather than
        // read from the terminal, and a missing terminal id becomes empty.
        return new KaspiPaymentConfirmation(
            "kaspi_smart_pos",
            result.ProcessId,
            transactionId,
            cheque.TerminalId ?? "",
            method,
            result.Status,
            amountTiyn,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            cheque);
    }

    /// <summary>
    /// Card maps to kaspi_pos, and every other method, including alaqan, maps to kaspi_qr.
    /// </summary>
    public static string CanonicalPaymentMethod(string requestedMethod, string actualMethod)
        => actualMethod == "card" ? "kaspi_pos" : "kaspi_qr";

    private async Task<T> GetDataAsync<T>(string path, string? accessToken, string? terminalId, CancellationToken cancellationToken) where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Each header is added only when non-blank and skips format validation, under the names
        // the service reads.
        if (!string.IsNullOrWhiteSpace(accessToken)) request.Headers.TryAddWithoutValidation("accesstoken", accessToken);
        if (!string.IsNullOrWhiteSpace(terminalId)) request.Headers.TryAddWithoutValidation("terminalId", terminalId);

        using var response = await _http.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        KaspiEnvelope<T>? envelope = null;
        try
        {
            envelope = JsonSerializer.Deserialize<KaspiEnvelope<T>>(text, _json);
        }
        catch (JsonException)
        {
            // Keep the transport failure as the primary operator-facing error.
        }

        // Fails when the HTTP status is not 2xx, when the body gave no envelope, or when the
        // envelope's StatusCode is non-zero; an envelope with code 0 inside an HTTP error still
        // fails.
        if (!response.IsSuccessStatusCode || envelope == null || envelope.StatusCode != 0)
        {
            // The envelope's code wins over the HTTP status when an envelope exists: a 401 reply
            // with envelope code 0 and no ErrorText throws with StatusCode 0 and the
            // rejected-token message.
            var statusCode = envelope?.StatusCode ?? (int)response.StatusCode;
            var message = string.IsNullOrWhiteSpace(envelope?.ErrorText)
                ? response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => "Kaspi POS отклонил токен доступа",
                    System.Net.HttpStatusCode.Forbidden => "Сессия Kaspi POS истекла; обновите подключение",
                    _ => $"Ошибка Kaspi POS: HTTP {(int)response.StatusCode}"
                }
                : envelope!.ErrorText;
            throw new KaspiPosException(message, statusCode);
        }

        // A reply that passes every check but has null Data is still an error.
        return envelope.Data ?? throw new KaspiPosException("Kaspi POS вернул пустой ответ");
    }

    private static HttpClientHandler CreateHandler(bool allowNameMismatch)
    {
        // The errors are compared as a whole, so a name mismatch combined with a chain error is
        // rejected even when mismatches are allowed.
        return new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ServerCertificateCustomValidationCallback = (_, _, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None ||
                (allowNameMismatch && errors == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
        };
    }

    private static long WholeTenge(long amountTiyn)
    {
        // Zero and negative amounts throw ArgumentOutOfRangeException before the remainder check.
        if (amountTiyn <= 0) throw new ArgumentOutOfRangeException(nameof(amountTiyn));
        if (amountTiyn % 100 != 0)
            throw new InvalidOperationException("Kaspi POS принимает только целую сумму в тенге без тиынов");
        return amountTiyn / 100;
    }

    /// <summary>
    /// The handler is disposed along with the client only when this instance created it.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
