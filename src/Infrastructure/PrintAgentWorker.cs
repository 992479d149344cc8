namespace RennoDex.Windows.Infrastructure;

/// <summary>
/// The venue's print agent on this machine: polls the server for the jobs of the local printer
/// queues, prints each through the callback and reports it printed or failed. The pending
/// kitchen tickets of a local journal are printed the same way.
/// </summary>
public sealed class PrintAgentWorker : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private readonly PrintAgentClient _client;
    private readonly Func<PrintAgentJob, Task> _print;
    private readonly Func<IReadOnlyList<string>> _printers;
    private readonly Action<string, bool> _status;
    private readonly OfflineDiningStore? _journal;
    private readonly CancellationTokenSource _stop = new();
    private FileStream? _feedLock;
    private Task? _loop;
    private bool _connected;

    public PrintAgentWorker(string apiBaseUrl, string token, Func<PrintAgentJob, Task> print, Func<IReadOnlyList<string>> printers, Action<string, bool> status, OfflineDiningStore? deliveryJournal)
    {
        _client = new PrintAgentClient(apiBaseUrl, token);
        _print = print;
        _printers = printers;
        _status = status;
        _journal = deliveryJournal;
    }

    /// <summary>
    /// The app and the service run the same executable, and the service's settings already live
    /// beside it, so a file there held open without sharing marks the job feed as taken on this
    /// machine whichever account runs the agent.
    /// </summary>
    public static string FeedLockPath => Path.Combine(AppContext.BaseDirectory, "print-agent.lock");

    /// <summary>
    /// Returns false, and polls nothing, while another agent holds the job feed.
    /// </summary>
    public bool Start()
    {
        if (_loop is not null) return true;
        try { _feedLock = new FileStream(FeedLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return false; }
        _loop = Task.Run(() => RunAsync(_stop.Token));
        return true;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (_journal is not null) await PrintJournalAsync(_journal);
            await PollAsync(cancellationToken);
            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<PrintAgentJob> jobs;
        try
        {
            jobs = await _client.PollAsync(_printers(), cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _connected = false;
            _status("Агент печати не получил задания: " + exception.Message, false);
            return;
        }
        if (!_connected) _status("Агент печати на связи с сервером", true);
        _connected = true;
        foreach (var job in jobs)
        {
            var error = await PrintAsync(job);
            try { await _client.CompleteAsync(job, error.Length == 0, error, cancellationToken); }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested) { _status("Сервер не принял итог печати: " + exception.Message, false); }
        }
    }

    /// <summary>
    /// A ticket is marked printing while it prints, so one cut off by a restart comes back as
    /// unknown for a paper check; one that failed stays pending with its reason for the next
    /// round.
    /// </summary>
    private async Task PrintJournalAsync(OfflineDiningStore journal)
    {
        try
        {
            foreach (var print in journal.Read().Prints.Where(print => print.State == "pending"))
            {
                journal.MarkPrint(print.Job.Id, "printing");
                var error = await PrintAsync(print.Job);
                journal.MarkPrint(print.Job.Id, error.Length == 0 ? "printed" : "pending", error);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _status("Локальный журнал печати недоступен: " + exception.Message, false);
        }
    }

    /// <summary>
    /// Returns the failure's reason, or "" once printed.
    /// </summary>
    private async Task<string> PrintAsync(PrintAgentJob job)
    {
        try
        {
            await _print(job);
            _status("Напечатано: " + job.Title, true);
            return "";
        }
        catch (Exception exception)
        {
            _status($"Не напечатано «{job.Title}»: {exception.Message}", false);
            return exception.Message;
        }
    }

    /// <summary>
    /// Stops polling, waits a little for a job in hand, and frees the job feed.
    /// </summary>
    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _client.Dispose();
        _feedLock?.Dispose();
    }
}
