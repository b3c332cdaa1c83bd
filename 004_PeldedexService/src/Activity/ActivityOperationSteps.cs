/*
 * Mirrors operation steps onto a recorded activity item. Report updates the step, percent and
 * trail under a lock, then chains a write onto the pending task. Writes therefore run one after
 * another without blocking the caller. FlushAsync waits for that chain and returns the newest
 * item.
 */
using Peldedex.Core.Activity;

namespace Peldedex.Service.Activity;

internal sealed class ActivityOperationSteps(PeldedexActivityRecorder recorder, PeldedexActivityItem activity, int stepCount) : IOperationSteps
{
	readonly object gate = new();
	PeldedexActivityItem current = activity;
	Task pending = Task.CompletedTask;
	int step;
	readonly SortedDictionary<int, string> reached = [];

	public void Report(int step, string text)
	{
		lock (gate)
		{
			// Steps never move backward and are clamped to 1..stepCount, so step 2 of 3 gives 67
			// percent. A stepCount below 1 makes Clamp throw.
			this.step = Math.Max(this.step, Math.Clamp(step, 1, stepCount));
			var percent = (int)Math.Round(this.step * 100d / stepCount);
			if (!string.IsNullOrWhiteSpace(text))
				reached[this.step] = text.Trim().TrimEnd('…', '.').Trim();
			// Serialize the expensive metadata write without serializing the operation.
			var trail = ActivityDetailText.StepTrail(reached.Values);
			pending = pending.ContinueWith(_ => WriteAsync(text, percent, trail), TaskScheduler.Default).Unwrap();
		}
	}

	public async Task<PeldedexActivityItem> FlushAsync()
	{
		Task pendingTask;
		lock (gate)
			pendingTask = pending;
		await pendingTask.ConfigureAwait(false);
		lock (gate)
			return current;
	}

	async Task WriteAsync(string text, int percent, string trail)
	{
		PeldedexActivityItem item;
		lock (gate)
			item = current;
		try
		{
			// A failed write is swallowed and leaves current unchanged, so later queued writes
			// still run.
			var updated = await recorder.ReportProgressAsync(item, text, percent, trail).ConfigureAwait(false);
			lock (gate)
				current = updated;
		}
		catch
		{
		}
	}
}
