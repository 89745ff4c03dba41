using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ProtonReplay.App.Services;
using ProtonReplay.App.ViewModels;
using ProtonReplay.App.Views;
using System.Runtime.InteropServices;

namespace ProtonReplay.App;

/// <summary>
/// Sets up the dark Fluent window, crash logging and signal handling, then starts polling.
/// </summary>
public class App : Application
{
    public override void Initialize() {
        Name = "PROTON Replay";
        RequestedThemeVariant = ThemeVariant.Dark;
        this.Styles.Add(new FluentTheme());
    }

    /// <summary>
    /// Held for the app's lifetime so the registrations are not collected and unregistered.
    /// </summary>
    private readonly List<PosixSignalRegistration> _signals = [];

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // An exception on the polling thread, decoding, the window, any of it, would otherwise
            // end the process with nothing anywhere to say why it died. It goes in the same log the
            // interface data goes in.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Log.Write("unhandled on the interface thread: " + e.Exception);
                // Marked handled so the interface keeps running after the log entry.
                e.Handled = true;
            };
            // Only logs; this event cannot stop the process from ending.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Log.Write("unhandled: " + e.ExceptionObject);
            var vm = new MainViewModel();
            desktop.MainWindow = new MainWindow { DataContext = vm };
            desktop.Exit += (_, _) => vm.Dispose();
            // Closing through the taskbar sends this process SIGTERM and nothing else, and .NET's
            // default handling for that signal exits on the spot, so the window never appeared to
            // respond and the OS had to kill it. Closing the main window already ends the run through
            // Desktop.Exit above; this makes the signal take the same path instead of killing us.
            foreach (var signal in new[]
                     {
                         PosixSignal.SIGTERM,
                         PosixSignal.SIGINT,
                         PosixSignal.SIGHUP,
                     })
                _signals.Add(PosixSignalRegistration.Create(signal, context =>
                {
                    // Suppresses the default termination so shutdown goes through the desktop
                    // lifetime.
                    context.Cancel = true;
                    Log.Write($"{context.Signal}: shutting down");
                    // The handler runs off the interface thread, so shutdown is posted to it.
                    Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
                }));
            // Started last, after the window and both crash handlers are in place.
            vm.Start();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
