/*
 * Immutable record reporting the result of a removal; omitted optional members mean no quarantine
 * directory, permanent-deletion recovery text, not queued and folder not kept.
 */
using System;

namespace Peldedex.Core.Ipc;

public sealed record RemoveGameResult(
	Guid ProfileId,
	string DisplayName,
	bool DeletedPermanently,
	int DeletedPathCount,
	bool FirewallRulesStillRequireRemoval,
	string QuarantineDirectory = "",
	string Recoverability = "Permanent deletion has no Peldedex recovery quarantine; restore only from an independent backup.",
	bool Queued = false,
	bool GameFolderKept = false);
