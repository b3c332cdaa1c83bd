/*
 * Serves router definition sets, starting from the built-in set and, when a loader is given,
 * replacing it with loaded verified definitions combined with the given version. GetAsync checks
 * load age without locking, then again under a one-slot semaphore, so concurrent callers trigger
 * one load. Volatile reads and writes let Current be read from any thread without the lock.
 */
using CoreManagedPorts = Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

/// <summary>
/// Supplies the active router definition set, refreshing verified definitions at most
/// once per <see cref="RefreshInterval"/> and keeping the last good set on failure.
/// </summary>
internal sealed class RouterDefinitionProvider
{
	internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

	private readonly Func<CancellationToken, Task<CoreManagedPorts.VerifiedRouterDefinitionsV1>>? loadVerified;
	private readonly Version peldedex;
	private readonly TimeProvider time;
	private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
	private DateTimeOffset? loadedAt;
	private CoreManagedPorts.RouterDefinitionSet current = CoreManagedPorts.RouterDefinitionSet.BuiltIn;

	internal RouterDefinitionProvider(Func<CancellationToken, Task<CoreManagedPorts.VerifiedRouterDefinitionsV1>>? loadVerified, Version peldedex, TimeProvider? clock = null)
	{
		this.loadVerified = loadVerified;
		this.peldedex = peldedex ?? throw new ArgumentNullException(nameof(peldedex));
		time = clock ?? TimeProvider.System;
	}

	internal static RouterDefinitionProvider BuiltInOnly { get; } = new RouterDefinitionProvider(null, new Version(0, 0, 0));

	internal CoreManagedPorts.RouterDefinitionSet Current => Volatile.Read(ref current);

	internal async Task<CoreManagedPorts.RouterDefinitionSet> GetAsync(CancellationToken cancellationToken)
	{
		// Without a loader, as in BuiltInOnly, the built-in set is always returned.
		if (loadVerified == null)
		{
			return Current;
		}

		DateTimeOffset now = time.GetUtcNow();

		if (loadedAt is DateTimeOffset last && now - last < RefreshInterval)
		{
			return Current;
		}

		await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

		try
		{
			// Rechecked after waiting, since the previous gate holder may have just loaded.
			if (loadedAt is DateTimeOffset lastLoaded && time.GetUtcNow() - lastLoaded < RefreshInterval)
			{
				return Current;
			}

			// Cancellation of the caller's token propagates and skips the stamp below, so the next
			// call retries; other failures are swallowed.
			try
			{
				CoreManagedPorts.VerifiedRouterDefinitionsV1 verified = await loadVerified(cancellationToken).ConfigureAwait(false);
				IEnumerable<CoreManagedPorts.RouterDefinition> definitions = (IEnumerable<CoreManagedPorts.RouterDefinition>?)verified?.Document.Definitions ?? Array.Empty<CoreManagedPorts.RouterDefinition>();
				Volatile.Write(ref current, CoreManagedPorts.RouterDefinitionSet.Combine(definitions, peldedex));
			}
			catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
			{
				// A failed refresh keeps the last good definition set.
			}

			// Stamped even on failure, so a load failing at minute 0 is not retried before minute
			// 5.
			loadedAt = time.GetUtcNow();
			return Current;
		}
		finally
		{
			gate.Release();
		}
	}
}
