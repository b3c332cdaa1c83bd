using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Declares the router session contract: sign-in, cookie, sign-out, and login outcome.
/// </summary>
public sealed record RouterPackageSession
{
	/// <summary>The way the router signs in.</summary>
	public required RouterPackageSessionKind Kind { get; init; }

	/// <summary>The field carrying the password.</summary>
	public string? KeyProperty { get; init; }
	/// <summary>The URL signed in to and its POST fields.</summary>
	public RouterPackageRequest? Login { get; init; }
	/// <summary>The cookie naming the signed-in session.</summary>
	public string? SessionCookie { get; init; }
	/// <summary>Ends the session.</summary>
	public RouterPackageRequest? Logout { get; init; }
	/// <summary>The header carrying the sign-in.</summary>
	public RouterPackageHeader? Header { get; init; }
	
	/// <summary>
	/// Page to check for sign-in success/failure.
	/// </summary>
	public string? ResultPath { get; init; }
	
	/// <summary>Regex present in the result page on a successful sign-in.</summary>
	public string? ResultOk { get; init; }
	
	/// <summary>Regex present in the result page on a rejected sign-in.</summary>
	public string? ResultSignInRejected { get; init; }

	/// <summary>Which user is being signed in.</summary>
	public RouterPackageChoose? Choose { get; init; }

	/// <summary>
	/// The CSRF tokens planted by the login page and echoed in the sign-in POST.
	/// </summary>
	public RouterPackageCsrf? Csrf { get; init; }
	
	/// <summary>
	/// Milliseconds between repeat sign-in attempts against the router.
	/// </summary>
	public int SignInSpacingMilliseconds { get; init; } = 0;
	
	/// <summary>
	/// The login page to access before posting.
	/// </summary>
	[ JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull ) ]
	public RouterPackageRequest ? LoginPage { get; init; }

	/// <summary>
	/// Substring(s) in the router's answer indicating the login has been rejected.
	/// </summary>
	public IReadOnlyList< string > SignInRefusedMarkers { get; init; } = [];
	
	/// <summary>
	/// Substring(s) in the router's answer indicating that someone else has already logged in.
	/// </summary>
	[ JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull ) ]
	public IReadOnlyList< string > ? OtherUserMarkers { get; init; }
}
