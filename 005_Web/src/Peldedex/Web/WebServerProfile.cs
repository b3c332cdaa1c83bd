/*
 * Immutable record that ties an identifier and display name to package and network settings.
 */
using System;

namespace Peldedex.Web;

internal sealed record WebServerProfile(
    Guid Id,
    string DisplayName,
    WebServerPackageIdentity Package,
    WebServerNetwork Network);
