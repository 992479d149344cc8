/*
 * Runs five workstation checks in sequence: server health, local queue, receipt printer, kitchen
 * printer and free disk space. TimedAsync wraps each check, so a failure becomes a failed
 * DiagnosticCheck instead of stopping the remaining checks. The report is stamped with local time.
 */
using System.Diagnostics;
using RennoDex.Windows.Domain;

namespace RennoDex.Windows.Infrastructure;

public sealed class WorkstationDoctor
{
    public async Task<WorkstationDiagnostics> CheckAsync(ApiClient api, LocalStore store, ReceiptPrinter printer, AppSettings settings, CancellationToken cancellationToken = default)
    {
        var checks = new List<DiagnosticCheck>();
        checks.Add(await TimedAsync("Сервер RennoDex", async () =>
        {
            var health = await api.HealthAsync(cancellationToken);
            // A reply without a status of exactly "ok" still counts as passed, but with a warning
            // text.
            return health.TryGetProperty("status", out var status) && status.GetString() == "ok"
                ? "API и база данных доступны"
                : "Сервер вернул неопределённый статус";
        }));
        checks.Add(await TimedAsync("Локальное хранилище", async () =>
        {
            var queued = await store.AllQueuedAsync(cancellationToken);
            return $"Доступно, операций в очереди: {queued.Count}";
        }));
        checks.Add(await TimedAsync("Принтер чеков", () =>
        {
            var name = printer.ValidatePrinter(settings.ReceiptPrinter);
            return Task.FromResult("Готов: " + name);
        }));
        checks.Add(await TimedAsync("Принтер заказников", () =>
        {
            // With no kitchen printer configured, the receipt printer is validated a second time.
            var target = settings.KitchenPrinter ?? settings.ReceiptPrinter;
            var name = printer.ValidatePrinter(target);
            return Task.FromResult("Готов: " + name);
        }));
        checks.Add(await TimedAsync("Свободное место", () =>
        {
            // Checks the drive that holds the local application data folder, and uses C:\ when no
            // root can be derived.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) ?? "C:\\");
            // The limit is 512 MiB, so 400 MiB free throws and is reported as a failed check.
            if (drive.AvailableFreeSpace < 512L * 1024 * 1024)
                throw new InvalidOperationException("Свободно менее 512 МБ");
            return Task.FromResult($"Свободно {drive.AvailableFreeSpace / 1024d / 1024d / 1024d:N1} ГБ");
        }));
        return new WorkstationDiagnostics(DateTimeOffset.Now, checks);
    }

    /// <summary>
    /// Elapsed time is recorded on both paths. Any exception, including cancellation, becomes a
    /// failed check with its message as the detail.
    /// </summary>
    private static async Task<DiagnosticCheck> TimedAsync(string name, Func<Task<string>> action)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var detail = await action();
            return new DiagnosticCheck(name, true, detail, watch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            return new DiagnosticCheck(name, false, ex.Message, watch.ElapsedMilliseconds);
        }
    }
}
