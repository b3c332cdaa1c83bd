/*
 * Keeps one stop-input stream per game process, keyed by process id and UTC start time so a reused
 * id maps to a new entry. Register adds the stream and removes it when the process exits. TryTake
 * hands the stream over, and TryWriteLineAsync writes to it by id alone.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Holds the stop-input stream of each game process, keyed by its process id and start time,
/// until the process exits or the stream is taken.
/// </summary>
internal static class GameStdinStopChannels
{
	private static readonly
		ConcurrentDictionary<
			(int ProcessId, DateTime StartTimeUtc),
			Stream
		> Channels = [];

	internal static void Register(
		Process process,
		Stream input)
	{
		ArgumentNullException.ThrowIfNull(process);
		ArgumentNullException.ThrowIfNull(input);

		var key = Key(process);
		// On a duplicate key the new stream is disposed before the throw, so the caller must not
		// use it again.
		if (!Channels.TryAdd(key, input))
		{
			input.Dispose();
			throw new InvalidOperationException(
				"A stdin stop channel is already registered for this process.");
		}

		process.Exited += (_, _) => Close(key);
		// This catches an exit that happened before the handler was attached. Close removes the
		// stream at most once, so a second call does nothing.
		if (process.HasExited) Close(key);
	}

	internal static Stream? TryTake(Process process)
	{
		try
		{
			return Channels.TryRemove(Key(process), out var input)
				? input
				: null;
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	internal static async Task<bool> TryWriteLineAsync(
		int processId,
		ReadOnlyMemory<byte> line,
		CancellationToken cancellationToken)
	{
		var held =
			Channels
				.Where(pair => pair.Key.ProcessId == processId)
				.Select(pair => pair.Value)
				.ToArray();
		// Matching uses the id alone, so no match or more than one match (the same id with
		// different start times) writes nothing.
		if (held.Length != 1) return false;
		try
		{
			await held[0]
				.WriteAsync(line, cancellationToken)
				.ConfigureAwait(false);
			await held[0]
				.FlushAsync(cancellationToken)
				.ConfigureAwait(false);
			return true;
		}
		catch (Exception exception)
			when (exception is IOException or
				ObjectDisposedException or
				NotSupportedException)
		{
			return false;
		}
	}

	internal static bool IsRegistered(Process process)
	{
		try
		{
			return Channels.ContainsKey(Key(process));
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}

	private static void Close((int, DateTime) key)
	{
		if (Channels.TryRemove(key, out var input)) input.Dispose();
	}

	private static (int ProcessId, DateTime StartTimeUtc) Key(Process process)
		=> (process.Id, process.StartTime.ToUniversalTime());
}
