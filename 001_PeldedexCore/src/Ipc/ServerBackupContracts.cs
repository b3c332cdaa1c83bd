/*
 * Immutable records describing a server backup and its selectable worlds.
 */
using System;
using System.Collections.Generic;

namespace Peldedex.Core.Ipc;

public sealed record ServerBackupWorldOption(
	string WorldId,
	string WorldName);

/// <summary>
/// Omitted WorldOptions and SelectedWorldId are null, not empty.
/// </summary>
public sealed record ServerBackupItem(
	string BackupId,
	ServerBackupKind Kind,
	DateTimeOffset CreatedAtUtc,
	long SizeBytes,
	int FileCount,
	long ExpandedBytes,
	IReadOnlyList<ServerBackupWorldOption> WorldOptions = null,
	string SelectedWorldId = null,
	bool HasSettings = false);
