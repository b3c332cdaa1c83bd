/*
 * Entitlement result: allowed, licence needed, licence limit reached, or unavailable.
 */
namespace Peldedex.Service.ManagedPorts;

internal enum RouterEntitlementState { Allowed, NeedsLicence, LicenceLimit, Unavailable }
