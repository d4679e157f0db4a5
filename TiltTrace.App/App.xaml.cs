using System.Windows;
using TiltTrace.Infrastructure;

namespace TiltTrace.App;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += static (_, args) =>
        {
            try
            {
                // Blocks the UI thread until the log write finishes, so the entry is written
                // before execution continues.
                new LocalDiagnostics().WriteAsync("App", "Unhandled dispatcher exception caught.", args.Exception)
                    .GetAwaiter()
                    .GetResult();
            }
            catch
            {
                // The application shell must remain readable even if diagnostics logging is unavailable.
            }

            // Marking the exception handled keeps the application running instead of terminating,
            // even when logging failed.
            args.Handled = true;
        };
    }
}
