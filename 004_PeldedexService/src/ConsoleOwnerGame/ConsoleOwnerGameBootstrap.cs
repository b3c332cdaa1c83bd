using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>Closed player-game bootstrap target.</summary>
internal sealed record ConsoleOwnerGameBootstrapTarget(
  Guid AdmissionId, Guid SessionId, string BindingSha256,
  string NativeGenerationSha256, string BodySha256);

/// <summary>Exact bootstrap request.</summary>
internal sealed record ConsoleOwnerGameBootstrapHello(
  int Revision, ConsoleOwnerGameBootstrapTarget Target, Guid RequestId,
  ConsoleOwnerProcessIdentity Service);

/// <summary>Exact bounded challenge.</summary>
internal sealed record ConsoleOwnerGameBootstrapChallenge(
  int Revision, ConsoleOwnerGameBootstrapTarget Target, Guid RequestId,
  string Nonce, ConsoleOwnerProcessIdentity Owner,
  ConsoleOwnerProcessIdentity Service, ulong IssuedMilliseconds,
  ulong DeadlineMilliseconds);

/// <summary>Exact bounded bootstrap admission.</summary>
internal sealed record ConsoleOwnerGameBootstrapAdmission(
  int Revision, ConsoleOwnerGameBootstrapTarget Target, Guid RequestId,
  string Nonce, ConsoleOwnerProcessIdentity Owner,
  ConsoleOwnerProcessIdentity Service, ulong IssuedMilliseconds,
  ulong DeadlineMilliseconds);
