/*
 * Decides what to do about a Terraria world file for one server profile and validates the fixed
 * target and its stored creation record. Evaluate first checks the target, then combines the
 * record state, the stored record and the on-disk observation into a single decision. Any
 * unavailable or inconsistent input yields Held. CreateRecord and ValidateRecord share
 * ValidateTarget, so a record is accepted only if its stored initial values would also pass as a
 * target.
 */
using System.IO;
using System.Linq;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;
using Peldedex.Service.Games;

namespace Peldedex.Service;
internal sealed record TerrariaWorldCreationTarget(
  Guid ProfileId,
  string WorldRootRelativePath,
  string WorldFileRelativePath,
  string InstalledInventorySha256,
  string AdapterArchiveSha256);

internal sealed record TerrariaWorldCreationRecord(
  int Revision,
  Guid ProfileId,
  string WorldRootRelativePath,
  string WorldFileRelativePath,
  string InitialInstalledInventorySha256,
  string InitialAdapterArchiveSha256,
  Guid AttemptId,
  TerrariaWorldCreationPhase Phase);
internal static class TerrariaWorldCreationPolicy
{
  internal const int MaximumPlaintextBytes = 8192;
  internal const int MaximumProtectedBytes = 16384;
  /// <summary>
  /// Returns Held unless the inputs agree on one path. A matching stored record plus an existing
  /// world gives LoadExisting. With no record, an existing world gives RecordExisting. An absent,
  /// empty root with no prior profile evidence gives ReserveCreation.
  /// </summary>
  internal static TerrariaWorldCreationDecision Evaluate(
    TerrariaWorldCreationTarget target,
    TerrariaWorldRecordState recordState,
    TerrariaWorldCreationRecord? record,
    TerrariaWorldTargetObservation observation,
    bool priorProfileEvidence)
  {
    ValidateTarget(target);
    // The last clause compares two booleans: Present with a null record, or any other state with a
    // non-null record, is held.
    if (!Enum.IsDefined(recordState) || !Enum.IsDefined(observation) || recordState == TerrariaWorldRecordState.Unavailable
      || observation == TerrariaWorldTargetObservation.Unavailable || recordState == TerrariaWorldRecordState.Present != record is not null)
      return TerrariaWorldCreationDecision.Held;
    if (recordState == TerrariaWorldRecordState.Present)
    {
      // A malformed stored record is held rather than thrown.
      try { ValidateRecord(record!); } catch (InvalidDataException) { return TerrariaWorldCreationDecision.Held; }
      // Identity is matched on profile, both paths and the installed inventory hash.
      if (record!.ProfileId != target.ProfileId
        || record.WorldRootRelativePath != target.WorldRootRelativePath
        || record.WorldFileRelativePath != target.WorldFileRelativePath
        || record.InitialInstalledInventorySha256 != target.InstalledInventorySha256)
        return TerrariaWorldCreationDecision.Held;
      return observation == TerrariaWorldTargetObservation.ExistingRegularWorld
        ? TerrariaWorldCreationDecision.LoadExisting : TerrariaWorldCreationDecision.Held;
    }
    if (observation == TerrariaWorldTargetObservation.ExistingRegularWorld) return TerrariaWorldCreationDecision.RecordExisting;
    return observation == TerrariaWorldTargetObservation.AbsentEmptyRoot && !priorProfileEvidence
      ? TerrariaWorldCreationDecision.ReserveCreation : TerrariaWorldCreationDecision.Held;
  }

  /// <summary>
  /// Produces a revision 1 record and checks it again before returning it.
  /// </summary>
  internal static TerrariaWorldCreationRecord CreateRecord(
    TerrariaWorldCreationTarget target, Guid attemptId, TerrariaWorldCreationPhase phase)
  {
    ValidateTarget(target);
    var record = new TerrariaWorldCreationRecord(1, target.ProfileId, target.WorldRootRelativePath,
      target.WorldFileRelativePath, target.InstalledInventorySha256, target.AdapterArchiveSha256, attemptId, phase);
    ValidateRecord(record);
    return record;
  }

  internal static void ValidateTarget(TerrariaWorldCreationTarget target)
  {
    if (target is null || target.ProfileId == Guid.Empty || !IsHash(target.InstalledInventorySha256)
      || !IsHash(target.AdapterArchiveSha256)) throw Invalid();
    // For example, root "Data/Servers/<id>/Worlds" with file "Data/Servers/<id>/Worlds/Main.wld"
    // leaves "Main.wld" as the file name.
    var expectedRoot = "Data/Servers/" + target.ProfileId.ToString("D") + "/";
    if (!IsPath(target.WorldRootRelativePath) || !IsPath(target.WorldFileRelativePath)
      || !target.WorldRootRelativePath.StartsWith(expectedRoot, StringComparison.Ordinal)
      || !target.WorldFileRelativePath.StartsWith(target.WorldRootRelativePath + "/", StringComparison.Ordinal)) throw Invalid();
    var file = target.WorldFileRelativePath[(target.WorldRootRelativePath.Length + 1)..];
    // The name must sit directly in the root, and the length check rejects a bare ".wld".
    if (file.Contains('/') || !file.EndsWith(".wld", StringComparison.OrdinalIgnoreCase) || file.Length <= 4) throw Invalid();
  }

  internal static void ValidateRecord(TerrariaWorldCreationRecord record)
  {
    // Only revision 1 is accepted. The initial hashes are then checked as if they formed a target.
    if (record is null || record.Revision != 1 || record.AttemptId == Guid.Empty || !Enum.IsDefined(record.Phase)) throw Invalid();
    ValidateTarget(new TerrariaWorldCreationTarget(record.ProfileId, record.WorldRootRelativePath,
      record.WorldFileRelativePath, record.InitialInstalledInventorySha256, record.InitialAdapterArchiveSha256));
  }

  /// <summary>
  /// Exactly 64 lowercase hex characters.
  /// </summary>
  private static bool IsHash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

  private static bool IsPath(string? value)
  {
    // The path must already equal its normalized form, and each segment must be trimmed, at most
    // 100 characters and not end with a dot.
    if (value is not { Length: > 0 and <= 240 } || value.Contains('\\') || value.Any(char.IsControl) || value.Contains('{') || value.Contains('}')
      || !SafeRelativePath.TryNormalize(value, out var normalized, out _) || value != normalized) return false;
    return value.Split('/').All(segment => segment.Length <= 100 && segment == segment.Trim() && !segment.EndsWith('.') && !IsReserved(segment));
  }

  private static bool IsReserved(string segment)
  {
    // Only the text before the first dot counts, so "con.txt" is reserved but "COM0" is not.
    var basename = segment.Split('.')[0];
    return basename.Equals("CON", StringComparison.OrdinalIgnoreCase) || basename.Equals("PRN", StringComparison.OrdinalIgnoreCase)
      || basename.Equals("AUX", StringComparison.OrdinalIgnoreCase) || basename.Equals("NUL", StringComparison.OrdinalIgnoreCase)
      || (basename.Length == 4 && basename[3] is >= '1' and <= '9'
        && (basename.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || basename.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)));
  }

  private static InvalidDataException Invalid() => new("The fixed Terraria world target/record is invalid.");
}
