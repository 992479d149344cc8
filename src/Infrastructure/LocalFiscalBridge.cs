/*
 * Runs a loopback HTTP server that lets browser pages from a fixed set of origins drive a fiscal
 * cash-register client on this machine. Start opens the listener and launches an accept loop,
 * which hands each request to HandleAsync without awaiting it. HandleAsync applies CORS headers,
 * rejects unlisted origins, then routes to a health check, a connection test or receipt creation
 * through KostKassaV1Client. Request bodies are read as JSON with web defaults, and replies other
 * than the preflight are written as JSON by WriteAsync, which also closes the response. Dispose
 * cancels the loop, stops the listener and waits briefly for the loop to finish.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

public sealed class LocalFiscalBridge : IDisposable
{
    public const string Prefix = "http://127.0.0.1:17844/";
    /// <summary>
    /// Matched case-insensitively; a request with no Origin header at all is also accepted by
    /// OriginAllowed.
    /// </summary>
    private static readonly HashSet<string> AllowedOrigins = new(StringComparer.OrdinalIgnoreCase)
    {
        "https://rennodex.example",
        "https://www.rennodex.example",
        "http://localhost:3000",
        "http://localhost:3001",
        "http://localhost:3002"
    };

    private readonly HttpListener _listener = new();
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public LocalFiscalBridge() => _listener.Prefixes.Add(Prefix);

    public void Start()
    {
        _listener.Start();
        // The loop task is kept so Dispose can wait for it to end.
        _loop = RunAsync(_stop.Token);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            // GetContextAsync takes no token, so WaitAsync lets cancellation end the wait; an
            // HttpListenerException raised after cancellation (the listener being stopped) also
            // ends the loop, while any other one faults the loop task.
            try { context = await _listener.GetContextAsync().WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) when (cancellationToken.IsCancellationRequested) { break; }
            // Not awaited, so a slow fiscal call does not block accepting the next request;
            // exceptions escaping HandleAsync go unobserved.
            _ = HandleAsync(context, cancellationToken);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        // Runs before the origin check so even a 403 carries Vary and the allowed methods;
        // Access-Control-Allow-Origin is only echoed for listed origins.
        AddCorsHeaders(context);
        if (!OriginAllowed(context.Request))
        {
            await WriteAsync(context, 403, new { error = "origin_not_allowed" }, cancellationToken);
            return;
        }
        // Preflight requests get 204 with no body, but only after passing the origin check.
        if (context.Request.HttpMethod == "OPTIONS") { context.Response.StatusCode = 204; context.Response.Close(); return; }
        // Trailing slashes are trimmed so "/health/" matches "/health"; a root request becomes an
        // empty path and falls through to 404.
        var path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
        // A KostKassaException becomes 409 when the register's outcome is uncertain and 502
        // otherwise; any other exception, including bad JSON, becomes 400.
        try
        {
            if (context.Request.HttpMethod == "GET" && path == "/health")
                await WriteAsync(context, 200, new { available = true, service = "RennoDex Fiscal Agent", version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0" }, cancellationToken);
            else if (context.Request.HttpMethod == "POST" && path == "/v1/test")
            {
                var request = await ReadAsync<LocalFiscalTestRequest>(context.Request, cancellationToken);
                // The copy forces the settings enabled and in client_direct mode whatever the
                // caller sent.
                var settings = request.Settings with { Enabled = true, ExecutionMode = "client_direct" };
                using var client = new KostKassaV1Client(settings);
                await client.TestAsync(cancellationToken);
                await WriteAsync(context, 200, new { available = true, status = "connected" }, cancellationToken);
            }
            else if (context.Request.HttpMethod == "POST" && path == "/v1/receipts")
            {
                var request = await ReadAsync<LocalFiscalReceiptRequest>(context.Request, cancellationToken);
                // Counted before any extra line is appended, for filtering the mappings below.
                var originalCount = request.Lines.Count;
                var lines = request.Lines.Select(ToOrderLine).ToList();
                var total = lines.Sum(line => line.LineTotalTiyn);
                // A total above the line sum is covered by one extra service line; e.g. lines
                // summing 90000 with TotalTiyn 100000 add quantity 1000 (one unit) at 10000. A
                // lower total adds nothing and the line sum is passed alongside it.
                if (request.TotalTiyn > total)
                {
                    lines.Add(new OrderLine { Id = "service-charge", ProductId = "service-charge", ProductName = "Обслуживание", Unit = "услуга", QuantityMilli = 1000, UnitPriceTiyn = request.TotalTiyn - total });
                    total = request.TotalTiyn;
                }
                using var client = new KostKassaV1Client(request.Settings);
                var created = await client.CreateReceiptAsync(request.ExternalId, lines, total, request.TotalTiyn, request.PaymentMethod, cancellationToken);
                // Mappings at or beyond the original count refer to the added service line and are
                // dropped, so the caller sees only its own lines.
                var confirmed = created with { LineMappings = created.LineMappings?.Where(mapping => mapping.LineIndex < originalCount).ToArray() };
                await WriteAsync(context, 200, new { provider = "kost_kassa", confirmed.ExternalId, confirmed.Status, confirmed.ReceiptId, confirmed.FiscalSign, confirmed.FiscalUrl, confirmed.QrData, confirmed.IsOffline, confirmed.AmountTiyn, confirmed.ReceivedAt, raw = confirmed.Raw, lineMappings = confirmed.LineMappings }, cancellationToken);
            }
            else await WriteAsync(context, 404, new { error = "not_found" }, cancellationToken);
        }
        catch (KostKassaException ex) { await WriteAsync(context, ex.OutcomeUncertain ? 409 : 502, new { error = ex.OutcomeUncertain ? "fiscal_outcome_unknown" : "kost_kassa_rejected", message = ex.Message }, cancellationToken); }
        catch (Exception ex) { await WriteAsync(context, 400, new { error = "fiscal_agent_request_invalid", message = ex.Message }, cancellationToken); }
    }

    /// <summary>
    /// A blank ProductId gets a new GUID as Id on every call, and a blank unit defaults to "шт".
    /// </summary>
    private static OrderLine ToOrderLine(LocalFiscalLine line) => new()
    {
        Id = string.IsNullOrWhiteSpace(line.ProductId) ? Guid.NewGuid().ToString() : line.ProductId!,
        ProductId = line.ProductId,
        ProductName = line.ProductName,
        Unit = string.IsNullOrWhiteSpace(line.Unit) ? "шт" : line.Unit!,
        QuantityMilli = line.QuantityMilli,
        UnitPriceTiyn = line.UnitPriceTiyn,
        Modifiers = line.Modifiers?.ToList() ?? []
    };

    private bool OriginAllowed(HttpListenerRequest request)
    { var origin = request.Headers["Origin"]; return string.IsNullOrWhiteSpace(origin) || AllowedOrigins.Contains(origin); }
    private static void AddCorsHeaders(HttpListenerContext context)
    {
        var origin = context.Request.Headers["Origin"];
        if (!string.IsNullOrWhiteSpace(origin) && AllowedOrigins.Contains(origin)) context.Response.Headers["Access-Control-Allow-Origin"] = origin;
        context.Response.Headers["Vary"] = "Origin";
        context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
        context.Response.Headers["Access-Control-Max-Age"] = "600";
    }
    private async Task<T> ReadAsync<T>(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        // Only the declared length is checked, against 1 MiB (1048576 bytes); a body that
        // deserializes to null is rejected as empty.
        if (request.ContentLength64 > 1024 * 1024) throw new InvalidOperationException("Запрос слишком большой");
        return await JsonSerializer.DeserializeAsync<T>(request.InputStream, _json, cancellationToken) ?? throw new InvalidOperationException("Пустой запрос");
    }
    private async Task WriteAsync(HttpListenerContext context, int status, object body, CancellationToken cancellationToken)
    {
        // The body is serialized up front so Content-Length can be set before writing; if the
        // write fails the response is aborted and the exception rethrown.
        var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, _json));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = data.Length;
        try { await context.Response.OutputStream.WriteAsync(data, cancellationToken); }
        catch { context.Response.Abort(); throw; }
        context.Response.Close();
    }
    public void Dispose()
    {
        // Cancelling first means the loop treats the exception from the stopped listener as
        // shutdown; the wait is capped at two seconds and its errors are ignored.
        _stop.Cancel();
        if (_listener.IsListening) _listener.Stop();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _listener.Close();
        _stop.Dispose();
    }
}
