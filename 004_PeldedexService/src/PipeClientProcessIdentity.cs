using System;
using System.Security.Principal;

namespace Peldedex.Service;

/// <summary>
/// Values observed on one accepted client process.
/// </summary>
internal sealed record PipeClientProcessIdentity(
	uint ProcessId,
	DateTimeOffset StartedAtUtc,
	int SessionId,
	string ExecutablePath,
	PipeClientKind Kind);
