/*
 * Runs the print agent as a Windows service. OnStart loads the saved settings and tries to start a
 * local fiscal bridge. It then runs a PrintAgentWorker that prints each job on its own STA thread.
 * If the settings are missing or unreadable, Load throws out of OnStart. OnStop and OnShutdown
 * dispose the worker and then the bridge, and null both fields, so calling them twice is harmless.
 */
using System.ServiceProcess;

namespace RennoDex.Windows.Infrastructure;

public sealed class PrintAgentWindowsService : ServiceBase
{
    private PrintAgentWorker? _worker;
    private LocalFiscalBridge? _fiscalBridge;
    private readonly ReceiptPrinter _printer = new();
    public PrintAgentWindowsService()
    {
        ServiceName = "RennoDexPrintAgent";
        CanStop = true;
        CanShutdown = true;
        AutoLog = true;
    }
    protected override void OnStart(string[] args)
    {
        var settings = PrintAgentServiceConfiguration.Load();
        // A bridge that fails to construct or start is disposed and dropped, and the service keeps
        // running without it.
        try { _fiscalBridge = new LocalFiscalBridge(); _fiscalBridge.Start(); }
        catch { _fiscalBridge?.Dispose(); _fiscalBridge = null; }
        // The status callback ignores both arguments, and no delivery journal is passed in.
        _worker = new PrintAgentWorker(
            settings.ApiBaseUrl,
            settings.Token,
            PrintOnStaThreadAsync,
            () => _printer.InstalledPrinters(),
            (_, _) => { },
            deliveryJournal: null);
        // A false result means another agent instance already holds the work.
        if (!_worker.Start())
        {
            // OnStop never runs after a refused start, so the worker and the bridge are released here.
            OnStop();
            throw new InvalidOperationException("Агент печати уже запущен в приложении RennoDex или другой службой");
        }
    }
    protected override void OnStop()
    {
        _worker?.Dispose();
        _worker = null;
        _fiscalBridge?.Dispose();
        _fiscalBridge = null;
    }
    protected override void OnShutdown() => OnStop();

    private Task PrintOnStaThreadAsync(PrintAgentJob job)
    {
        // RunContinuationsAsynchronously keeps the worker's continuations off the print thread, so
        // they don't run inside that thread after SetResult.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                _printer.PrintJob(job);
                completion.SetResult();
            }
            catch (Exception ex)
            {
                // The failure goes to the returned task, so the worker sees the print error and
                // the thread does not crash.
                completion.SetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive when the service stops.
            IsBackground = true,
            Name = "RennoDexPrintWorker"
        };
        // The apartment state must be set before Start; calling it afterwards throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
