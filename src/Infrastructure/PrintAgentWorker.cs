namespace RennoDex.Windows.Infrastructure;

public sealed class PrintAgentWorker : IDisposable
{
    public PrintAgentWorker(string apiBaseUrl, string token, Func<PrintAgentJob, Task> print, Func<IReadOnlyList<string>> printers, Action<string, bool> status, OfflineDiningStore? deliveryJournal)
        => throw new NotImplementedException("Issue 13: Print agent");

    public bool Start() => throw new NotImplementedException("Issue 13: Print agent");

    public void Dispose() => throw new NotImplementedException("Issue 13: Print agent");
}
