/*
 * Sends reservation phases to a listener held in an AsyncLocal, so only code flowing from the
 * Listen call sees it. Disposing the result restores the previous listener, which allows nesting.
 * Report with no listener does nothing.
 */
namespace Peldedex.Service.Activity;

internal enum ReservationPhase
{
	NewEntry,
	FillIn,
	RemoveEntry,
	Save
}

// Listeners belong to one operation's async control path, not the process.
internal static class ReservationProgress
{
	private sealed class Restore(Action<ReservationPhase>? previous) : IDisposable
	{
		public void Dispose() => Listener.Value = previous;
	}

	private static readonly AsyncLocal<Action<ReservationPhase>?> Listener = new();

	public static void Report(ReservationPhase phase) => Listener.Value?.Invoke(phase);

	public static IDisposable Listen(Action<ReservationPhase> listener)
	{
		var previous = Listener.Value;
		Listener.Value = listener;
		return new Restore(previous);
	}
}
