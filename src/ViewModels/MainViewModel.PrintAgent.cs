using RennoDex.Windows.Infrastructure;

namespace RennoDex.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private PrintAgentWorker? _printAgent;
    private string _printAgentStatus = "";

    public bool PrintAgentEnabled => _settings.PrintAgentEnabled;
    public string PrintAgentStatus { get => _printAgentStatus; private set => Set(ref _printAgentStatus, value); }

    /// <summary>
    /// Registers this workstation as its location's print agent. The token is kept for the app
    /// and for the Windows service, both under DPAPI, before the agent is turned on here.
    /// </summary>
    public async Task SavePrintAgentAsync()
    {
        await RunAsync(async () =>
        {
            var registered = await _api.PrintingActionAsync(new { action = "register_agent", locationId = LocationId, name = Environment.MachineName }, _lifetime.Token);
            var token = registered.TryGetProperty("token", out var value) ? value.GetString() ?? "" : "";
            if (token.Length == 0) throw new InvalidOperationException("Токен агента печати не получен");
            await _store.SavePrintAgentTokenAsync(token, _lifetime.Token);
            PrintAgentServiceConfiguration.Save(_settings.ServerUrl, token);
            _settings = _settings with { PrintAgentEnabled = true };
            await _store.SaveSettingsAsync(_settings, _lifetime.Token);
            OnPropertyChanged(nameof(PrintAgentEnabled));
            StartPrintAgent(token);
            Show("Агент печати подключён");
        });
    }

    /// <summary>
    /// Runs the saved agent once the settings are read, also before anyone signs in (as after a
    /// start with --print-agent).
    /// </summary>
    private async Task StartSavedPrintAgentAsync()
    {
        if (!_settings.PrintAgentEnabled) return;
        try
        {
            var token = await _store.LoadPrintAgentTokenAsync(_lifetime.Token);
            if (token.Length == 0) PrintAgentStatus = "Токен агента печати не найден: подключите агент заново";
            else StartPrintAgent(token);
        }
        catch (Exception exception)
        {
            PrintAgentStatus = "Агент печати не запущен: " + exception.Message;
        }
    }

    /// <summary>
    /// The app prints the agent's jobs itself unless another agent on this machine (the Windows
    /// service) holds the job feed.
    /// </summary>
    private void StartPrintAgent(string token)
    {
        _printAgent?.Dispose();
        _printAgent = null;
        var journal = new OfflineDiningStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RennoDex", "offline-dining.json"));
        var worker = new PrintAgentWorker(_settings.ServerUrl, token, PrintAgentJobAsync, () => _printer.InstalledPrinters(), (status, _) => PrintAgentStatus = status, journal);
        if (!worker.Start())
        {
            worker.Dispose();
            PrintAgentStatus = "Задания печати принимает другой агент на этом компьютере (служба Windows)";
            return;
        }
        _printAgent = worker;
        _lifetime.Token.Register(worker.Dispose);
        PrintAgentStatus = "Агент печати запущен";
    }

    /// <summary>
    /// Each job prints on a fresh STA thread, as WPF printing objects require, so the window is
    /// not held up.
    /// </summary>
    private Task PrintAgentJobAsync(PrintAgentJob job)
    {
        var printed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                _printer.PrintJob(job);
                printed.SetResult();
            }
            catch (Exception exception)
            {
                printed.SetException(exception);
            }
        })
        { IsBackground = true, Name = "RennoDexPrintAgent" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return printed.Task;
    }
}
