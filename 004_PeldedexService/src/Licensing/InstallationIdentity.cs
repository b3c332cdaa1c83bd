using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Licensing;

namespace Peldedex.Service.Licensing;

/// <summary>
/// The stable identity of one installation.
/// </summary>
public sealed record InstallationHandle
	(IInstallationKey Key, string Thumbprint, string MachineHash);

/// <summary>
/// The cacheable part of an installation's identity: its key thumbprint and
/// machine. What client configurations pin and what installation tokens bind —
/// holding one does not grant the hardware the private key and registration
/// record live on.
/// </summary>
public sealed record InstallationClaim(string Thumbprint, string MachineHash);

/// <summary>
/// One installation's identity, as the server records it: an Ed25519 signing key
/// (public half in the registration record) and a device id (a hash of hardware
/// facts that survives update and reinstall but changes on a different machine) —
/// or, for a capability-backed installation, that capability's signing key and
/// serial.
/// </summary>
public interface IInstallationIdentity {
	/// <summary>The identity, fixed for the process's lifetime so the private key is read once.</summary>
	InstallationHandle Get();

	/// <summary>
	/// The PEM registration record (algorithm, public key, machine hash, optional
	/// registered-to label and release channel) this installation presents with its
	/// provisioning requests, or null when something is not readable.
	/// </summary>
	string? RegistrationRecord { get; }

	/// <summary>Persists the registration record once the licence server has accepted this key.</summary>
	void SaveRegistration(string recordJson);

	/// <summary>
	/// Deletes the registration record, for when the server's directory no longer knows
	/// this key. The next request for a token carries no record, and if the directory
	/// has lost this device too the server starts giving those requests a fresh enrolment
	/// token instead of rejecting them — the key recovers through the normal
	/// first-registration path. Best-effort: an unreadable directory is left as it is.
	/// </summary>
	void ForgetRegistration();

	/// <summary>
	/// The identity the installation disowns.
	/// </summary>
	InstallationClaim? Unproven =>
		null;
}
