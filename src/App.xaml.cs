/*
 * Starts the application in one of three modes picked from case-insensitive command-line flags:
 * hosting the print agent as a Windows service, a smoke test that builds the main window and
 * exits, or the normal interactive window. Startup failures and unhandled exceptions are written
 * to the diagnostics log; in smoke-test mode they end the process with exit code 1 instead of
 * showing a message box.
 */
using System.ServiceProcess;
using System.Windows;

namespace RennoDex.Windows
{
public partial class App : Application
{
    private bool _startupSmokeTest;

    protected override void OnStartup(StartupEventArgs e)
    {
        _startupSmokeTest = e.Args.Contains("--startup-smoke-test", StringComparer.OrdinalIgnoreCase);
        RegisterExceptionDiagnostics();

        if (e.Args.Contains("--print-agent-service", StringComparer.OrdinalIgnoreCase))
        {
            // ServiceBase.Run blocks until the service stops, so the application must not close on
            // its own while no window exists; the explicit Shutdown then ends the process.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ServiceBase.Run(new Infrastructure.PrintAgentWindowsService());
            Shutdown();
            return;
        }

        try
        {
            base.OnStartup(e);
            var mainWindow = new MainWindow();
            // Constructing the window still exercises its initialization, so a smoke test fails
            // through the catch below if that throws.
            if (_startupSmokeTest)
            {
                mainWindow.Close();
                Shutdown(0);
                return;
            }

            MainWindow = mainWindow;
            mainWindow.Show();
        }
        catch (Exception error)
        {
            HandleStartupFailure(error);
        }
    }

    private void RegisterExceptionDiagnostics()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Infrastructure.StartupDiagnostics.Write(args.Exception);
            if (!_startupSmokeTest)
            {
                ShowFriendlyError();
            }

            // Marking the exception handled keeps the dispatcher alive in interactive mode; the
            // smoke test instead exits with code 1.
            args.Handled = true;
            if (_startupSmokeTest)
            {
                Environment.ExitCode = 1;
                Shutdown(1);
            }
        };

        // This handler can only log, because the process still terminates afterwards.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                Infrastructure.StartupDiagnostics.Write(exception);
            }
        };
    }

    private void HandleStartupFailure(Exception error)
    {
        Infrastructure.StartupDiagnostics.Write(error);
        Console.Error.WriteLine(error);
        Environment.ExitCode = 1;
        if (!_startupSmokeTest)
        {
            ShowFriendlyError();
        }

        Shutdown(1);
    }

    private static void ShowFriendlyError()
    {
        MessageBox.Show(
            "RennoDex не удалось запустить. Подробности сохранены в журнале:\n" + Infrastructure.StartupDiagnostics.LogPath,
            "RennoDex",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
}
