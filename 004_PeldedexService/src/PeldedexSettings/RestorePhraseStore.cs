using System.IO;
using System.Security.Cryptography;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>
/// Peldedex's own restore phrase file: the protected phrase, and the key derived from it.
/// </summary>
internal sealed class RestorePhraseStore : IDiagnosticSecretProvider
{
	/// <summary>Bound into the protector.</summary>
	private const string Purpose = "peldedex-settings-restore-phrase";

	private readonly AtomicJsonStore _json = new();
	/// <summary>
	/// Single permit: only one create, confirm, adopt or key derivation runs at a time.
	/// GetStateAsync and RevealAsync read without it.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	private readonly PeldedexPaths _paths;
	private readonly IRemotePortalSecretProtector _protector;
	// Derivation is slow, so the key is derived once and kept. Adopting a phrase clears it.
	private RestorePhraseKey? _key;
	// Work factor for a phrase created here. An adopted phrase keeps the count it came with.
	private int _iterations = 1_200_000;

	public RestorePhraseStore(PeldedexPaths paths, IRemotePortalSecretProtector protector)
	{
		_paths = paths;
		_protector = protector;
	}

	public DiagnosticSource Source => DiagnosticSource.PeldedexSettings;

	/// <summary>Test seam: work factor for a phrase created here.</summary>
	internal int IterationsForNewPhrase { get => _iterations; set => _iterations = value; }

	/// <summary>
	/// With no ciphertext the state is None, whatever ConfirmedUtc holds.
	/// </summary>
	public async Task<RestorePhraseStatus> GetStateAsync(CancellationToken cancellationToken)
	{
		RestorePhraseDocument document = await ReadAsync(cancellationToken).ConfigureAwait(false);
		return document.PhraseCiphertext is null ? RestorePhraseStatus.None :
			document.ConfirmedUtc is null ? RestorePhraseStatus.WaitingForConfirmation : RestorePhraseStatus.Confirmed;
	}

	/// <summary>
	/// Returns the existing phrase if one exists, otherwise makes one.
	/// </summary>
	public async Task<string> CreateAsync(DateTimeOffset now, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			RestorePhraseDocument current = await ReadAsync(cancellationToken).ConfigureAwait(false);
			// Repeated calls return the same phrase and never replace its salt.
			if (current.PhraseCiphertext is not null)
				return _protector.Unprotect(current.PhraseCiphertext, Purpose);
			string phrase = RestorePhrase.Create();
			// _iterations must lie between 100,000 and 20,000,000, or the next ReadAsync rejects
			// the file written here.
			await _json.WriteAsync(_paths.PeldedexSettingsSecretsPath, new RestorePhraseDocument
			{
				PhraseCiphertext = _protector.Protect(phrase, Purpose),
				Salt = Convert.ToBase64String(PeldedexSettingsSecrets.NewSalt()),
				Iterations = _iterations,
				CreatedUtc = now,
			}, cancellationToken).ConfigureAwait(false);
			return phrase;
		}
		finally { _gate.Release(); }
	}

	/// <summary>Checks the typed words against the phrase and marks it confirmed. Returns why they were refused,
	/// or null.</summary>
	public async Task<string?> ConfirmAsync(string typed, DateTimeOffset now, CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			RestorePhraseDocument current = await ReadAsync(cancellationToken).ConfigureAwait(false);
			if (current.PhraseCiphertext is null)
				return "Make the restore phrase first.";
			string? reason = null;
			string? normalized = RestorePhrase.TryParse(typed, out reason);
			if (normalized is null)
				return reason;
			// Ordinal comparison of the normalized form. The stored phrase must already be in that
			// form, which AdoptAsync relies on through its normalizedPhrase argument.
			if (!string.Equals(normalized, _protector.Unprotect(current.PhraseCiphertext, Purpose), StringComparison.Ordinal))
				return "Those are not the four words Peldedex showed. Check what you wrote down.";
			// Confirming again succeeds and keeps the first ConfirmedUtc without writing.
			if (current.ConfirmedUtc is null)
				await _json.WriteAsync(_paths.PeldedexSettingsSecretsPath, current with { ConfirmedUtc = now }, cancellationToken)
					.ConfigureAwait(false);
			return null;
		}
		finally { _gate.Release(); }
	}

	/// <summary>The phrase in plain text, or null when none exists.</summary>
	public async Task<string?> RevealAsync(CancellationToken cancellationToken)
	{
		RestorePhraseDocument current = await ReadAsync(cancellationToken).ConfigureAwait(false);
		return current.PhraseCiphertext is null ? null : _protector.Unprotect(current.PhraseCiphertext, Purpose);
	}

	/// <summary>The unlocked key, cached. Null until a confirmed phrase exists.</summary>
	public async Task<RestorePhraseKey?> GetKeyAsync(CancellationToken cancellationToken)
	{
		// Fast path without the gate. Once derived, the key stays until AdoptAsync clears it.
		RestorePhraseKey? cached = _key;
		if (cached is not null)
			return cached;
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Another caller may have finished deriving while this one waited at the gate.
			RestorePhraseKey? race = _key;
			if (race is not null)
				return race;
			RestorePhraseDocument current = await ReadAsync(cancellationToken).ConfigureAwait(false);
			// No key for an unconfirmed phrase, and none without a salt.
			if (current.PhraseCiphertext is null || current.ConfirmedUtc is null || current.Salt is null)
				return null;
			string phrase = _protector.Unprotect(current.PhraseCiphertext, Purpose);
			byte[] salt = Convert.FromBase64String(current.Salt);
			int iterations = current.Iterations;
			// Off the caller's thread: derivation is slow.
			RestorePhraseKey key = await Task.Run(() => PeldedexSettingsSecrets.DeriveKey(phrase, salt, iterations),
				cancellationToken).ConfigureAwait(false);
			_key = key;
			return _key;
		}
		finally { _gate.Release(); }
	}

	/// <summary>
	/// Adopts a phrase together with the salt and work factor of a sealed settings file.
	/// </summary>
	/// <remarks>Refused when a confirmed phrase already exists.</remarks>
	public async Task<bool> AdoptAsync(string normalizedPhrase, PeldedexSettingsSealedSecrets from, DateTimeOffset now,
		CancellationToken cancellationToken)
	{
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			RestorePhraseDocument current = await ReadAsync(cancellationToken).ConfigureAwait(false);
			// Only a confirmed phrase blocks adoption. An unconfirmed one is overwritten, salt and
			// all.
			if (current.ConfirmedUtc is not null)
				return false;
			// Checks the sealed file's parameters before they are adopted.
			PeldedexSettingsSecrets.ReadParameters(from);
			// Written already confirmed and with the sealed file's salt and work factor, so the
			// derived key matches that file.
			await _json.WriteAsync(_paths.PeldedexSettingsSecretsPath, new RestorePhraseDocument
			{
				PhraseCiphertext = _protector.Protect(normalizedPhrase, Purpose),
				Salt = from.Salt,
				Iterations = from.Iterations,
				CreatedUtc = now,
				ConfirmedUtc = now,
			}, cancellationToken).ConfigureAwait(false);
			// Cleared after the write so the next GetKeyAsync derives from the adopted phrase, not
			// the old one.
			_key = null;
			return true;
		}
		finally { _gate.Release(); }
	}

	/// <summary>The phrase, for diagnostics.</summary>
	public async Task<DiagnosticSecretSnapshot> GetDiagnosticSecretsAsync(CancellationToken cancellationToken = default)
	{
		// Cancellation propagates. Any other failure becomes an incomplete snapshot instead of an
		// exception.
		try
		{
			string? phrase = await RevealAsync(cancellationToken).ConfigureAwait(false);
			return phrase is null
				? DiagnosticSecretSnapshot.CompleteEmpty
				: new DiagnosticSecretSnapshot(new[] { phrase }, IsComplete: true);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			return new DiagnosticSecretSnapshot(Array.Empty<string>(), IsComplete: false,
				DiagnosticPreparationFailure.From(Source, exception));
		}
	}

	private async Task<RestorePhraseDocument> ReadAsync(CancellationToken cancellationToken)
	{
		// Before the file is opened: this document is never large.
		FileInfo info = new(_paths.PeldedexSettingsSecretsPath);
		// A 65,536-byte limit, checked before anything is read.
		if (info.Exists && info.Length > 65536)
			throw new InvalidDataException("The restore phrase file is invalid.");
		// A null read becomes an empty document, which GetStateAsync reports as None. A document
		// without ciphertext passes validation with no salt and zero iterations.
		RestorePhraseDocument document = await _json.ReadAsync<RestorePhraseDocument>(_paths.PeldedexSettingsSecretsPath,
			cancellationToken).ConfigureAwait(false) ?? new RestorePhraseDocument();
		// Scheme, ciphertext length, salt, and work factor.
		if (document.SchemaVersion != 1 ||
			document.PhraseCiphertext is { Length: > 8192 or 0 } ||
			(document.PhraseCiphertext is not null && (document.Salt is null || document.Iterations is < 100_000 or > 20_000_000)))
			throw new InvalidDataException("The restore phrase file is invalid.");
		return document;
	}
}

/// <summary>
/// The stored restore phrase: its protected form, the salt and work factor for the key, and when it was made
/// and confirmed.
/// </summary>
internal sealed record RestorePhraseDocument
{
	/// <summary>
	/// ReadAsync rejects any value other than 1.
	/// </summary>
	public int SchemaVersion { get; init; } = 1;
	public string? PhraseCiphertext { get; init; }
	public string? Salt { get; init; }
	public int Iterations { get; init; }
	public DateTimeOffset? CreatedUtc { get; init; }
	/// <summary>
	/// Set once. ConfirmAsync never moves it, and AdoptAsync refuses once it is set.
	/// </summary>
	public DateTimeOffset? ConfirmedUtc { get; init; }
}
