/*
 * Holds the password and the remember choice sent with a login request.
 */
namespace Peldedex.Web;
internal sealed record WebAccessLoginPayload(string Password, bool Remember);
