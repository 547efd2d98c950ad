/*
 * Keeps a single running copy of the app per user session. The first launch owns a named mutex,
 * listens on a named auto-reset event and shows the main window. A later launch signals that event
 * and shuts itself down, which makes the first copy restore its window from the tray. The wait
 * callback runs on a thread-pool thread, so it hands the window work to the UI dispatcher. OnExit
 * tears things down in reverse order.
 */
using System.Threading;
using System.Windows;

namespace WechatGateway.App;

public partial class App : Application
{
    private const string InstanceMutexName = @"Local\WechatGateway.App.v1";
    private const string ActivationEventName = @"Local\WechatGateway.App.Activate.v1";
    private Mutex? _singleInstance;
    private EventWaitHandle? _activationEvent;
    private RegisteredWaitHandle? _activationRegistration;

    protected override void OnStartup(StartupEventArgs e)
    {
        // With initiallyOwned true, this process owns the mutex only when it created it; otherwise
        // isFirstInstance is false and ownership is not granted, so the handle is just disposed
        // without a release.
        _singleInstance = new Mutex(true, InstanceMutexName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            SignalExistingInstance();
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        _activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivationEventName);
        // Passing false for executeOnlyOnce keeps the registration alive, so every later launch's
        // signal runs the callback again; the auto-reset event clears itself after each wake.
        _activationRegistration = ThreadPool.RegisterWaitForSingleObject(
            _activationEvent,
            (_, timedOut) =>
            {
                if (timedOut)
                {
                    return;
                }

                // MainWindow may still be unset if a signal arrives before the window is created
                // below; the type check then drops that activation.
                _ = Dispatcher.BeginInvoke(() =>
                {
                    if (MainWindow is MainWindow window)
                    {
                        window.RestoreFromTray();
                    }
                });
            },
            null,
            Timeout.Infinite,
            false);

        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (MainWindow is MainWindow window)
        {
            window.PrepareForApplicationExit();
        }

        // The wait is unregistered before the event is disposed, so the thread pool stops waiting
        // on the handle before it closes.
        _activationRegistration?.Unregister(null);
        _activationRegistration = null;
        _activationEvent?.Dispose();
        _activationEvent = null;
        // Only the first instance still holds the mutex here, because a second launch cleared the
        // field before calling Shutdown.
        if (_singleInstance is not null)
        {
            _singleInstance.ReleaseMutex();
            _singleInstance.Dispose();
        }

        base.OnExit(e);
    }

    private static void SignalExistingInstance()
    {
        // This covers the gap where the first copy already owns the mutex but has not yet created
        // the event. There are up to 20 tries with 19 sleeps of 100 ms, about 1.9 s in all; if the
        // event never opens, the method gives up silently.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                using var activationEvent = EventWaitHandle.OpenExisting(ActivationEventName);
                activationEvent.Set();
                return;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                if (attempt < 19)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
