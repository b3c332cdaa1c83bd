using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Peldedex.Core.Paths;
using Peldedex.Core.WindowsIntegration;
using Peldedex.Service.Firewall;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>
/// Registers and uses the Peldedex service installation's own task for running its elevated firewall broker.
///
/// Without the task, Windows asks for administrator approval once per session; with it, the approval is given once,
/// when registering, and Task Scheduler then launches the elevated broker the service asks for.
///
/// It is driven through the Task Scheduler COM service (Schedule.Service), late bound from its ProgID.
/// </summary>
internal sealed class WindowsElevatedBrokerTaskScheduler : IElevatedBrokerTaskScheduler
{
    // Create or replace the task.
    private const int TaskCreateOrUpdate = 6;

    // Task states, from Schedule.Service.
    private const int TaskStateQueued = 2;
    private const int TaskStateRunning = 4;

    // HRESULT for a task, a folder, or an action that does not exist.
    private const int ErrorFileNotFound = unchecked((int)0x80070002);

    /// <summary>
    /// Internal so that other code can tell the not-registered status apart by its detail text.
    /// </summary>
    internal const string NotRegisteredDetail = "Not registered: Windows asks for administrator approval once per Peldedex session.";

    private readonly PeldedexPaths _paths;
    private readonly ILogger<WindowsElevatedBrokerTaskScheduler> _logger;

    public WindowsElevatedBrokerTaskScheduler(PeldedexPaths paths, ILogger<WindowsElevatedBrokerTaskScheduler> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Whether the broker task exists and describes the current installation exactly.
    ///
    /// A task whose action, sign-in type, run level, or owner differs is not used: running it could start something
    /// other than this broker.
    /// </summary>
    public ElevatedBrokerTaskStatus Describe()
    {
        var definition = ElevatedBrokerTaskRules.For(_paths);

        // Scheduler and binding failures become a status rather than an exception. Any other
        // exception still surfaces to the caller.
        try
        {
            var service = Connect();
            var task = GetTask(service, definition);
            if (task is null)
            {
                return new ElevatedBrokerTaskStatus(
                    Registered: false,
                    Usable: false,
                    TaskPath: definition.TaskPath,
                    Detail: NotRegisteredDetail);
            }

            var observed = Observe(task);
            var mismatch = ElevatedBrokerTaskRules.FindMismatch(definition, observed, CurrentUserIds());
            if (mismatch is null)
            {
                return new ElevatedBrokerTaskStatus(
                    Registered: true,
                    Usable: true,
                    TaskPath: definition.TaskPath,
                    Detail: "Registered: Peldedex starts its firewall helper through the Windows task, without a prompt.");
            }

            return new ElevatedBrokerTaskStatus(
                Registered: true,
                Usable: false,
                TaskPath: definition.TaskPath,
                Detail: $"Registered but not used because {mismatch}. Remove the task and register it again.");
        }
        catch (Exception ex) when (IsSchedulerFailure(ex))
        {
            // Only the exception type is logged, not its message.
            _logger.LogWarning("Task Scheduler could not describe the Peldedex firewall broker task ({ExceptionType})", ex.GetType().Name);
            return new ElevatedBrokerTaskStatus(
                Registered: false,
                Usable: false,
                TaskPath: definition.TaskPath,
                Detail: $"Not available: Task Scheduler could not be read ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// Creates the task, owned by the installing Windows account, named for this installation, running its
    /// elevated broker with that account's interactive token.
    /// </summary>
    public void Register()
    {
        var definition = ElevatedBrokerTaskRules.For(_paths);

        // Checked first, so a task is never registered pointing at an executable that is absent.
        if (!File.Exists(definition.ExecutablePath))
        {
            throw new FileNotFoundException("The Peldedex.Service executable for this root is missing.", definition.ExecutablePath);
        }

        using var identity = WindowsIdentity.GetCurrent();
        var userId = identity.User?.Value
            ?? throw new InvalidOperationException("The current Windows account has no security identifier.");

        dynamic service = Connect();

        // Peldedex's own folder, so Task Scheduler shows nothing else there.
        dynamic root = service.GetFolder(@"\");
        dynamic folder;
        try
        {
            // TrimStart makes the name relative to the root folder, as GetFolder and CreateFolder
            // on a folder expect.
            folder = root.GetFolder(@"\Peldedex".TrimStart('\\'));
        }
        catch (Exception ex) when (IsNotFound(ex))
        {
            folder = root.CreateFolder(@"\Peldedex".TrimStart('\\'));
        }

        dynamic task = service.NewTask(0);

        task.RegistrationInfo.Author = "Peldedex";
        task.RegistrationInfo.Description =
            "Starts this Peldedex installation's elevated Windows Firewall helper on demand, so Peldedex does not " +
            "ask for administrator approval every session. Registered from Peldedex's Admin Approval card at the " +
            "owner's request; remove it there.";

        task.Principal.UserId = userId;
        task.Principal.LogonType = 3;     // TASK_LOGON_INTERACTIVE_TOKEN: this account, signed in, nothing stored — so no password is ever used
        task.Principal.RunLevel = 1;      // TASK_RUNLEVEL_HIGHEST: elevated

        var settings = task.Settings;
        settings.AllowDemandStart = true;
        settings.DisallowStartIfOnBatteries = false;
        settings.StopIfGoingOnBatteries = false;
        settings.RunOnlyIfNetworkAvailable = false;
        // No missed-start catch-up. The task is meant to run only when started on demand.
        settings.StartWhenAvailable = false;
        settings.Hidden = false;
        settings.Enabled = true;
        settings.AllowHardTerminate = true;
        // With no time limit, a broker that stays up for a whole session is not ended by Task
        // Scheduler.
        settings.ExecutionTimeLimit = "PT0S";      // unlimited
        // Parallel instances let a new start go through even while an earlier broker is still
        // running.
        settings.MultipleInstances = 0;            // TASK_INSTANCES_PARALLEL

        dynamic action = task.Actions.Create(0);   // TASK_ACTION_EXEC
        action.Path = definition.ExecutablePath;
        action.Arguments = definition.Arguments;
        action.WorkingDirectory = definition.WorkingDirectory;

        // Logon type 3 matches the principal. User and password stay null because an
        // interactive-token task stores no credentials.
        folder.RegisterTaskDefinition(definition.Name, task, TaskCreateOrUpdate, null, null, 3, null);

        _logger.LogInformation("Registered the Peldedex firewall broker task {TaskPath}", definition.TaskPath);
    }

    public void Unregister()
    {
        var definition = ElevatedBrokerTaskRules.For(_paths);
        dynamic service = Connect();
        try
        {
            dynamic folder = service.GetFolder(definition.FolderPath);
            // Only a missing task is absorbed, so removing twice is harmless. Access or other
            // errors reach the caller.
            folder.DeleteTask(definition.Name, 0);
            _logger.LogInformation("Removed the Peldedex firewall broker task {TaskPath}", definition.TaskPath);
        }
        catch (Exception ex) when (IsNotFound(ex))
        {
            // Already removed.
        }
    }

    /// <summary>
    /// Starts the task and returns a handle on it, or null when the task is not registered, is not used, or will
    /// not run — which is when Windows asks for approval instead.
    /// </summary>
    public IElevatedProcessHandle? TryRun(string pipeName)
    {
        // Validated before use, because the name becomes the task's run parameter and reaches the
        // broker's command line.
        ElevationAuthorizationPipe.ValidateName(pipeName);

        var definition = ElevatedBrokerTaskRules.For(_paths);

        try
        {
            dynamic service = Connect();
            dynamic? task = GetTask(service, definition);
            if (task is null)
            {
                return null;
            }

            // Only a task that still describes this installation is used: a changed executable path or
            // working directory would point the launch at something other than this broker.
            ElevatedBrokerTaskObservation observed = Observe(task);
            // The mismatch is checked again at every start, not only in Describe, because the task
            // can be edited between the two.
            if (ElevatedBrokerTaskRules.FindMismatch(definition, observed, CurrentUserIds()) is { } mismatch)
            {
                _logger.LogWarning(
                    "The Peldedex firewall broker task {TaskPath} is not used because {Mismatch}; asking Windows for approval instead",
                    definition.TaskPath, mismatch);
                return null;
            }

            // The connection name is passed as the task's run parameter.
            dynamic running = task;
            // Flags 0, session 0 and a null user run it as the registered principal. The pipe name
            // is the single run parameter.
            running.RunEx(pipeName, 0, 0, null);

            // The handle keeps the same task object and answers by polling its state, so nothing
            // here waits for the broker.
            return new ScheduledTaskProcessHandle(task);
        }
        catch (Exception ex) when (IsSchedulerFailure(ex))
        {
            _logger.LogWarning("The Peldedex firewall broker task could not be started ({ExceptionType}); asking Windows for approval instead", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Whether the exception is Task Scheduler reporting that the task or folder is absent.
    /// </summary>
    private static bool IsNotFound(Exception exception)
        => exception is FileNotFoundException
            || exception is DirectoryNotFoundException
            || (exception is COMException com && com.HResult == ErrorFileNotFound);

    /// <summary>
    /// The task scheduler COM service, connected to the local machine.
    ///
    /// Late bound from its ProgID rather than referencing a type library.
    /// </summary>
    private static object Connect()
    {
        var serviceType = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!;
        object service = Activator.CreateInstance(serviceType)!;
        ((dynamic)service).Connect();
        return service;
    }

    /// <summary>
    /// This installation's task, or null when it is not registered. Task path and name are both deterministic, so the
    /// task is found by where it must be rather than searched for.
    /// </summary>
    private static object? GetTask(object service, ElevatedBrokerTaskDefinition definition)
    {
        try
        {
            dynamic root = service;
            dynamic folder = root.GetFolder(definition.FolderPath);
            dynamic task = folder.GetTask(definition.Name);
            return task;
        }
        catch (Exception ex) when (IsNotFound(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// The settings of a registered task, in plain values, for classification.
    ///
    /// Triggers are counted only: a task that looks right while running on a schedule is not this installation's broker.
    /// </summary>
    private static ElevatedBrokerTaskObservation Observe(object taskObject)
    {
        dynamic task = taskObject;
        dynamic definition = task.Definition;
        dynamic principal = definition.Principal;
        dynamic actions = definition.Actions;
        // Actions is 1-based, so the first action is Item(1). The count is kept so the rules can
        // reject a task with more than one action.
        var actionCount = (int)actions.Count;

        // -1 marks a task with no action at all, distinct from the exec type 0.
        var actionType = -1;
        string? executablePath = null;
        string? arguments = null;
        string? workingDirectory = null;
        if (actionCount >= 1)
        {
            dynamic? action = actions.Item(1);
            actionType = (int)action.Type;
            if (actionType == 0) // TASK_ACTION_EXEC
            {
                // Only an exec action can be the launcher; a message-box or COM-handler action is not, and is
                // left without path, arguments, or working directory.
                executablePath = (string?)action.Path;
                arguments = (string?)action.Arguments;
                workingDirectory = (string?)action.WorkingDirectory;
            }
        }

        // Only the count of triggers is taken. Any trigger means the task also runs on a schedule.
        dynamic triggers = definition.Triggers;

        return new ElevatedBrokerTaskObservation(
            (string)principal.UserId,
            (int)principal.LogonType,
            (int)principal.RunLevel,
            (bool)task.Enabled,
            (int)triggers.Count,
            actionCount,
            actionType,
            executablePath,
            arguments,
            workingDirectory);
    }

    private static string[] CurrentUserIds()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // The array always has two entries: an empty string stands in when there is no security
        // identifier. Both the identifier and the account name are given, because the principal's
        // UserId may hold either form.
        return [identity.User?.Value ?? string.Empty, identity.Name];
    }

    /// <summary>
    /// Whether the failure is Task Scheduler's or the late binding's, rather than a bug in this code.
    ///
    /// Task Scheduler's own error codes are <see cref="COMException"/>; late binding can also surface
    /// <see cref="InvalidCastException"/>, <see cref="InvalidOperationException"/>, <see cref="RuntimeBinderException"/>,
    /// and a task it refuses to open is <see cref="UnauthorizedAccessException"/>. Anything else still surfaces.
    /// </summary>
    private static bool IsSchedulerFailure(Exception exception)
        => exception is COMException
            or InvalidCastException
            or InvalidOperationException
            or UnauthorizedAccessException
            or FileNotFoundException
            or DirectoryNotFoundException
            or RuntimeBinderException;

    /// <summary>
    /// A started task, as an <see cref="IElevatedProcessHandle"/>.
    ///
    /// Task Scheduler hands over no process handle, so exit, exit code, and termination are the task's state,
    /// last result, and stop.
    /// </summary>
    private sealed class ScheduledTaskProcessHandle : IElevatedProcessHandle
    {
        // How long a task may be reported as not yet running before its start is considered to have failed,
        // rather than not yet begun.
        private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(10);

        private readonly Stopwatch _since;
        private bool _sawRunning;
        private dynamic _task;

        public ScheduledTaskProcessHandle(object task)
        {
            _task = task;
            // Timing starts when the handle is made, right after RunEx, which is what the start
            // grace is measured from.
            _since = Stopwatch.StartNew();
        }

        public bool HasExited
        {
            get
            {
                dynamic task = _task;
                int state;
                try
                {
                    state = (int)task.State;
                }
                catch (Exception ex) when (IsSchedulerFailure(ex))
                {
                    // An unreadable state counts as exited, so WaitForExitAsync ends instead of
                    // polling a task it can no longer see.
                    return true;
                }

                // Queued counts as running, so a task that Task Scheduler has accepted but not yet
                // launched is never reported as exited.
                if (state is TaskStateQueued or TaskStateRunning)
                {
                    _sawRunning = true;
                    return false;
                }

                // Not running: either not yet started, or already finished. Finished only counts once it has been
                // seen running, or once it has been clearly not coming.
                return _sawRunning || _since.Elapsed > StartGrace;
            }
        }

        public int ExitCode
        {
            get
            {
                try
                {
                    dynamic task = _task;
                    return (int)task.LastTaskResult;
                }
                catch (Exception ex) when (IsSchedulerFailure(ex))
                {
                    // -1 stands for a last result that could not be read. It is not a code the
                    // task returned.
                    return -1;
                }
            }
        }

        public async Task WaitForExitAsync(CancellationToken cancellationToken)
        {
            while (!HasExited)
            {
                // Polls every 200 ms. Cancelling the token throws out of the wait; the task itself
                // is not stopped by it.
                await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken).ConfigureAwait(false);
            }
        }

        public void Kill(bool entireProcessTree)
        {
            try
            {
                dynamic task = _task;
                // Stops every running instance of the task. entireProcessTree has no effect here,
                // because Task Scheduler decides what is stopped.
                task.Stop(0);
            }
            catch (Exception ex) when (IsSchedulerFailure(ex))
            {
                // Stopping a task that already finished is not a failure the caller can act on.
            }
        }

        /// <summary>Lets go of the task's COM object; the task itself keeps running.</summary>
        public void Dispose()
        {
            object? task = _task;
            _task = null;
            if (task is not null && Marshal.IsComObject(task))
            {
                Marshal.FinalReleaseComObject(task);
            }
        }
    }
}
