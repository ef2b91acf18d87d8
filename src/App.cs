/*
 * Keeps the app to one instance per session. A named auto-reset event marks the first instance,
 * and any later launch signals it and quits. The first instance checks the event every 500 ms,
 * brings its window forward when signalled, and frees the handle on exit.
 */
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace LichTin {

public class App : Application {

    private EventWaitHandle? _activate;

    [STAThread] static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        _activate = new EventWaitHandle(false, EventResetMode.AutoReset,
            @"Local\LichTinKinhTe.v1", out bool created);
        if (!created) {
            _activate.Set();
            Shutdown();
            return;
        }
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => {
            // A zero timeout polls without blocking the UI thread, and auto-reset clears the
            // signal, so each launch activates the window once.
            if (_activate.WaitOne(0)) {
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                window.Activate();
            }
        };
        timer.Start();
        window.Closed += (_, _) => timer.Stop();
    }

    protected override void OnExit(ExitEventArgs e) {
        _activate?.Dispose();
        base.OnExit(e);
    }
}

}
