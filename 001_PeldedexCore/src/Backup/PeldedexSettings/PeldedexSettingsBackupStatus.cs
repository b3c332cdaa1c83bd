/*
 * Immutable record that snapshots backup state: phrase status, enabled flag, last run and problem,
 * keep count and backup summaries.
 */
using System;
using System.Collections.Generic;

namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record PeldedexSettingsBackupStatus(
    RestorePhraseStatus Phrase,
    bool Enabled,
    DateTimeOffset? LastBackupUtc,
    string LastProblem,
    int KeepCount,
    IReadOnlyList<PeldedexSettingsBackupSummary> Backups);
