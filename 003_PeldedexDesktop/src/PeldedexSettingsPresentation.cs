using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Desktop;

/// <summary>
/// The sentences, marks and numbers that the settings backups rows and the restore window show.
/// </summary>
internal static class PeldedexSettingsPresentation
{
  public const string NoPhraseWarning =
      "Peldedex can show these words again here while this PC works. If this PC and your written " +
      "copy are both lost, the passwords and keys in your settings backups cannot be recovered.";

  public const string PhraseAdopted =
      "This PC now uses the same restore phrase.";

  /// <summary>
  /// The badge beside Settings backups.
  /// </summary>
  public static (string Text, string Brush) Badge(PeldedexSettingsBackupStatus? status,
                                                  bool settingUp)
  {
    if (status is null)
      return ("Off", "MutedBrush");

    // An unconfirmed phrase outranks Enabled, so the badge reads "Setting up" only while settingUp
    // is true and "Off" otherwise, even when backups are enabled.
    if (status.Phrase != RestorePhraseStatus.Confirmed)
      return settingUp ? ("Setting up", "AccentBrush") : ("Off", "MutedBrush");

    // Enabled is checked before LastProblem, so a switched-off backup with a problem still shows
    // "Off", never "Needs attention".
    if (!status.Enabled)
      return ("Off", "MutedBrush");

    if (status.LastProblem is not null)
      return ("Needs attention", "WarningBrush");

    return ("On", "GoodBrush");
  }

  /// <summary>
  /// The last backups line.
  /// </summary>
  public static string LastBackup(PeldedexSettingsBackupStatus status, DateTimeOffset localNow)
  {
    if (status.LastBackupUtc is null)
      return "Not yet";

    return OffsitePresentationRules.FormatWhen(status.LastBackupUtc.Value, localNow);
  }

  /// <summary>
  /// A count with its thousands separators.
  /// </summary>
  public static string Count(int count) => count.ToString("N0");

  /// <summary>
  /// What you are told once settings backups have been switched on.
  /// </summary>
  public static (string Text, bool NoProblem) Confirmed(PeldedexSettingsBackupStatus status)
  {
    // A problem wins over the backup time, so the first backup's time is not mentioned then.
    if (status.LastProblem is { } problem)
      return ($"Peldedex settings backups are on, but the first backup had a problem: {problem}",
              NoProblem: false);

    return (status.LastBackupUtc is null
                ? "Peldedex settings backups are on."
                : "Peldedex settings backups are on. The first backup is done.",
            NoProblem: true);
  }

  /// <summary>
  /// What "Back up now" reports.
  /// </summary>
  public static (string Text, bool NoProblem) BackedUp(PeldedexSettingsBackupStatus status)
  {
    if (status.LastProblem is { } problem)
      return ($"The Peldedex settings backup had a problem: {problem}", NoProblem: false);

    return ("Peldedex settings backed up.", NoProblem: true);
  }

  /// <summary>
  /// Where a backup sits, for its row in the list.
  /// </summary>
  public static string Place(PeldedexSettingsSource source)
  {
    // FileText wins, so a source with both file text and an offsite target shows "File".
    if (source.FileText is not null)
      return "File";

    if (source.OffsiteTarget is { } target)
      return ServerBackupRows.PlaceLabel(target);

    return "This PC";
  }

  /// <summary>
  /// When a backup was made, judged by the local day it was made on.
  /// </summary>
  public static string When(DateTimeOffset createdUtc, DateTime today)
  {
    var local = createdUtc.ToLocalTime().DateTime;

    // Only the dates are compared. The time of day in today is ignored, and "t" gives the current
    // culture's short time.
    return local.Date == today.Date
      ? "Today " + local.ToString("t")
      : RestoreFromOffsiteRules.BackupWhen(local);
  }

  /// <summary>
  /// Every settings backup there is: this PC's first, newest first, then what is off this PC,
  /// newest first and ordered by kind within the same time.
  /// </summary>
  public static IReadOnlyList<PeldedexSettingsBackupChoice> Choices(
      IReadOnlyList<PeldedexSettingsBackupSummary> local,
      IReadOnlyList<OffsitePeldedexSettingsBackup> offsite)
  {
    var choices = new List<PeldedexSettingsBackupChoice>();

    // Every local backup comes before every offsite one, whatever their times. Local backups made
    // at the same time keep their input order.
    choices.AddRange(local.OrderByDescending(backup => backup.CreatedUtc)
                          .Select(backup => new PeldedexSettingsBackupChoice(
                            new PeldedexSettingsSource(backup.BackupId, FileText: null, OffsiteTarget: null),
                            backup.CreatedUtc,
                            backup.PeldedexVersion)));

    // Offsite backups made at the same moment are ordered by Target. Offsite choices carry no
    // version, so their Place shows no " · Peldedex" suffix.
    choices.AddRange(offsite.OrderByDescending(backup => backup.CreatedUtc)
                            .ThenBy(backup => backup.Target)
                            .Select(backup => new PeldedexSettingsBackupChoice(
                              new PeldedexSettingsSource(backup.BackupId, FileText: null,
                                                        OffsiteTarget: backup.Target),
                              backup.CreatedUtc,
                              PeldedexVersion: null)));

    return choices.AsReadOnly();
  }

  /// <summary>
  /// What the phrase box holds, or none when it is blank.
  /// </summary>
  public static string? Phrase(string typed) => string.IsNullOrWhiteSpace(typed) ? null : typed;

  /// <summary>
  /// The groups a restore would drop because the phrase cannot open their locks: told before a
  /// single setting is changed.
  /// </summary>
  public static IReadOnlyList<string> WithoutSecrets(
      IEnumerable<PeldedexSettingsGroupChoice> ticked, bool phraseGiven, bool phraseOpens)
  {
    // Only a phrase that is both given and opens the locks clears the list. A given phrase that
    // does not open them still lists every ticked group with secrets.
    if (phraseGiven && phraseOpens)
      return [];

    return ticked.Where(group => group.HasSecrets)
                 .Select(group => DesktopLanguage.Translate(group.Name))
                 .ToArray();
  }

  /// <summary>
  /// The line under the ticked groups, or nothing.
  /// </summary>
  public static string NoPhraseLine(
      IReadOnlyList<string> withoutSecrets, bool phraseGiven)
  {
    // A given phrase hides this line even when the list is not empty.
    if (withoutSecrets.Count == 0 || phraseGiven)
      return string.Empty;

    return "Without the restore phrase, these restore without their passwords and keys: " +
           string.Join(", ", withoutSecrets) + ". Everything else is restored.";
  }

  /// <summary>
  /// The note on a group that has passwords or keys in it, or nothing.
  /// </summary>
  public static string GroupLock(PeldedexSettingsGroupChoice group) =>
      group.HasSecrets ? "Has passwords or keys, locked with the restore phrase." : string.Empty;

  /// <summary>
  /// What the picked backup says about itself: made when, by which Peldedex.
  /// </summary>
  public static string Made(InspectPeldedexSettingsBackupResult result, DateTime today) =>
      $"Made {When(result.CreatedUtc, today)} by Peldedex {result.PeldedexVersion}. Tick what to restore.";

  /// <summary>
  /// One group's outcome, out loud.
  /// </summary>
  public static string OutcomeText(PeldedexSettingsGroupOutcome outcome, string? note)
  {
    var text = outcome switch
    {
      PeldedexSettingsGroupOutcome.Restored => "Restored",
      PeldedexSettingsGroupOutcome.RestoredWithoutSecrets => "Restored",
      PeldedexSettingsGroupOutcome.Failed => "Failed",
      _ => "Not in this backup",
    };

    // A blank note gives "Restored." and otherwise the note follows a colon with no full stop
    // added, e.g. "Failed: " + note.
    return string.IsNullOrWhiteSpace(note) ? text + "." : text + ": " + note;
  }

  /// <summary>
  /// A group's mark next to its name once the restore has run.
  /// </summary>
  public static (string Mark, string Brush) OutcomeMark(PeldedexSettingsGroupOutcome outcome)
    => outcome switch
    {
      PeldedexSettingsGroupOutcome.Restored => ("✓", "GoodBrush"),
      PeldedexSettingsGroupOutcome.RestoredWithoutSecrets => ("✓", "WarningBrush"),
      PeldedexSettingsGroupOutcome.Failed => ("!", "BadBrush"),
      _ => ("–", "MutedBrush"),
    };

  /// <summary>
  /// The sentence the restore window is closed with, and whether it reached everything that was
  /// ticked.
  /// </summary>
  public static (string Text, bool NoProblem) Restored(RestorePeldedexSettingsResult result)
  {
    var failed = result.Groups.Count(group =>
        group.Outcome == PeldedexSettingsGroupOutcome.Failed);

    // Any failure makes NoProblem false, even when other groups came back without their secrets.
    if (failed > 0)
      return (failed == 1
                  ? "1 group of Peldedex settings was not restored. Its row in the restore " +
                    "window says why."
                  : $"{failed} groups of Peldedex settings were not restored. Each row in the " +
                    "restore window says why.",
              NoProblem: false);

    var withoutSecrets = result.Groups.Any(group =>
        group.Outcome == PeldedexSettingsGroupOutcome.RestoredWithoutSecrets);

    // Coming back without passwords and keys still counts as NoProblem.
    return withoutSecrets
      ? ("Peldedex settings restored, some without their passwords and keys. Any already on " +
         "this PC were kept.", NoProblem: true)
      : ("Peldedex settings restored.", NoProblem: true);
  }
}

/// <summary>
/// One settings backup in the restore window's dropdown: where it is, when it was made, and by
/// which Peldedex.
/// </summary>
internal sealed record PeldedexSettingsBackupChoice(
    PeldedexSettingsSource Source,
    DateTimeOffset CreatedUtc,
    string? PeldedexVersion,
    string? FileName = null)
{
  /// <summary>
  /// What the dropdown shows: the file's name, or else when the backup was made.
  /// </summary>
  public string Label => FileName ?? RestoreFromOffsiteRules.BackupWhen(CreatedUtc.ToLocalTime().DateTime);

  /// <summary>
  /// Where it is, and which Peldedex made it when that is known.
  /// </summary>
  public string Place =>
      PeldedexSettingsPresentation.Place(Source) +
      (string.IsNullOrWhiteSpace(PeldedexVersion) ? string.Empty : " · Peldedex " + PeldedexVersion);
}
