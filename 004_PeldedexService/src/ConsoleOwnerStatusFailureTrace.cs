/*
 * Tracks progress through an ordered series of console-owner diagnostic phases and, when an error
 * occurs, captures the active phase, the last completed phase and a coarse category of the
 * exception. Begin and Complete must alternate, and each new phase must be exactly one step past
 * the last completed one. TryWrite ties these together: it snapshots, validates and passes the
 * result to a caller-supplied writer, returning false instead of throwing so the caller's own
 * failure stays the reported one.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service;

internal sealed class ConsoleOwnerStatusFailureTrace
{
    /// <summary>
    /// Both fields start at the enum default; they are equal whenever no phase is in progress.
    /// </summary>
    ConsoleOwnerStatusFailurePhase _active;
    ConsoleOwnerStatusFailurePhase _completed;

    internal void Begin(ConsoleOwnerStatusFailurePhase phase)
    {
        // Begin is allowed only when the previous phase has completed and the requested phase is
        // the next numeric value, e.g. after phase 2 completes only phase 3 may begin, and
        // beginning twice throws.
        if (
            !Enum.IsDefined(phase)
            || phase is ConsoleOwnerStatusFailurePhase.None
            || phase != _completed + 1
            || _active != _completed
        )
            throw new InvalidDataException(
                "Console-owner diagnostic phase order invalid."
            );
        _active = phase;
    }

    internal void Complete()
    {
        // Complete needs an active phase one past the completed one, so calling it twice in a row
        // throws.
        if (
            _active is ConsoleOwnerStatusFailurePhase.None
            || _active != _completed + 1
        )
            throw new InvalidDataException(
                "Console-owner diagnostic completion order invalid."
            );
        _completed = _active;
    }

    internal ConsoleOwnerStatusFailureSnapshot Snapshot(Exception error)
    {
        var active = _active;
        var completed = _completed;
        // The first matching arm wins, so derived exceptions take their base's category, e.g.
        // ArgumentNullException maps to Arguments.
        var category = error switch
        {
            InvalidDataException => ConsoleOwnerStatusFailureCategory.InvalidData,
            IOException => ConsoleOwnerStatusFailureCategory.Io,
            UnauthorizedAccessException => ConsoleOwnerStatusFailureCategory
                .Unauthorized,
            ArgumentException => ConsoleOwnerStatusFailureCategory.Arguments,
            InvalidOperationException => ConsoleOwnerStatusFailureCategory
                .InvalidState,
            Win32Exception => ConsoleOwnerStatusFailureCategory.Native,
            CryptographicException => ConsoleOwnerStatusFailureCategory
                .Cryptography,
            OperationCanceledException => ConsoleOwnerStatusFailureCategory
                .Canceled,
            TimeoutException => ConsoleOwnerStatusFailureCategory.Timeout,
            _ => ConsoleOwnerStatusFailureCategory.Unknown,
        };
        return new ConsoleOwnerStatusFailureSnapshot(
            active,
            completed,
            category
        );
    }

    internal static void Validate(ConsoleOwnerStatusFailureSnapshot value)
    {
        // A valid snapshot has its active phase either equal to the last completed phase or
        // exactly one ahead of it.
        if (
            value is null
            || !Enum.IsDefined(value.ActivePhase)
            || !Enum.IsDefined(value.LastCompletedPhase)
            || !Enum.IsDefined(value.Category)
            || value.ActivePhase is ConsoleOwnerStatusFailurePhase.None
            || value.LastCompletedPhase > value.ActivePhase
            || value.ActivePhase > value.LastCompletedPhase + 1
        )
            throw new InvalidDataException(
                "Console-owner diagnostic snapshot invalid."
            );
    }

    // Diagnostic persistence is secondary telemetry. Its failures must not
    // mask the Windows Service admission failure that the caller is declaring.
    internal static bool TryWrite(
        ConsoleOwnerStatusFailureTrace? trace,
        Exception error,
        Action<ConsoleOwnerStatusFailureSnapshot> write
    )
    {
        // Without a trace nothing is written and the caller sees false.
        if (trace is null)
            return false;
        try
        {
            var snapshot = trace.Snapshot(error);
            Validate(snapshot);
            write(snapshot);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
