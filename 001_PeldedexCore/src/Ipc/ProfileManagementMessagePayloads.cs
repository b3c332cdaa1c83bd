namespace Peldedex.Core.Ipc;

using System;
using System.Collections.Generic;

/// <summary>
/// Carries a typed destructive confirmation before app-managed game files are removed.
/// Continuity fork codes and blocked-server records stay in the database; this action only removes local game files.
/// </summary>
/// <param name="ProfileId">Identifier of the profile whose local game copy should be removed.</param>
/// <param name="Confirmation">Exact destructive action phrase typed by the user.</param>
/// <param name="DeleteOffsiteCopies">Optional request to delete selected offsite Playfile and Accountfile copies; ordinary profile removal leaves them untouched.</param>
public sealed record RemoveGamePayload(Guid ProfileId, string Confirmation, bool DeleteOffsiteCopies = false);

/// <summary>
/// Carries a typed destructive confirmation and optional game-folder deletion request.
/// App-linked game files are removed only when <paramref name="DeleteGameFolder"/> is true.
/// </summary>
/// <param name="ProfileId">Identifier of the profile to remove from Peldedex.</param>
/// <param name="Confirmation">Exact destructive action phrase typed by the user.</param>
/// <param name="DeleteGameFolder">Optional request to delete app-linked game files that can no longer produce continuity-fork codes.</param>
public sealed record RemoveBlockedServerPayload(Guid ProfileId, string Confirmation, bool DeleteGameFolder = false);

/// <summary>
/// Carries the trimmed display label typed by the user for a persistent continuity-fork server entry.
/// Empty labels clear the label and restore the Continuity fork token display.
/// </summary>
/// <param name="ProfileId">Identifier of the continuity-fork server entry whose label should change.</param>
/// <param name="Label">Replacement display label, or an empty string to clear it.</param>
public sealed record RenameServerPayload(Guid ProfileId, string Label);

/// <summary>
/// Carries the desired per-game automatic-update switch state for one local game profile.
/// The backend stores the shared app-level game-update verification policy and game.loop preview-channel preference.
/// </summary>
/// <param name="ProfileId">Identifier of the profile whose setting should be persisted.</param>
/// <param name="Enabled">True to use the app-level continuity-fork update policy and apply game.loop preview preference; false to disable policy and replace an active preview build with the current stable build.</param>
public sealed record SetGameUpdateSwitchPayload(Guid ProfileId, bool Enabled);

/// <summary>
/// Returns the local game profiles whose effective update settings are switched off.
/// </summary>
/// <param name="Off">Profiles that remain in the list but should render an X instead of a checkmark; enabled profiles are omitted.</param>
public sealed record GameUpdateSwitchesResult(IReadOnlyList<Guid> Off);

/// <summary>
/// Returns the entry after a rename. Label and DisplayName are separate values, so an empty Label
/// from a cleared rename can be sent alongside a non-empty DisplayName. As a positional record, its
/// parameter order sets the deconstruction order, so reordering the parameters changes what
/// existing deconstructing callers receive.
/// </summary>
public sealed record RenameServerResult(Guid ProfileId, string DisplayName, string Label);

/// <summary>
/// Reports the outcome of a blocked-server removal. GameFolderDeleted and GameFolderKept are
/// independent flags that nothing in the record ties together, so both false or both true can be
/// represented; consumers should read each one rather than treating one as the negation of the
/// other. DeletedRecordCount is a plain int with no range enforced here.
/// </summary>
public sealed record RemoveBlockedServerResult(Guid ProfileId, string DisplayName, int DeletedRecordCount, bool GameFolderDeleted, bool GameFolderKept);
