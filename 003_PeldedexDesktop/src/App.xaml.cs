/*
 * Starts the WPF desktop application and routes its fatal errors into a shared
 * PortableCrashDiagnostics. The static constructor sets process-wide rendering, text-editing and
 * tooltip behaviour, and the instance constructor attaches three crash handlers. OnStartup runs in
 * explicit-shutdown mode while it cleans up old launchers, takes a single-instance lock keyed on
 * the portable root, refuses to run beside another detected copy and offers recovery for a crash
 * left pending. Only after that does it open MainWindow and switch to closing on main-window
 * close. Dispatcher crashes hide the window, show a recovery dialog with a restart option and exit
 * with code -1, while AppDomain and unobserved-task errors are only recorded.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Peldedex.Desktop
{
    /// <summary>
    /// WPF application entry point.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shared by all three crash handlers and handed to every recovery window, so records,
        /// pending state and clearing all go through one object.
        /// </summary>
        private readonly PortableCrashDiagnostics _crashDiagnostics;
        // Serialises restart, recovery and fallbacks when a handler reports again.
        private int _fatalUiActive;
        // Held until the explicit shutdown path disposes it, surviving MainWindow close.
        private DesktopSingleInstance? _singleInstance;

        static App()
        {
            // When this file exists in the system directory, WPF rendering is forced to software
            // for the whole process before any window is created.
            if (File.Exists(Path.Combine(Environment.SystemDirectory, "VBoxNine.dll")))
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
            NativeTextEditing.RegisterEditingGestures();
            NativeSelectableText.Register();
            // Inherited by every dialog tooltip; inert on controls without one.
            ToolTipService.InitialShowDelayProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(500));
            ToolTipService.BetweenShowDelayProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(250));
            // Delays and durations are in milliseconds: tooltips appear after half a second,
            // follow each other after a quarter second and stay up to a minute.
            ToolTipService.ShowDurationProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(60000));
            ToolTipService.ShowOnDisabledProperty.OverrideMetadata(
                typeof(FrameworkElement), new FrameworkPropertyMetadata(true));
        }

        /// <summary>Creates the application and installs crash handlers.</summary>
        public App()
        {
            // Created before the handlers are attached, so no handler can run without a
            // diagnostics object.
            _crashDiagnostics = PortableCrashDiagnostics.Create(AppContext.BaseDirectory);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // In the default mode, closing a startup dialog such as the already-running warning or
            // the recovery window could end the application before MainWindow exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            DesktopCommandLine commandLine = DesktopCommandLine.Parse(e.Args);
            DesktopLanguage.Initialize();
            // AppDomain.BaseDirectory is the per-process runner copy. Keep the
            // mutex in the stable portable root so copies cannot both win.
            string portableRoot = PeldedexPaths.Discover(AppContext.BaseDirectory).RootDirectory;
            ObsoleteLauncherCleanup.Run(portableRoot);
            PortableShortcut.Ensure(portableRoot, Environment.ProcessPath ?? string.Empty);
            // A restart releases it just before starting the new process.
            _singleInstance = new DesktopSingleInstance(portableRoot);
            // A false result means another process holds the lock and has been asked to come
            // forward, so this copy exits.
            if (!_singleInstance.TryAcquireOrActivate())
            {
                Shutdown();
                return;
            }
            // A portable office should run one console window. Packaged startup
            // smoke runs skip this check.
            if (!commandLine.PackagedStartupSmoke)
            {
                string? otherCommand = OtherPeldedexRunning.Detect(portableRoot);
                if (otherCommand is not null)
                {
                    DsmDialogWindow.ShowMessage(
                        null,
                        "Peldedex",
                        DesktopLanguage.Translate("Peldedex is already running"),
                        OtherPeldedexRunning.Message(otherCommand, DesktopLanguage.Translate),
                        DsmDialogKind.Warning);
                    Shutdown();
                    return;
                }
            }
            // A second launch brings the existing window forward instead of opening
            // a second copy. Runs on a background thread; hop to the UI thread.
            _singleInstance.ListenForActivation(() =>
            {
                // Avoids posting work to a dispatcher that is shutting down or has shut down.
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(() =>
                        DesktopWindowFocus.RequestActivation(MainWindow));
                }
            });
            // The pending record is cleared only if the recovery window was shown without
            // throwing. If showing it fails, the record stays for the next launch.
            if (_crashDiagnostics.TryGetPending(out CrashDiagnosticRecord? pending) &&
                pending is not null && TryShowRecoveryWindow(pending, isStartupRecovery: true))
            {
                _crashDiagnostics.ClearPending(pending);
            }
            var mainWindow = new MainWindow(commandLine.PackagedStartupSmoke);
            MainWindow = mainWindow;
            // Switched only after MainWindow is assigned, so closing the main window now ends the
            // application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _singleInstance?.Dispose();
            // Nulling the field lets the restart callback and this path each dispose at most once.
            _singleInstance = null;
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            // The flag is never reset, so only the first dispatcher exception gets recovery
            // handling. Every later one returns with Handled left false.
            if (Interlocked.Exchange(ref _fatalUiActive, 1) != 0)
            {
                return;
            }
            e.Handled = true;
            CrashDiagnosticRecord? diagnostic = _crashDiagnostics.TryRecordException(
                e.Exception,
                "WPF Dispatcher",
                requirePendingNotice: true);
            bool cleanupRequested = false;
            try
            {
                // Explicit mode keeps hiding the main window from ending the app. Shutdown(-1) in
                // the finally block ends the process even if something before it throws.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                MainWindow?.Hide();
                cleanupRequested = TryShowRecoveryWindow(diagnostic);
            }
            finally
            {
                if (cleanupRequested && diagnostic is not null)
                {
                    _crashDiagnostics.ClearPending(diagnostic);
                }
                Shutdown(-1);
            }
        }

        private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A non-Exception crash object is replaced by a placeholder, so none of its contents
            // are recorded.
            Exception exception = e.ExceptionObject as Exception ??
                new InvalidOperationException("The runtime reported a fatal non-Exception " +
                    "object. Its contents were intentionally not captured.");
            _crashDiagnostics.TryRecordException(
                exception,
                "AppDomain",
                requirePendingNotice: true);
        }

        private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            // Background task failures are recorded without requiring a pending notice and are
            // then marked observed.
            _crashDiagnostics.TryRecordException(
                e.Exception,
                "Unobserved background task",
                requirePendingNotice: false);
            e.SetObserved();
        }

        private bool RestartAfterCrash(CrashDiagnosticRecord? diagnostic)
        {
            if (diagnostic is not null)
            {
                // Clearing the record first stops the restarted process from offering recovery
                // again for the same crash.
                _crashDiagnostics.ClearPending(diagnostic);
            }
            // The callback releases the single-instance lock so the new process can acquire it.
            return DesktopRestart.TryStart(
                Environment.ProcessPath,
                () => { _singleInstance?.Dispose(); _singleInstance = null; });
        }

        private bool TryShowRecoveryWindow(
            CrashDiagnosticRecord? diagnostic,
            bool isStartupRecovery = false)
        {
            try
            {
                // Startup recovery gets no restart callback. The dialog is modal, and any
                // exception while showing it returns false, leaving the pending record in place.
                new CrashRecoveryWindow(
                    _crashDiagnostics,
                    diagnostic,
                    isStartupRecovery,
                    isStartupRecovery ? null : () => RestartAfterCrash(diagnostic))
                    .ShowDialog();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
