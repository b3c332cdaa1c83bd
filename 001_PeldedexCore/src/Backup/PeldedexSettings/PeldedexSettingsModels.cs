using System;
using System.Collections.Generic;
using System.IO;
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Core.Backup.PeldedexSettings;
/// <summary>One group of settings, offered for choice at the restore screen.</summary>
public sealed record PeldedexSettingsGroupChoice(
    string Id, string Name, string Description, bool HasSecrets,
    bool TickedByDefault, string Warning);
/// <summary>What the restore screen needs to know about a settings backup,
/// before anything is changed.</summary>
public sealed record InspectPeldedexSettingsBackupResult(
    string BackupId, DateTimeOffset CreatedUtc, string PeldedexVersion,
    IReadOnlyList<PeldedexSettingsGroupChoice> Groups,
    bool HasSecrets, bool PhraseOpens, string PhraseProblem);
/// <summary>What inspecting a settings backup takes, gathered together. A front
/// door from the restore screen arrives with the backup's source and, if the backup
/// carries passwords, whatever phrase the user gave.</summary>
public sealed record InspectPeldedexSettingsBackupPayload(
    PeldedexSettingsSource Source,
    string? Phrase = null);
/// <summary>What the settings screen gives the mapping, when it is asked to restore
/// groups of settings.</summary>
/// <remarks><para><paramref name="Source"/> is the one backup a restore reads — a
/// backup file kept on this computer, or the copy of one file on the offsite
/// destination (<see cref="PeldedexSettingsBackupRules.ValidateSource"/> spells out
/// exactly which shape of source is allowed). <paramref name="Phrase"/> opens a
/// backup that carries passwords and may be <c>null</c>. <paramref name="Groups"/>
/// is what the user ticked — the ids the screen's tickboxes carry.</para></remarks>
public sealed record RestorePeldedexSettingsPayload(
    PeldedexSettingsSource Source,
    string? Phrase,
    IReadOnlyList<string> Groups);
/// <summary>What the screen shows for one group, after a restore.</summary>
public sealed record PeldedexSettingsGroupResult(
    string Id, string Name, PeldedexSettingsGroupOutcome Outcome, string? Note);
/// <summary>What a restore reports back: the outcome for each group, and whether
/// the phrase was adopted.</summary>
public sealed record RestorePeldedexSettingsResult(
    IReadOnlyList<PeldedexSettingsGroupResult> Groups,
    bool PhraseAdopted,
    string? PhraseProblem = null);
/// <summary>The rules for Peldedex's own settings backups: how many are kept, and
/// what may go wrong with the words they are opened with.</summary>
public static class PeldedexSettingsBackupRules
{
    /// <summary>How many of your own settings backups to keep here.</summary>
    public const int KeepCount = 30;
    /// <summary>The longest a restore phrase is allowed to be, in characters.</summary>
    public const int MaximumPhraseLength = 200;
    /// <summary>Throws when <paramref name="source"/> is not a real Peldedex settings backup.</summary>
    /// <remarks>The shape is cheap to check before a file is opened or unlocked, so an
    /// argument that says nothing about a backup is said plainly, rather than as an
    /// exception far from the cause.</remarks>
    public static void ValidateSource(PeldedexSettingsSource? source)
    {
        // Exactly one of BackupId and FileText must be set: both set or both null fails the
        // equality test. An offsite target is only allowed alongside a BackupId, and it must be a
        // defined enum value, so a cast number outside the enum is rejected.
        if (source is null || source.BackupId is null == (source.FileText is null)
            || source.OffsiteTarget is { } target && (source.BackupId is null || !Enum.IsDefined(target)))
        {
            throw new InvalidDataException("Choose one Peldedex settings backup.");
        }
        // A local or offsite BackupId must also pass IsBackupId, so the shape check fails before
        // any file is looked up.
        if (source.BackupId is { } backupId && !PeldedexSettingsBackupFile.IsBackupId(backupId))
        {
            throw new InvalidDataException("Choose one Peldedex settings backup.");
        }
        // Both an empty text and one over 786432 characters are rejected before any parsing.
        // Length counts UTF-16 chars, not bytes. Exactly 786432 passes.
        if (source.FileText is { Length: > 786432 or 0 })
        {
            throw new InvalidDataException("This is not a Peldedex settings backup.");
        }
    }
    /// <summary>Throws when <paramref name="phrase"/> is longer than a restore phrase can
    /// be.</summary>
    public static void ValidatePhrase(string? phrase)
    {
        // A null phrase passes, since a backup without passwords needs none. Exactly
        // MaximumPhraseLength characters passes, and 201 throws. Only length is checked here.
        if (phrase is not null && phrase.Length > MaximumPhraseLength)
        {
            throw new InvalidDataException("The restore phrase is four words.");
        }
    }
}
