/*
 * Sets process-wide WPF defaults, records unhandled exceptions from the dispatcher, the AppDomain
 * and unobserved tasks, and allows only one running instance before creating the main window.
 * Startup keeps shutdown explicit while a pending crash record from an earlier run may be shown in
 * a recovery dialog, then switches to closing with the main window. A dispatcher failure hides the
 * main window, records the exception, offers the recovery window and exits with code -1. A crash
 * record is cleared as pending only after its recovery window has actually been shown.
 */
using System;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

public partial class App : System.Windows.Application
{
    private readonly PortableCrashDiagnostics _crashDiagnostics;
    /// <summary>
    /// Starts at 0 and is atomically set to 1 by the first dispatcher exception, so a later
    /// exception raised during recovery does not re-enter the handler.
    /// </summary>
    private int _fatalUiActive;
    private DesktopSingleInstance? _singleInstance;

    static App()
    {
        // When this DLL exists in the system directory, rendering is forced to software for the
        // whole process. This runs in the static constructor, before any window is created.
        if (System.IO.File.Exists(System.IO.Path.Combine(System.Environment.SystemDirectory, "VBoxNine.dll")))
        {
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        }

        NativeTextEditing.RegisterEditingGestures();
        NativeSelectableText.Register();
        // Tooltip defaults for every FrameworkElement: 500 ms before the first show, 250 ms
        // between tooltips, 60 s on screen, and tooltips also appear on disabled controls.
        System.Windows.Controls.ToolTipService.InitialShowDelayProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(500));
        System.Windows.Controls.ToolTipService.BetweenShowDelayProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(250));
        System.Windows.Controls.ToolTipService.ShowDurationProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(60000));
        System.Windows.Controls.ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(true));
    }

    public App()
    {
        _crashDiagnostics = PortableCrashDiagnostics.Create(AppContext.BaseDirectory);
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Explicit shutdown keeps the app running when the startup recovery dialog closes while no
        // main window exists yet.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);
        var command = DesktopCommandLine.Parse(e.Args);
        _singleInstance = new DesktopSingleInstance(PeldedexPaths.Discover(AppContext.BaseDirectory).RootDirectory);
        // If the instance cannot be acquired, this process shuts down before any window is
        // created.
        if (!_singleInstance.TryAcquireOrActivate())
        {
            Shutdown();
            return;
        }

        _singleInstance.ListenForActivation(() =>
        {
            // Activation requests that arrive during shutdown are dropped. Other requests are
            // marshalled onto the UI thread to focus the main window.
            if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            {
                Dispatcher.BeginInvoke(() => DesktopWindowFocus.RequestActivation(MainWindow));
            }
        });

        // The record is cleared only if the dialog was shown, so a record whose dialog failed
        // stays pending for a later start.
        if (_crashDiagnostics.TryGetPending(out var pendingRecord) && pendingRecord is not null && TryShowRecoveryWindow(pendingRecord, true))
        {
            _crashDiagnostics.ClearPending(pendingRecord);
        }

        var window = new MainWindow(command.PackagedStartupSmoke);
        MainWindow = window;
        // The main window is assigned, so closing it now ends the application.
        ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Only the first exception goes through recovery. Later ones return with Handled left
        // false.
        if (Interlocked.Exchange(ref _fatalUiActive, 1) != 0)
        {
            return;
        }

        e.Handled = true;
        var record = _crashDiagnostics.TryRecordException(e.Exception, "WPF Dispatcher", fatal: true);
        var recoveryShown = false;
        try
        {
            // Closing the recovery dialog after the main window is hidden must not end the app
            // before the explicit shutdown in the finally block runs.
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            MainWindow?.Hide();
            recoveryShown = TryShowRecoveryWindow(record, false);
        }
        finally
        {
            if (recoveryShown && record is not null)
            {
                _crashDiagnostics.ClearPending(record);
            }

            // Runs even if recovery throws, so the process always exits with -1.
            Shutdown(-1);
        }
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // A thrown object that is not an Exception is replaced by a placeholder that keeps none of
        // its contents.
        var exception = e.ExceptionObject as Exception ??
            new InvalidOperationException("The runtime reported a fatal non-Exception object. Its contents were intentionally not captured.");
        _crashDiagnostics.TryRecordException(exception, "AppDomain", fatal: true);
    }

    private void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        _crashDiagnostics.TryRecordException(e.Exception, "Unobserved background task", fatal: false);
        // After the exception is recorded as non-fatal, marking it observed stops it from
        // escalating.
        e.SetObserved();
    }

    /// <summary>
    /// Any exception while building or showing the dialog is swallowed and reported as false, so
    /// callers leave the record pending.
    /// </summary>
    private bool TryShowRecoveryWindow(CrashDiagnosticRecord? record, bool isStartupRecovery)
    {
        try
        {
            var recoveryWindow = new CrashRecoveryWindow(_crashDiagnostics, record, isStartupRecovery);
            recoveryWindow.ShowDialog();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
