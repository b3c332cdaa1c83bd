/*
 * Checks a server's mod list against per-source identity rules, size limits and uniqueness,
 * reports dependency and incompatibility conflicts among enabled mods, and turns two lists into
 * user-facing changes. Validate throws InvalidDataException at the first bad entry.
 * FindBlockingProblems and Diff build dictionaries keyed by project id, and those throw on
 * duplicate ids, so a list should pass Validate before either is called.
 */
using System.Text.RegularExpressions;

namespace Peldedex.Core.Mods;

/// <summary>Validates a server's mod list and describes the changes between two lists.</summary>
public static partial class ModSetRules {
  /// <summary>
  /// Limits used by Validate: 200 entries, Modrinth files up to 128 MiB, and known Steam Workshop
  /// bundles up to 8 GiB.
  /// </summary>
  public const int MaximumMods = 200;
  public const long MaximumFileBytes = 128L * 1024 * 1024;
  public const long MaximumBundleBytes = 8L * 1024 * 1024 * 1024;

  /// <summary>
  /// Source ids are exactly eight ASCII letters or digits. Slugs are 1 to 64 lowercase letters,
  /// digits, underscores or hyphens, and they start with a letter or digit.
  /// </summary>
  [GeneratedRegex("^[A-Za-z0-9]{8}$", RegexOptions.CultureInvariant)] private static partial Regex SourceIdPattern();
  [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,63}$", RegexOptions.CultureInvariant)] private static partial Regex SlugPattern();

  public static bool IsSourceId(string? value) => value is not null && SourceIdPattern().IsMatch(value);
  public static bool IsSlug(string? value) => value is not null && SlugPattern().IsMatch(value);
  /// <summary>
  /// Numeric ids are 1 to 20 digits with no leading zero, so "0" and "007" fail. Pack ids follow
  /// the slug rule but allow up to 80 characters.
  /// </summary>
  [GeneratedRegex("^[1-9][0-9]{0,19}$", RegexOptions.CultureInvariant)] private static partial Regex NumericIdPattern();
  [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,79}$", RegexOptions.CultureInvariant)] private static partial Regex PackIdPattern();

  public static bool IsNumericId(string? value) => value is not null && NumericIdPattern().IsMatch(value);
  public static bool IsPackId(string? value) => value is not null && PackIdPattern().IsMatch(value);

  /// <summary>
  /// Only lowercase hex is accepted, and 128 hex digits encode the 64-byte digest.
  /// </summary>
  public static bool IsSha512(string? value) => value is { Length: 128 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

  /// <summary>
  /// Rejects empty names, names over 128 characters, names made only of the extension, surrounding
  /// whitespace, leading or trailing dots, characters the platform forbids or outside printable
  /// ASCII, and any "..".
  /// </summary>
  public static bool IsSafeFileName(string value, string extension) {
    if (string.IsNullOrEmpty(value) || value.Length > 128 || !value.EndsWith(extension, StringComparison.OrdinalIgnoreCase) || value.Length == extension.Length ||
      value != value.Trim() || value.EndsWith('.') || value.StartsWith('.') || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
      value.Any(c => c < 32 || c > 126) || value.Contains("..", StringComparison.Ordinal)) {
      return false;
    }
    // The stem is the text before the first dot, so "com1.part.jar" gives "com1". Windows device
    // names CON, PRN, AUX, NUL, COM0–COM9 and LPT0–LPT9 fail in any letter case, while "COM10.jar"
    // passes.
    string stem = value.Split('.', 2)[0];
    return !stem.Equals("CON", StringComparison.OrdinalIgnoreCase) && !stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) && !stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) && !stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) &&
      !((stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && stem.Length == 4 && char.IsAsciiDigit(stem[3]));
  }

  public static void Validate(IReadOnlyList<ModSetEntry> mods, string extension) {
    if (mods.Count > MaximumMods) {
      throw new InvalidDataException($"A server can have at most {MaximumMods} mods.");
    }
    // Project ids must differ by ordinal match and file names case-insensitively, so "Mod.jar" and
    // "mod.jar" clash.
    var projects = new HashSet<string>(StringComparer.Ordinal);
    var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (ModSetEntry mod in mods) {
      // Dependency and incompatibility ids must be eight-character source ids whatever the entry's
      // own source. A collection id is allowed only on a Steam Workshop entry and must be numeric.
      if (mod is null ||
        !HasValidIdentity(mod, extension) ||
        (mod.PackId is not null && !IsPackId(mod.PackId)) ||
        string.IsNullOrWhiteSpace(mod.Title) || mod.Title.Length > 100 ||
        string.IsNullOrWhiteSpace(mod.VersionNumber) || mod.VersionNumber.Length > 64 ||
        mod.Title.Any(char.IsControl) || mod.VersionNumber.Any(char.IsControl) ||
        mod.RequiredProjectIds.Any(id => !IsSourceId(id)) || mod.IncompatibleProjectIds.Any(id => !IsSourceId(id)) ||
        (mod.CollectionId is not null && (mod.Source != ModSourceKind.SteamWorkshop || !IsNumericId(mod.CollectionId)))) {
        throw new InvalidDataException("A mod entry has an invalid identity, file name, size or hash.");
      }
      if (!projects.Add(mod.ProjectId)) throw new InvalidDataException($"{mod.Title} is listed twice.");
      if (!files.Add(mod.FileName)) throw new InvalidDataException($"Two mods use the file name {mod.FileName}.");
    }
  }

  /// <summary>
  /// Steam Workshop and CurseForge entries reuse the project id as slug and file name. A Workshop
  /// entry has either a hash with a nonzero size or an empty hash with size zero. CurseForge needs
  /// version id "server", no hash and size zero.
  /// </summary>
  private static bool HasValidIdentity(ModSetEntry mod, string extension) => mod.Source switch {
    ModSourceKind.Modrinth => IsSourceId(mod.ProjectId) && IsSourceId(mod.VersionId) && IsSlug(mod.Slug) && IsSha512(mod.Sha512) && mod.Size is >= 1 and <= MaximumFileBytes && IsSafeFileName(mod.FileName, extension),
    ModSourceKind.SteamWorkshop => IsNumericId(mod.ProjectId) && IsNumericId(mod.VersionId) && mod.Slug == mod.ProjectId && mod.FileName == mod.ProjectId && mod.DownloadUrl is null && ((IsSha512(mod.Sha512) && mod.Size is >= 1 and <= MaximumBundleBytes) || (mod.Sha512.Length == 0 && mod.Size == 0)),
    ModSourceKind.CurseForge => IsNumericId(mod.ProjectId) && mod.VersionId == "server" && mod.Slug == mod.ProjectId && mod.FileName == mod.ProjectId && mod.Sha512.Length == 0 && mod.Size == 0 && mod.DownloadUrl is null,
    _ => false,
  };

  public static IReadOnlyList<string> FindBlockingProblems(IReadOnlyList<ModSetEntry> mods) {
    // A requirement met only by a disabled mod still counts as a problem. Titles come from the
    // whole list so that the message can name that disabled mod.
    var active = mods.Where(mod => mod.Enabled).ToArray();
    var byProject = active.ToDictionary(mod => mod.ProjectId, StringComparer.Ordinal);
    var titles = mods.ToDictionary(mod => mod.ProjectId, mod => mod.Title, StringComparer.Ordinal);
    var problems = new List<string>();
    foreach (ModSetEntry mod in active) {
      foreach (string required in mod.RequiredProjectIds.Where(id => !byProject.ContainsKey(id))) {
        problems.Add(titles.TryGetValue(required, out string? title) ? mod.Title + " needs " + title + ", which is disabled." : mod.Title + " needs a mod that is not in the list.");
      }
      foreach (string other in mod.IncompatibleProjectIds.Where(byProject.ContainsKey)) {
        // Reports each pair once. If both mods list each other, only the one with the ordinally
        // smaller id reports: for "aaa" and "bbb" listing each other, only "aaa" adds a message. A
        // one-sided listing is reported by the mod that lists the other.
        if (string.CompareOrdinal(mod.ProjectId, other) < 0 || !byProject[other].IncompatibleProjectIds.Contains(mod.ProjectId)) {
          problems.Add($"{mod.Title} cannot run with {byProject[other].Title}.");
        }
      }
    }
    return problems;
  }

  public static IReadOnlyList<ModChange> Diff(IReadOnlyList<ModSetEntry> current, IReadOnlyList<ModSetEntry> next) {
    var before = current.ToDictionary(mod => mod.ProjectId, StringComparer.Ordinal);
    var after = next.ToDictionary(mod => mod.ProjectId, StringComparer.Ordinal);
    var changes = new List<ModChange>();
    foreach (ModSetEntry mod in next) {
      if (!before.TryGetValue(mod.ProjectId, out ModSetEntry? previous)) {
        changes.Add(new ModChange(ModChangeKind.Add, mod.ProjectId, mod.Title, null, mod.VersionNumber));
      } else {
        // Updates are detected by version id, not version number, and one mod can yield both an
        // Update and an Enable or Disable change.
        if (!string.Equals(previous.VersionId, mod.VersionId, StringComparison.Ordinal)) {
          changes.Add(new ModChange(ModChangeKind.Update, mod.ProjectId, mod.Title, previous.VersionNumber, mod.VersionNumber));
        }
        if (previous.Enabled != mod.Enabled) {
          changes.Add(new ModChange(mod.Enabled ? ModChangeKind.Enable : ModChangeKind.Disable, mod.ProjectId, mod.Title, null, null));
        }
      }
    }
    foreach (ModSetEntry removed in current.Where(mod => !after.ContainsKey(mod.ProjectId))) {
      changes.Add(new ModChange(ModChangeKind.Remove, removed.ProjectId, removed.Title, removed.VersionNumber, null));
    }
    // Both sequences keep only mods present in both lists, so adds and removes alone never count
    // as a reorder. For current [A, B, C] and next [B, A, D] they are [B, A] and [A, B], so a
    // Reorder is added after all other changes.
    string[] beforeOrder = next.Where(mod => before.ContainsKey(mod.ProjectId)).Select(mod => mod.ProjectId).ToArray();
    string[] afterOrder = current.Where(mod => after.ContainsKey(mod.ProjectId)).Select(mod => mod.ProjectId).ToArray();
    if (!beforeOrder.SequenceEqual(afterOrder, StringComparer.Ordinal)) {
      changes.Add(new ModChange(ModChangeKind.Reorder, string.Empty, "Load order", null, null));
    }
    return changes;
  }

  /// <summary>
  /// Unknown kinds fall back to the bare title.
  /// </summary>
  public static string Describe(ModChange change) => change.Kind switch {
    ModChangeKind.Add => "Added " + change.Title + " " + change.ToVersion,
    ModChangeKind.Remove => "Removed " + change.Title,
    ModChangeKind.Update => $"Updated {change.Title} {change.FromVersion} → {change.ToVersion}",
    ModChangeKind.Enable => "Enabled " + change.Title,
    ModChangeKind.Disable => "Disabled " + change.Title,
    ModChangeKind.Reorder => "Changed the load order",
    _ => change.Title,
  };
}
