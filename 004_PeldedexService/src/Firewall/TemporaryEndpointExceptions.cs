namespace Peldedex.Service.Firewall;

/// <summary>
/// The temporary endpoints need a fresh approval before they can open: the broker was refreshed,
/// or the firewall engine predates the signed-binary authorizations. Nothing was changed.
/// </summary>
internal sealed class TemporaryEndpointApprovalRequiredException(string message) : InvalidOperationException(message);

/// <summary>
/// Windows could not open the temporary endpoints because the program binary was locked; the
/// broker's own message says which.
/// </summary>
internal sealed class TemporaryEndpointActivationBlockedException(string message) : InvalidOperationException(message);
