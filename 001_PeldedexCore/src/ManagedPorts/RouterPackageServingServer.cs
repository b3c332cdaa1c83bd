/*
 * Immutable record pairing a servers read and an addresses read, each with its string settings;
 * every member except LeftOut is required at initialization.
 */
namespace Peldedex.Core.ManagedPorts;

public sealed record RouterPackageServingServer
{
	public required RouterPackageRequest ServersRead { get; init; }
	public required string ServerName { get; init; }
	public required string ServerInterface { get; init; }
	public required RouterPackageRequest AddressesRead { get; init; }
	public required string AddressCidr { get; init; }
	public required string AddressInterface { get; init; }
	public required string ServerField { get; init; }
	/// <summary>
	/// Defaults to a new empty dictionary when not initialized.
	/// </summary>
	public IReadOnlyDictionary<string, IReadOnlyList<string>> LeftOut { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
}
