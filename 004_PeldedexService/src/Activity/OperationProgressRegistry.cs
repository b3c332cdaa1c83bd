/*
 * Keeps in-memory progress for running operations, keyed by operation id. An optional topic maps
 * to the latest operation started under it. Start registers an entry and returns a scope for
 * reporting and finishing. Read shows a snapshot only to the client kind that owns the entry.
 * ReadTopic does no owner check. All state sits behind one lock. Start and each read first prune,
 * in this order: expired finished entries, then the size cap, then topics whose operation is gone.
 */
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Activity;

internal sealed class OperationProgressRegistry(TimeProvider? clock = null)
{
	// Completed progress is an observer convenience, not durable operation
	// history. Its wall-clock TTL is independent of process monotonic time.
	internal static readonly TimeSpan Retention = TimeSpan.FromMinutes(2);
	internal const int MaximumEntries = 64;
	private readonly TimeProvider time = clock ?? TimeProvider.System;
	private readonly object gate = new();
	private readonly Dictionary<Guid, Entry> entries = [];
	private readonly Dictionary<string, Guid> latestByTopic = new(StringComparer.Ordinal);

	public OperationProgressScope Start(
		Guid operationId,
		PipeClientKind owner,
		string title,
		IReadOnlyList<string> steps,
		string? topic = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(title, nameof(title));
		ArgumentOutOfRangeException.ThrowIfLessThan(steps.Count, 1);
		// An empty id gets a scope with no registry, so its reports and finishes do nothing and
		// nothing is stored.
		if (operationId == Guid.Empty)
			return new(null, Guid.Empty);

		lock (gate)
		{
			Prune();
			// Starting an existing id again replaces its entry and resets progress. The step names
			// are copied into a new array.
			entries[operationId] = new(owner, title, [.. steps]);
			if (topic is not null)
				latestByTopic[topic] = operationId;
		}
		return new(this, operationId);
	}

	public OperationProgressResult Read(Guid operationId, PipeClientKind requester)
	{
		lock (gate)
		{
			Prune();
			// An owner mismatch reads as Unknown, the same as a missing id.
			return entries.TryGetValue(operationId, out var entry) && entry.Owner == requester
				? entry.Snapshot()
				: OperationProgressResult.Unknown;
		}
	}

	public OperationProgressResult ReadTopic(string topic)
	{
		lock (gate)
		{
			Prune();
			return latestByTopic.TryGetValue(topic, out var id) && entries.TryGetValue(id, out var entry)
				? entry.Snapshot()
				: OperationProgressResult.Unknown;
		}
	}

	internal void Report(Guid operationId, int step, string text)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(text, nameof(text));
		lock (gate)
		{
			// Reports after Finish are ignored, so a finished snapshot no longer changes.
			if (!entries.TryGetValue(operationId, out var entry) || entry.FinishedAt is not null)
				return;
			entry.Step = Math.Max(entry.Step, Math.Clamp(step, 1, entry.Steps.Count));
			entry.Text = text;
		}
	}

	internal void Finish(Guid operationId, bool? succeeded = null, string failureReason = "")
	{
		lock (gate)
		{
			if (!entries.TryGetValue(operationId, out var entry) || entry.FinishedAt is not null)
				return;
			entry.FinishedAt = time.GetUtcNow();
			entry.Succeeded = succeeded;
			// A failure reason is kept only when succeeded is false. A null outcome, as from
			// Dispose, marks the entry finished with no verdict.
			entry.FailureReason = succeeded == false ? failureReason : string.Empty;
		}
	}

	private void Prune()
	{
		var now = time.GetUtcNow();
		foreach (var id in entries.Where(pair => pair.Value.FinishedAt is not null && now - pair.Value.FinishedAt!.Value >= Retention)
			.Select(static pair => pair.Key)
			.ToArray())
			entries.Remove(id);
		// Pruning down to 63 before Start adds its entry keeps the total at 64 or fewer. Finished
		// entries are evicted first, oldest FinishedAt first, and unfinished ones only after
		// those.
		while (entries.Count >= MaximumEntries)
			entries.Remove(entries.OrderBy(static pair => pair.Value.FinishedAt is null).ThenBy(static pair => pair.Value.FinishedAt).First().Key);
		foreach (var topic in latestByTopic.Where(pair => !entries.ContainsKey(pair.Value))
			.Select(static pair => pair.Key)
			.ToArray())
			latestByTopic.Remove(topic);
	}

	private sealed class Entry(PipeClientKind owner, string title, IReadOnlyList<string> steps)
	{
		public PipeClientKind Owner { get; } = owner;
		public string Title { get; } = title;
		public IReadOnlyList<string> Steps { get; } = steps;
		public int Step { get; set; }
		public string Text { get; set; } = "Starting…";
		public DateTimeOffset? FinishedAt { get; set; }
		public bool? Succeeded { get; set; }
		public string FailureReason { get; set; } = string.Empty;
		/// <summary>
		/// The second value is true while the entry is unfinished.
		/// </summary>
		public OperationProgressResult Snapshot() => new(true, FinishedAt is null, Step, Text, Steps, Title, Succeeded, FailureReason);
	}
}
