using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Declares how a login page's CSRF tokens reach the sign-in POST.
/// </summary>
public sealed record RouterPackageCsrf
{
	/// <summary>
	/// Where a token is looked for, in order.
	/// </summary>
	public IReadOnlyList< string > From { get; init; } = [];

	/// <summary>Where an extracted token goes in the sign-in request.</summary>
	public string To { get; init; }

	/// <summary>A regular expression whose first group is the token value.</summary>
	[ JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull ) ]
	public string? Pattern { get; init; }

	/// <summary>
	/// The name given to the sent value.
	/// </summary>
	[ JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull ) ]
	public string? Field { get; init; }
}
