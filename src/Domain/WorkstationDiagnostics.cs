/*
 * Holds timed pass/fail checks of a workstation, from which health and a Russian summary are
 * computed and left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace RennoDex.Windows.Domain;

public sealed record DiagnosticCheck(
    string Name,
    bool Success,
    string Details,
    long DurationMs);

public sealed record WorkstationDiagnostics(
    DateTimeOffset CheckedAt,
    IReadOnlyList<DiagnosticCheck> Checks)
{
    [JsonIgnore]
    public bool IsHealthy => Checks.All(check => check.Success);

    /// <summary>
    /// An empty check list counts as healthy, because All returns true when there are no elements,
    /// so the summary reports readiness.
    /// </summary>
    [JsonIgnore]
    public string Summary => IsHealthy
        ? "Рабочее место готово"
        : $"Требуют внимания: {Checks.Count(check => !check.Success)}";
}
