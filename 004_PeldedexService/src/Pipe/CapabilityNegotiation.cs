/*
 * Two enums for pipe requests. One sets when the access check runs relative to compatibility and
 * admission, and the other sets which session family a request needs.
 */
namespace Peldedex.Service.Pipe;

using System.Diagnostics.CodeAnalysis;

[SuppressMessage("Maintainability", "CA1027:Mark enums with FlagsAttribute", Justification = "CapabilityNegotiation uses duplicate response capabilities to include every clean master when both directions are allowed.")]
internal enum PipeAccessCheck { BeforeCompatibility, AfterAdmission }
[SuppressMessage("Maintainability", "CA1027:Mark enums with FlagsAttribute", Justification = "Specify exactly the session family for a direct request.")]
internal enum PipeSession { Compatible, Direct, Either }
