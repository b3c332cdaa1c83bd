/*
 * Launches one game process on Windows, watches it, and later retires it. CreateSuspended builds a
 * job bound to a completion port and three pipes, starts the process suspended, puts it in the
 * job, checks its kernel identity against the plan, and starts a long-running monitor that reads
 * the port. The code enforces this order: output drains begin before ResumeOnce, quiescence is
 * acknowledged before monitor retirement, and monitor retirement comes before resource completion.
 * The resumed, drainsBegun and saveExitWritten flags are set by compare-exchange, so each of those
 * steps happens once. The gate lock guards the drain facts and the job hint, which the drain tasks
 * and the monitor share with readers.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// The official game child: one suspended console process created from the frozen plan, with its
/// three standard handles on private pipes, alone in a job whose messages arrive on a completion
/// port. The owner resumes it once, drains its output, writes the fixed save/exit once, and retires
/// port, job, pipes, thread and process in that order after quiescence is acknowledged.
/// </summary>
internal sealed partial class WindowsConsoleOwnerChild : IConsoleOwnerGameSaveExitChild, IConsoleOwnerSuspendedChild
{
    /// <summary>
    /// Win32 creation flags: start the primary thread suspended, treat the environment block as
    /// UTF-16, and give the console child no window.
    /// </summary>
    private const uint CreateSuspendedFlag = 0x00000004;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;
    /// <summary>
    /// Makes the StdInput, StdOutput and StdError fields of the startup info take effect.
    /// </summary>
    private const int StartfUseStdHandles = 0x00000100;
    /// <summary>
    /// Cleared in Pipe on the owner's end, so the child inherits only its own end of each pipe.
    /// </summary>
    private const uint HandleFlagInherit = 0x00000001;
    /// <summary>
    /// Job information classes: 1 reads the accounting counters, 7 binds the completion port.
    /// </summary>
    private const int JobObjectBasicAccountingInformation = 1;
    private const int JobObjectAssociateCompletionPortInformation = 7;
    /// <summary>
    /// The job posts packets with this key, and MonitorJob counts only packets that carry it.
    /// </summary>
    private const nuint JobCompletionKey = 1;
    private const uint Infinite = 0xFFFFFFFF;

    private readonly ConsoleOwnerFrozenLaunchPlan plan;
    private readonly ConsoleOwnerGameOwnerLifetime lifetime;
    private readonly ConsoleOwnerGameOwnerLifetime.InitialAdmission initial;
    private readonly SafeProcessHandle process;
    private readonly SafeFileHandle thread;
    private readonly SafeFileHandle job;
    private readonly SafeFileHandle port;
    private readonly FileStream input;
    private readonly FileStream output;
    private readonly FileStream error;
    private readonly ConsoleOwnerGameChild identity;
    private readonly object gate = new();
    /// <summary>
    /// Each field is 0 or 1 and is raised by Interlocked.CompareExchange. Nothing shown ever sets
    /// one back to 0.
    /// </summary>
    private int resumed, drainsBegun, saveExitWritten;
    /// <summary>
    /// The latest stage reported by each drain task. These are written and read only under gate.
    /// </summary>
    private ConsoleOwnerOfficialDrainFact outputFact = new(ConsoleOwnerOfficialDrainStage.NotStarted, false);
    private ConsoleOwnerOfficialDrainFact errorFact = new(ConsoleOwnerOfficialDrainStage.NotStarted, false);
    private Task? outputDrain, errorDrain;
    private Task? monitor;
    /// <summary>
    /// hintRevision counts the job packets the monitor has seen. On each packet, hintChanged is
    /// completed and replaced, so a reader holding the old task wakes on the next packet.
    /// </summary>
    private long hintRevision;
    private TaskCompletionSource hintChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// retirementRequested is set before the retirement packet is posted. cleanPacket is set only
    /// when the monitor recognises that packet, and CompleteAcknowledgedResourceRetirement checks
    /// both.
    /// </summary>
    private volatile bool retirementRequested, cleanPacket;
    /// <summary>
    /// attempt tracks the single quiescence acknowledgment, close tracks the monitor wake and the
    /// disposals, and completed holds the result that CompletedResources.RequireRetained compares
    /// by reference.
    /// </summary>
    private ConsoleOwnerGameResourceAttempt? attempt;
    private ConsoleOwnerGameResourceCloseAttempt? close;
    private CompletedResources? completed;

    private WindowsConsoleOwnerChild(
        ConsoleOwnerFrozenLaunchPlan plan,
        ConsoleOwnerGameOwnerLifetime lifetime,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission initial,
        SafeProcessHandle process,
        SafeFileHandle thread,
        SafeFileHandle job,
        SafeFileHandle port,
        FileStream input,
        FileStream output,
        FileStream error,
        ConsoleOwnerGameChild identity)
    {
        this.plan = plan;
        this.lifetime = lifetime;
        this.initial = initial;
        this.process = process;
        this.thread = thread;
        this.job = job;
        this.port = port;
        this.input = input;
        this.output = output;
        this.error = error;
        this.identity = identity;
    }

    /// <summary>
    /// The owner must run on Windows in the binding's own Windows session before any child is made.
    /// </summary>
    internal static void RequireOfficialOwnerPreflight(ConsoleOwnerBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Console-owner games require Windows job objects.");
        // Compares the session of the current process with the one the binding names.
        if (new WindowsKernelProcessIdentityReader().GetCurrentSessionId() != binding.WindowsSession)
            throw new UnauthorizedAccessException("Game owner runs outside the bound Windows session.");
    }

    /// <summary>
    /// Creates the plan's executable suspended, assigns it to a fresh job before it can run, and
    /// records its kernel identity. The lifetime is asked first, so creation happens at most once.
    /// </summary>
    internal static WindowsConsoleOwnerChild CreateSuspended(
        ConsoleOwnerFrozenLaunchPlan plan,
        ConsoleOwnerGameOwnerLifetime lifetime,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission initial)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(lifetime);
        ArgumentNullException.ThrowIfNull(initial);
        // The lifetime gate is asked and the plan is claimed before any native object exists, so a
        // refusal leaves nothing to clean up.
        lifetime.RequireBeforeNativeCreate(initial, plan);
        plan.ClaimOnce();
        // Every native handle is added here as soon as it exists. On any failure, the catch
        // disposes the handles in reverse order of creation.
        var owned = new List<IDisposable>();
        try
        {
            var job = Own(owned, NativeMethods.ConsoleOwnerGameCreateJob(0, null));
            var port = Own(owned, NativeMethods.ConsoleOwnerGameCreatePort(-1, 0, 0, 1));
            var association = new NativeMethods.ConsoleOwnerGameJobCompletionPort
            {
                CompletionKey = (nint)JobCompletionKey,
                CompletionPort = port.DangerousGetHandle()
            };
            // The port is bound while the job is still empty, so messages about the process
            // assigned later reach the port.
            if (!NativeMethods.ConsoleOwnerGameSetJobPort(job, JobObjectAssociateCompletionPortInformation,
                    ref association, Marshal.SizeOf<NativeMethods.ConsoleOwnerGameJobCompletionPort>()))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The child's ends are inheritable; the owner's ends are not.
            var (inputRead, inputWrite) = Pipe(owned, childReads: true);
            var (outputRead, outputWrite) = Pipe(owned, childReads: false);
            var (errorRead, errorWrite) = Pipe(owned, childReads: false);
            var startup = new NativeMethods.ConsoleOwnerGameStartupInfo
            {
                Cb = Marshal.SizeOf<NativeMethods.ConsoleOwnerGameStartupInfo>(),
                Flags = StartfUseStdHandles,
                StdInput = inputRead.DangerousGetHandle(),
                StdOutput = outputWrite.DangerousGetHandle(),
                StdError = errorWrite.DangerousGetHandle()
            };
            // The command-line buffer is passed as a writable char array with an explicit NUL
            // terminator, not as a string.
            var commandLine = (plan.CommandLine + "\0").ToCharArray();
            // Handle inheritance is on so the child receives its pipe ends. Because the thread
            // starts suspended, none of the child's code runs before the job assignment and the
            // identity check below.
            if (!NativeMethods.ConsoleOwnerGameCreateProcess(plan.Executable, commandLine, 0, 0, true,
                    CreateSuspendedFlag | CreateUnicodeEnvironment | CreateNoWindow,
                    plan.EnvironmentBlock, plan.WorkingDirectory, ref startup, out var created))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The new handles are wrapped immediately, so every later throw in this method closes
            // them through the owned list.
            var process = Own(owned, new SafeProcessHandle(created.Process, ownsHandle: true));
            var thread = Own(owned, new SafeFileHandle(created.Thread, ownsHandle: true));
            if (!NativeMethods.ConsoleOwnerGameAssignToJob(job, process))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The child holds its own copies now; the owner keeps only its ends.
            inputRead.Dispose();
            outputWrite.Dispose();
            errorWrite.Dispose();
            var snapshot = new WindowsKernelProcessIdentityHandle(process).ReadIdentity();
            // The created process must still be running, have the process id returned at creation,
            // and run the plan's executable path, compared without regard to case.
            if (!snapshot.IsRunning || snapshot.ProcessId != created.ProcessId ||
                !string.Equals(snapshot.ExecutablePath, plan.Executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Created game child identity differs from the plan.");
            // The recorded identity joins the kernel snapshot, the thread id returned at creation,
            // and the plan's file identity.
            var recorded = new ConsoleOwnerGameChild(
                new ConsoleOwnerProcessIdentity(
                    snapshot.ProcessId, snapshot.StartedAtFileTimeUtc, snapshot.SessionId, snapshot.ExecutablePath),
                created.ThreadId,
                plan.FileIdentity);
            // A buffer size of 1 turns off FileStream buffering on the input, so each write goes
            // straight to the pipe. The output streams read in 4096-byte blocks.
            var child = new WindowsConsoleOwnerChild(plan, lifetime, initial, process, thread, job, port,
                new FileStream(inputWrite, FileAccess.Write, 1),
                new FileStream(outputRead, FileAccess.Read, 4096),
                new FileStream(errorRead, FileAccess.Read, 4096),
                recorded);
            // The monitor runs as LongRunning because it blocks without a timeout on the port. It
            // starts before the child is returned, so no job packet goes unread.
            child.monitor = Task.Factory.StartNew(child.MonitorJob, CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
            return child;
        }
        catch
        {
            // Disposes from last to first, undoing creation in reverse.
            for (var index = owned.Count - 1; index >= 0; index--) owned[index].Dispose();
            throw;
        }
    }

    public ConsoleOwnerGameChild RecordIdentity() => identity;

    public void RecheckSuspendedIdentity()
    {
        // Only valid before resume. After resume, callers use RecheckLiveIdentity.
        if (Volatile.Read(ref resumed) != 0)
            throw new InvalidOperationException("Game child already resumed.");
        RecheckLiveIdentity();
    }

    /// <summary>The retained process must still be running with the recorded kernel identity.</summary>
    public void RecheckLiveIdentity()
    {
        var snapshot = new WindowsKernelProcessIdentityHandle(process).ReadIdentity();
        var live = new ConsoleOwnerProcessIdentity(
            snapshot.ProcessId, snapshot.StartedAtFileTimeUtc, snapshot.SessionId, snapshot.ExecutablePath);
        // A fresh kernel read must match the recorded process identity exactly. A process that has
        // exited or changed fails here.
        if (!snapshot.IsRunning || live != identity.Process)
            throw new InvalidDataException("Retained game child identity changed or exited.");
    }

    /// <summary>The primary thread leaves its one creation suspension exactly once.</summary>
    public void ResumeOnce()
    {
        lifetime.RequireBeforeNativeResume(initial, plan, this);
        // Drains must already be running, because a child whose output pipe fills with no reader
        // would block on its writes.
        if (Volatile.Read(ref drainsBegun) == 0)
            throw new InvalidOperationException("Output drains must begin before resume.");
        // The flag is raised before the native call. A second caller is refused even while the
        // first is still resuming, and a failed resume cannot be retried.
        if (Interlocked.CompareExchange(ref resumed, 1, 0) != 0)
            throw new InvalidOperationException("Game child resume cannot be replayed.");
        var previous = NativeMethods.ConsoleOwnerGameResumeThread(thread);
        // The call returns the previous suspend count, or uint.MaxValue on failure. A value of 1
        // means the creation suspension was the only one. For example, 2 would mean the thread is
        // still suspended, and 0 that it was already running.
        if (previous == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (previous != 1) throw new InvalidDataException("Game child suspension count differs.");
    }

    public void WriteFixedSaveExitOnce(ConsoleOwnerGameWriteAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        // The admission is checked before the flag is raised, so a refused admission does not use
        // up the single write.
        admission.Recheck(identity, plan.RunId);
        if (Interlocked.CompareExchange(ref saveExitWritten, 1, 0) != 0)
            throw new InvalidOperationException("Fixed save/exit already written.");
        // The fixed bytes are written and flushed. The input stream is left open, so the child
        // sees no end of input from the owner.
        input.Write(Games.TerrariaConsoleSaveExitProvider.CopyFixedBytes());
        input.Flush();
    }

    internal void BeginOfficialOutputDrains()
    {
        // Refused after resume or on a second call. The order of the checks means a late call
        // never raises drainsBegun.
        if (Volatile.Read(ref resumed) != 0 ||
            Interlocked.CompareExchange(ref drainsBegun, 1, 0) != 0)
            throw new InvalidOperationException("Output drains begin once, before resume.");
        // Each drain writes its own fact field through the callback, always under gate.
        outputDrain = Drain(output, fact => outputFact = fact);
        errorDrain = Drain(error, fact => errorFact = fact);
    }

    /// <summary>
    /// Each returned task faults if its drain's read failed.
    /// </summary>
    internal (Task Stdout, Task Stderr) GetPrivateOutputCompletion()
    {
        if (outputDrain is null || errorDrain is null)
            throw new InvalidOperationException("Output drains never began.");
        return (outputDrain, errorDrain);
    }

    /// <summary>
    /// The plan must be this child's own, the child resumed with drains running, and its kernel
    /// identity unchanged. requireActiveJob also asks for a live process in the job; retainStream
    /// asks that the save/exit input is still held.
    /// </summary>
    internal void RequireOfficialGameRun(
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        bool requireActiveJob = false,
        bool retainStream = false)
    {
        RequirePlan(exactPlan);
        // The run must be resumed and its drains begun. For example, a child that is only
        // suspended fails here.
        if (Volatile.Read(ref resumed) != 1 || Volatile.Read(ref drainsBegun) != 1)
            throw new InvalidDataException("Official game run not resumed with drains.");
        // retainStream requires that the input is still writable and that the save/exit has not
        // been sent yet.
        if (retainStream && (!input.CanWrite || Volatile.Read(ref saveExitWritten) != 0))
            throw new InvalidDataException("Retained save/exit stream unavailable.");
        if (requireActiveJob)
        {
            RecheckLiveIdentity();
            // A count of 0 means every process in the job has ended.
            if (ReadOfficialJobAccounting(exactPlan).ActiveProcesses == 0)
                throw new InvalidDataException("Official game job has no active process.");
        }
    }

    /// <summary>The suspended child must be the one and only process the job ever held.</summary>
    internal void RequireSoleOfficialSuspendedWriter(ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequirePlan(exactPlan);
        RecheckSuspendedIdentity();
        var accounting = ReadOfficialJobAccounting(exactPlan);
        // TotalProcesses counts every process ever assigned. A total of 2 fails even if the second
        // process has already exited.
        if (accounting.TotalProcesses != 1 || accounting.ActiveProcesses != 1)
            throw new InvalidDataException("Suspended game child is not the sole official writer.");
    }

    internal ConsoleOwnerOfficialJobAccounting ReadOfficialJobAccounting(ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequirePlan(exactPlan);
        // Reads the job's accounting counters through the job handle the child holds.
        if (!NativeMethods.ConsoleOwnerGameQueryJobAccounting(job, JobObjectBasicAccountingInformation,
                out var value, Marshal.SizeOf<NativeMethods.ConsoleOwnerGameJobAccounting>(), 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return new ConsoleOwnerOfficialJobAccounting(
            value.TotalProcesses, value.ActiveProcesses, value.TotalTerminatedProcesses);
    }

    internal ConsoleOwnerRetainedJobHint ReadOfficialJobHint(ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequirePlan(exactPlan);
        // Under gate, the revision and its task form a matched pair. The hint counts as active
        // only while the monitor runs and retirement has not been asked for.
        lock (gate)
            return new ConsoleOwnerRetainedJobHint(
                hintRevision, monitor is { IsCompleted: false } && !retirementRequested, hintChanged.Task);
    }

    internal ConsoleOwnerOfficialDrainFacts ReadOfficialDrainFacts(ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequirePlan(exactPlan);
        lock (gate) return new ConsoleOwnerOfficialDrainFacts(outputFact, errorFact);
    }

    /// <summary>
    /// Completes with the exit code and the exact terminal tuple, read twice, of the retained child.
    /// </summary>
    internal async Task<ConsoleOwnerGameExit> WaitForRetainedGameExitAsync()
    {
        // The event wraps the process handle without owning it (false), so disposing the event
        // leaves the retained handle open. The handle is signalled when the process exits.
        using (var exited = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), false) })
        {
            var signaled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // A one-shot registration with no timeout. It is always unregistered before the event
            // is disposed.
            var registration = ThreadPool.RegisterWaitForSingleObject(
                exited, (_, _) => signaled.TrySetResult(), null, Timeout.Infinite, true);
            try { await signaled.Task.ConfigureAwait(false); }
            finally { registration.Unregister(null); }
        }
        return ReadExit();
    }

    /// <summary>
    /// Measures quiescence (exact exit, both drains at normal end, an empty job read twice) and
    /// journals the retirement intent once. False when the journal refused the intent.
    /// </summary>
    internal bool TryAcknowledgeOfficialQuiescence(
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore store)
    {
        RequirePlan(exactPlan);
        // attempt is set before the journal call, so replay is barred after refusal, after
        // failure, and after success.
        if (attempt is not null)
            throw new InvalidOperationException("Quiescence acknowledgment cannot be replayed.");
        // Reads the journal first, then the job accounting before and after the exit and drain
        // reads, so the policy sees the job on both sides of them.
        var original = store.Read(exactPlan.Binding);
        var first = ReadOfficialJobAccounting(exactPlan);
        var exit = ReadExit();
        var drains = ReadOfficialDrainFacts(exactPlan);
        var second = ReadOfficialJobAccounting(exactPlan);
        ConsoleOwnerGameQuiescencePolicy.RequireMeasurements(original, exit, drains, first, second);
        // The ticket id is a fresh GUID, and the observed time comes from the monotonic tick
        // clock.
        var current = attempt = new ConsoleOwnerGameResourceAttempt(original, Guid.NewGuid(), Clock());
        current.Begin();
        try
        {
            // The store gets the revision, stop request and owner epoch read above. A false result
            // is recorded as a refusal.
            if (!store.TryPrepareResourceRetirement(exactPlan.Binding, original.Revision,
                    original.Stop!.RequestId, original.Stop.OwnerEpoch, current.Id, current.ObservedMilliseconds))
            {
                current.Refuse();
                return false;
            }
            current.Acknowledge(store.Read(exactPlan.Binding));
            return true;
        }
        catch
        {
            // An exception after Begin leaves the journal outcome unknown, so an attempt that is
            // still Attempted becomes uncertain rather than refused.
            if (current.Stage == ConsoleOwnerGameResourceAttemptStage.Attempted) current.MarkUncertain();
            throw;
        }
    }

    /// <summary>Wakes the job monitor with the retirement packet and returns the monitor to join.</summary>
    internal Task BeginAcknowledgedMonitorRetirement(
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore store)
    {
        RequirePlan(exactPlan);
        // Requires an acknowledged quiescence and no earlier close, so the wake happens at most
        // once.
        if (attempt?.Stage != ConsoleOwnerGameResourceAttemptStage.Acknowledged || close is not null)
            throw new InvalidOperationException("Acknowledged retirement intent absent or replayed.");
        ConsoleOwnerGameResourceClosePolicy.RequireIntent(store.Read(exactPlan.Binding));
        close = new ConsoleOwnerGameResourceCloseAttempt();
        close.BeginWake();
        // The flag is raised before the packet is posted, so the monitor already sees it as
        // requested when it dequeues the packet.
        retirementRequested = true;
        if (!NativeMethods.ConsoleOwnerGamePostPortPacket(port, 0, ConsoleOwnerGameResourceClosePolicy.RetirementCompletionKey, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // The caller joins this task. It faults if the monitor's port wait failed.
        return monitor ?? throw new InvalidDataException("Retained job monitor absent.");
    }

    /// <summary>
    /// After a clean monitor join and a positively empty job, disposes port, job, input, output,
    /// error, thread and process in that order, then journals completion. Null when the journal
    /// refused the completion.
    /// </summary>
    internal CompletedResources? CompleteAcknowledgedResourceRetirement(
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore store)
    {
        RequirePlan(exactPlan);
        var attempt = close ?? throw new InvalidOperationException("Monitor retirement never began.");
        attempt.ObserveJoined();
        // A clean join requires that retirement was requested, that the monitor saw the retirement
        // packet, and the monitor task itself.
        ConsoleOwnerGameResourceClosePolicy.RequireCleanJoin(retirementRequested, cleanPacket, monitor);
        // The job must be empty right before anything is closed.
        ConsoleOwnerGameResourceClosePolicy.RequireEmpty(ReadOfficialJobAccounting(exactPlan));
        var intent = store.Read(exactPlan.Binding);
        ConsoleOwnerGameResourceClosePolicy.RequireIntent(intent);
        attempt.BeginClosing();
        // Closes the port and job first, then the owner's three pipe streams, then the thread and
        // process handles. Each step is recorded, so a failure partway shows how far closing got.
        Dispose(attempt, ConsoleOwnerGameManagedDisposal.Port, port);
        Dispose(attempt, ConsoleOwnerGameManagedDisposal.Job, job);
        Dispose(attempt, ConsoleOwnerGameManagedDisposal.Input, input);
        Dispose(attempt, ConsoleOwnerGameManagedDisposal.Output, output);
        Dispose(attempt, ConsoleOwnerGameManagedDisposal.Error, error);
        Dispose(attempt, ConsoleOwnerGameManagedDisposal.Thread, thread);
        Dispose(attempt, ConsoleOwnerGameManagedDisposal.Process, process);
        attempt.FinishManagedDisposal();
        attempt.BeginCompletion();
        var retiredAt = Clock();
        // On refusal this returns null with every handle already disposed, and the close attempt
        // is never marked completed.
        if (!store.TryAcknowledgeResourceRetirement(exactPlan.Binding, intent.Revision,
                intent.Stop!.RequestId, intent.Stop.OwnerEpoch, intent.Resources!.TicketId, retiredAt))
            return null;
        var done = store.Read(exactPlan.Binding);
        attempt.AcknowledgeCompletion(intent, done, retiredAt);
        // completed is stored so CompletedResources.RequireRetained can match this exact object.
        return completed = new CompletedResources(this, exactPlan, store, done);
    }

    /// <summary>Marks whichever retirement step is in flight uncertain; a settled one stays.</summary>
    internal void MarkOfficialResourceRetirementUncertain(
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore store)
    {
        RequirePlan(exactPlan);
        ArgumentNullException.ThrowIfNull(store);
        // Only stages still in flight change. An attempt that is acknowledged or refused stays as
        // it is, and so does a close that is inactive or completed.
        if (attempt?.Stage == ConsoleOwnerGameResourceAttemptStage.Attempted) attempt.MarkUncertain();
        if (close is { Stage: not (ConsoleOwnerGameResourceCloseStage.Inactive
                or ConsoleOwnerGameResourceCloseStage.CompletedAcknowledged) })
            close.MarkUncertain();
    }

    private ConsoleOwnerGameExit ReadExit()
    {
        // The exit identity is read before and after the exit code. Both reads must give the same
        // terminal tuple for the recorded process, and the exit time comes from the first read.
        var first = ConsoleOwnerRetainedExitIdentity.Read(process);
        if (!NativeMethods.ConsoleOwnerGameGetExitCode(process, out var code))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var second = ConsoleOwnerRetainedExitIdentity.Read(process);
        RequireTerminalTuple(first, second, identity.Process);
        return new ConsoleOwnerGameExit(code, first.ExitedAtFileTimeUtc);
    }

    /// <summary>
    /// Job messages bump the hint; the requested retirement packet ends the monitor cleanly.
    /// </summary>
    private void MonitorJob()
    {
        while (true)
        {
            // Waits with no timeout. A failure throws, which faults the monitor, and cleanPacket
            // stays false.
            if (!NativeMethods.ConsoleOwnerGameGetPortPacket(port, out var message, out var key, out var value, Infinite))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The retirement check comes first, so the retirement packet is never counted as a job
            // message.
            if (ConsoleOwnerGameResourceClosePolicy.IsRetirementPacket(key, message, value, retirementRequested))
            {
                cleanPacket = true;
                return;
            }
            // Packets with any other key are ignored and do not bump the hint.
            if (key != JobCompletionKey) continue;
            TaskCompletionSource changed;
            // The revision and the task are swapped together under gate. The old task is completed
            // outside the lock, and its continuations run asynchronously, off this thread.
            lock (gate)
            {
                hintRevision++;
                changed = hintChanged;
                hintChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            changed.TrySetResult();
        }
    }

    /// <summary>The output is read to its end and discarded; Truncated says some bytes were dropped.</summary>
    private Task Drain(FileStream stream, Action<ConsoleOwnerOfficialDrainFact> record)
    {
        // Pending is recorded before the task starts, so a read right after
        // BeginOfficialOutputDrains never sees NotStarted.
        lock (gate) record(new(ConsoleOwnerOfficialDrainStage.Pending, false));
        return Task.Run(async () =>
        {
            var buffer = new byte[4096];
            var dropped = false;
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0) dropped = true;
                lock (gate) record(new(ConsoleOwnerOfficialDrainStage.NormalEof, dropped));
            }
            catch
            {
                // The failure is recorded before the rethrow, which faults the drain task.
                lock (gate) record(new(ConsoleOwnerOfficialDrainStage.Failed, dropped));
                throw;
            }
        });
    }

    private void RequirePlan(ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        // Compares by reference, so an equal but different plan object is refused.
        if (!ReferenceEquals(plan, exactPlan))
            throw new UnauthorizedAccessException("Game child plan differs.");
    }

    /// <summary>
    /// Milliseconds from Environment.TickCount64, cast to ulong. This is a monotonic count, not a
    /// wall-clock time.
    /// </summary>
    private static ulong Clock() => unchecked((ulong)Environment.TickCount64);

    private static void Dispose(ConsoleOwnerGameResourceCloseAttempt attempt, ConsoleOwnerGameManagedDisposal step, IDisposable value)
    {
        value.Dispose();
        attempt.RecordManagedDisposal(step);
    }

    private static T Own<T>(List<IDisposable> owned, T handle) where T : SafeHandle
    {
        // The handle joins owned before the validity check, so even an invalid handle is disposed
        // on the failure path.
        owned.Add(handle);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        return handle;
    }

    private static (SafeFileHandle Read, SafeFileHandle Write) Pipe(List<IDisposable> owned, bool childReads)
    {
        var attributes = new NativeMethods.ConsoleOwnerGameSecurityAttributes
        {
            Length = Marshal.SizeOf<NativeMethods.ConsoleOwnerGameSecurityAttributes>(),
            InheritHandle = true
        };
        // Both ends are created inheritable. The call below clears inheritance on the owner's end:
        // the write end when the child reads, otherwise the read end.
        if (!NativeMethods.ConsoleOwnerGameCreatePipe(out var read, out var write, ref attributes, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        owned.Add(read);
        owned.Add(write);
        if (!NativeMethods.ConsoleOwnerGameSetHandleInformation(childReads ? write : read, HandleFlagInherit, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return (read, write);
    }

    /// <summary>
    /// The journaled completion of this child's resource retirement: the proof later D steps hold.
    /// </summary>
    internal sealed class CompletedResources
    {
        private readonly WindowsConsoleOwnerChild child;
        private readonly ConsoleOwnerFrozenLaunchPlan plan;
        private readonly ConsoleOwnerGameSessionStore store;
        private readonly ConsoleOwnerGameReceipt completion;

        internal CompletedResources(
            WindowsConsoleOwnerChild child,
            ConsoleOwnerFrozenLaunchPlan plan,
            ConsoleOwnerGameSessionStore store,
            ConsoleOwnerGameReceipt completion)
        {
            this.child = child;
            this.plan = plan;
            this.store = store;
            this.completion = completion;
        }

        /// <summary>The exact child, plan and journal still hold this acknowledged completion.</summary>
        internal void RequireRetained(
            WindowsConsoleOwnerChild exactChild,
            ConsoleOwnerFrozenLaunchPlan exactPlan,
            ConsoleOwnerGameSessionStore exactStore)
        {
            // Besides matching the child, plan and store, the child must still hold this very
            // object as its completed resources.
            if (!ReferenceEquals(child, exactChild) || !ReferenceEquals(plan, exactPlan) ||
                !ReferenceEquals(store, exactStore) || !ReferenceEquals(child.completed, this))
                throw new UnauthorizedAccessException("Completed game resources differ.");
            Recheck();
        }

        internal void Recheck()
        {
            // The close must have reached CompletedAcknowledged, and the journal's binding, run,
            // child and resources must still equal the completion receipt.
            if (child.close?.Stage != ConsoleOwnerGameResourceCloseStage.CompletedAcknowledged)
                throw new InvalidDataException("Completed resource retirement uncertain.");
            var current = store.Read(plan.Binding);
            if (current.Binding != completion.Binding || current.RunId != completion.RunId ||
                current.Child != completion.Child || current.Resources != completion.Resources)
                throw new InvalidDataException("Completed resource journal changed.");
        }

        /// <summary>D proceeds only under the original stop these resources completed for.</summary>
        internal void ObserveOriginalStopForD(ConsoleOwnerGameCommand.DTicket ticket)
        {
            ArgumentNullException.ThrowIfNull(ticket);
            // The ticket must refer to this completion before the stop is compared.
            ticket.RequireCompletedResourceReference(this);
            Recheck();
            var current = store.Read(plan.Binding);
            // The stop request id, owner epoch and exit must match those at completion. With
            // null-conditional access, a stop that is absent both times compares equal.
            if (current.Stop?.RequestId != completion.Stop?.RequestId ||
                current.Stop?.OwnerEpoch != completion.Stop?.OwnerEpoch ||
                current.Stop?.Exit != completion.Stop?.Exit)
                throw new InvalidDataException("Original stop changed before D.");
        }
    }
}
