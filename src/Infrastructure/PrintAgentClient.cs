/*
 * Fetches print jobs from a server and reports each job's outcome. Both calls share one
 * HttpClient, which carries the agent token header and a user agent and has a 20-second timeout,
 * so the agent token header is sent on every request. Requests and responses use web JSON defaults
 * with case-insensitive names. A job's LeaseToken from a poll is sent back when completing it.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// Job as delivered by a poll; Id and LeaseToken identify it when reporting completion.
/// </summary>
public sealed record PrintAgentJob(
    string Id,
    string LeaseToken,
    string Title,
    string EventType,
    int Attempt,
    PrintAgentPayload Payload,
    PrintAgentPrinter Printer);

/// <summary>
/// Wire shape of the poll reply; snake_case fields are mapped by attribute, and only Jobs is read.
/// </summary>
internal sealed record PrintAgentPollResponse(
    bool Ok,
    [property: System.Text.Json.Serialization.JsonPropertyName("agent_id")] string AgentId,
    IReadOnlyList<PrintAgentJob> Jobs,
    [property: System.Text.Json.Serialization.JsonPropertyName("server_time")] long ServerTime);

public sealed class PrintAgentClient : IPrintAgentClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json = new(System.Text.Json.JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public PrintAgentClient(string baseUrl, string token)
    {
        _http = new HttpClient { BaseAddress = new Uri(ApiClient.NormalizeBaseUrl(baseUrl)), Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.Add("X-Bravozo-Print-Agent", token);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RennoDex-PrintAgent/" + ApiClient.ClientVersion);
    }

    public async Task<IReadOnlyList<PrintAgentJob>> PollAsync(IReadOnlyList<string> queues, CancellationToken cancellationToken)
    {
        // Version falls back to "1.0" when the assembly has no version.
        using var response = await _http.PostAsJsonAsync("print-agent/poll", new { agent_id = Environment.MachineName, version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0", queues }, _json, cancellationToken);
        // A non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        var data = await response.Content.ReadFromJsonAsync<PrintAgentPollResponse>(_json, cancellationToken);
        // An empty or null body yields an empty list rather than null.
        return data?.Jobs ?? Array.Empty<PrintAgentJob>();
    }

    public async Task CompleteAsync(PrintAgentJob job, bool printed, string error, CancellationToken cancellationToken)
        => await CompleteAsync(job.Id, job.LeaseToken, printed, error, cancellationToken);

    public async Task CompleteAsync(string jobId, string leaseToken, bool printed, string error, CancellationToken cancellationToken)
    {
        // Status is "printed" when printed is true, otherwise "failed"; error is sent as given.
        using var response = await _http.PostAsJsonAsync("print-agent/complete", new { job_id = jobId, lease_token = leaseToken, status = printed ? "printed" : "failed", error }, _json, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Only the job-based CompleteAsync overload is exposed here.
/// </summary>
public interface IPrintAgentClient
{
    Task<IReadOnlyList<PrintAgentJob>> PollAsync(IReadOnlyList<string> queues, CancellationToken cancellationToken);

    Task CompleteAsync(PrintAgentJob job, bool printed, string error, CancellationToken cancellationToken);
}
