// Stands in for a Kaspi Smart POS terminal's local HTTPS API (/v2/): cash-desk tokens, device info, payment and refund processes.
namespace RennoDex.Stubs;

/// <summary>A payment or refund on the terminal; Status turns to Outcome at the first status poll.</summary>
public sealed record KaspiProcess(string ProcessId, string Kind, long Amount, string Outcome, string Status = "wait", string TransactionId = "", string? RefundOf = null);

/// <summary>The terminal; Outcome ("success" or "fail") is how the processes started next end, paid with CustomerMethod ("card", "qr").</summary>
public sealed class KaspiTerminal
{
    public string TerminalId { get; set; } = "KSP-0001";
    public string Outcome { get; set; } = "success";
    public string CustomerMethod { get; set; } = "card";
    /// <summary>Access token → cash desk name, and refresh token → cash desk name.</summary>
    public Dictionary<string, string> AccessTokens { get; } = [];
    public Dictionary<string, string> RefreshTokens { get; } = [];
    public Dictionary<string, KaspiProcess> Processes { get; } = [];
}

public sealed partial class DemoVenue
{
    public KaspiTerminal KaspiPos { get; } = new();
}

public sealed class KaspiSmartPosArea : IHttpsStubArea
{
    public void Map(IEndpointRouteBuilder root, DemoVenue venue)
    {
        var kaspi = venue.KaspiPos;
        root.MapGet("v2/register", (string name) => Locked(venue, () => Data(Issue(kaspi, name))));
        root.MapGet("v2/revoke", (string name, string refreshToken) => Locked(venue, () =>
        {
            if (!kaspi.RefreshTokens.Remove(refreshToken, out var desk) || desk != name) return Results.StatusCode(401);
            foreach (var token in kaspi.AccessTokens.Where(pair => pair.Value == name).Select(pair => pair.Key).ToList()) kaspi.AccessTokens.Remove(token);
            return Data(Issue(kaspi, name));
        }));
        root.MapGet("v2/deviceinfo", (HttpContext http) => Authorized(venue, http, () => Data(new { terminalId = kaspi.TerminalId })));
        root.MapGet("v2/payment", (HttpContext http, long amount) => Authorized(venue, http, () =>
            amount <= 0 ? Fail("Некорректная сумма") : Start(kaspi, new(Guid.NewGuid().ToString("N"), "payment", amount, kaspi.Outcome))));
        root.MapGet("v2/refund", (HttpContext http, long amount, string method, string transactionId) => Authorized(venue, http, () =>
        {
            var paid = kaspi.Processes.Values.FirstOrDefault(process => process.Kind == "payment" && process.Status == "success" && process.TransactionId == transactionId);
            var refunded = kaspi.Processes.Values.Where(process => process.RefundOf == transactionId && process.Status == "success").Sum(process => process.Amount);
            return paid is null || amount <= 0 || amount > paid.Amount - refunded ? Fail("Возврат по операции невозможен")
                : Start(kaspi, new(Guid.NewGuid().ToString("N"), "refund", amount, kaspi.Outcome, RefundOf: transactionId));
        }));
        root.MapGet("v2/status", (HttpContext http, string processId) => Authorized(venue, http, () => Poll(kaspi, processId)));
        root.MapGet("v2/actualize", (HttpContext http, string processId) => Authorized(venue, http, () => Poll(kaspi, processId)));
    }

    static IResult Locked(DemoVenue venue, Func<IResult> handler) { lock (venue.Gate) return handler(); }

    static IResult Authorized(DemoVenue venue, HttpContext http, Func<IResult> handler) => Locked(venue, () =>
        venue.KaspiPos.AccessTokens.ContainsKey(http.Request.Headers["accesstoken"].ToString()) ? handler() : Results.StatusCode(401));

    static object Issue(KaspiTerminal kaspi, string name)
    {
        var (access, refresh) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        kaspi.AccessTokens[access] = name;
        kaspi.RefreshTokens[refresh] = name;
        return new { accessToken = access, refreshToken = refresh, expirationDate = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds() };
    }

    static IResult Start(KaspiTerminal kaspi, KaspiProcess process)
    {
        kaspi.Processes[process.ProcessId] = process;
        return Data(Process(kaspi, process));
    }

    /// <summary>A waiting process ends with its outcome when it is polled.</summary>
    static IResult Poll(KaspiTerminal kaspi, string processId)
    {
        if (!kaspi.Processes.TryGetValue(processId, out var process)) return Fail("Операция не найдена");
        if (process.Status == "wait")
            kaspi.Processes[processId] = process = process with
            {
                Status = process.Outcome,
                TransactionId = process.Outcome == "success" ? Random.Shared.NextInt64(100_000_000_000, 999_999_999_999).ToString() : ""
            };
        return Data(Process(kaspi, process));
    }

    static object Process(KaspiTerminal kaspi, KaspiProcess process) => new
    {
        processId = process.ProcessId,
        status = process.Status,
        subStatus = process.Status == "wait" ? "WaitForCustomer" : "",
        message = process.Status switch { "wait" => "Ожидание клиента", "fail" => "Операция отклонена", _ => "Операция выполнена" },
        transactionId = process.TransactionId,
        chequeInfo = process.Status == "success"
            ? new { method = kaspi.CustomerMethod, rrn = process.TransactionId, orderNumber = process.ProcessId[..8], terminalId = kaspi.TerminalId }
            : null
    };

    static IResult Data(object data) => Results.Json(new { data, statusCode = 0, errorText = "" });
    static IResult Fail(string text) => Results.Json(new { statusCode = -1, errorText = text }, statusCode: 400);
}
