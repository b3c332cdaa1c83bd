/*
 * Builds the panel telling players what to install for a server's mods and renders it as clipboard
 * text. Build sorts the applied, enabled mods into required, optional and server-only groups using
 * the provider's item for each, then picks a summary from the delivery mode and provider. It adds
 * a Workshop collection link from CollectionOf. CollectionOf returns an id only when every
 * enabled, client-required Workshop mod shares one numeric collection id; dependency-added mods
 * without a collection id are ignored, so [A in 123, dependency B with none] gives "123".
 * ShareText reads only the finished panel.
 */
using System.Globalization;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Mods;

/// <summary>What a provider needs on every player's PC for one server's mods.</summary>
public static class PlayerModsPresentation {
  public const string WorkshopCollectionUrlPrefix = "https://steamcommunity.com/sharedfiles/filedetails/?id=";

  /// <summary>Builds the panel from the applied mod set (<paramref name="applied"/>),
  /// using the provider's entries (<paramref name="items"/>) for each mod.</summary>
  public static ServerPlayerModsItem Build(
    GameAdapterModPlayerDownloads delivery,
    GameAdapterModSourceProviderKind provider,
    string loaderDisplayName,
    string gameVersion,
    IReadOnlyList<ModSetEntry> applied,
    IReadOnlyList<ServerModItem> items,
    ServerPlayerShareItem? share) {
    // TryAdd keeps the first item for each project id, so duplicate items don't throw. Enabled
    // mods with no item are left out of every group.
    var byId = new Dictionary<string, ServerModItem>(StringComparer.Ordinal);
    foreach (ServerModItem mod in items) byId.TryAdd(mod.ProjectId, mod);
    var required = new List<ServerModItem>();
    var optional = new List<ServerModItem>();
    var serverOnly = new List<string>();
    foreach (ModSetEntry mod in applied.Where(mod => mod.Enabled)) {
      if (!byId.TryGetValue(mod.ProjectId, out ServerModItem? item)) continue;
      // When players need no downloads, every shown mod is listed as server-only. Otherwise a
      // client-side requirement other than Required or Optional also means server-only. Groups
      // keep the applied list's order.
      if (delivery is GameAdapterModPlayerDownloads.NotNeeded) serverOnly.Add(mod.Title);
      else if (mod.ClientSide is ModSideRequirement.Required) required.Add(item);
      else if (mod.ClientSide is ModSideRequirement.Optional) optional.Add(item);
      else serverOnly.Add(mod.Title);
    }
    string? collection = provider is GameAdapterModSourceProviderKind.SteamWorkshop
      ? CollectionOf(applied) : null;
    // The count covers required mods only. The switch arms are tried in order, so NotNeeded is
    // checked first, and any other mode with no required or optional mods gets the "no extra mods"
    // text before its own text; the crossplay sentence is added only for CurseForge with
    // GameDownloadsOnJoin.
    int count = required.Count;
    string summary = delivery switch {
      GameAdapterModPlayerDownloads.NotNeeded =>
        "Players need no mods: this game's mods run only on the server.",
      _ when count == 0 && optional.Count == 0 => "Players need no extra mods to join.",
      GameAdapterModPlayerDownloads.ClientPack =>
        $"Players install {loaderDisplayName} for game version {gameVersion} and {Mods(count)} below. " +
        "The client pack does all of it in one step: players open it in the Modrinth App or Prism Launcher.",
      GameAdapterModPlayerDownloads.SubscribeBeforeJoining =>
        $"Players subscribe to {Mods(count)} on the Steam Workshop before joining. " +
        "The game can offer to download missing mods, but that is slow and can restart the game several times.",
      GameAdapterModPlayerDownloads.GameDownloadsOnJoin =>
        $"The game downloads {Mods(count)} when a player joins. " +
        "Big mods can take a few minutes the first time." +
        (provider is GameAdapterModSourceProviderKind.CurseForge
          ? " Console players can join only if every mod supports crossplay." : string.Empty),
      _ when provider is GameAdapterModSourceProviderKind.CurseForge =>
        $"Players need {Mods(count)} from CurseForge.",
      _ when provider is GameAdapterModSourceProviderKind.SteamWorkshop =>
        $"Players need {Mods(count)} from the Steam Workshop.",
      _ => $"Players install {loaderDisplayName} for game version {gameVersion} and {Mods(count)} below.",
    };
    // The collection link appears only when there is a collection and at least one required mod.
    // Saving a client pack needs the ClientPack mode and at least one required or optional mod.
    return new ServerPlayerModsItem(delivery, summary, required, optional, serverOnly,
      collection is null || required.Count == 0 ? null : WorkshopCollectionUrlPrefix + collection,
      CanSaveClientPack: delivery is GameAdapterModPlayerDownloads.ClientPack && required.Count + optional.Count > 0,
      Share: share);
  }

  /// <summary>The Steam Workshop collection they can subscribe to: only when
  /// <b>every</b> player-facing download is on that collection.</summary>
  public static string? CollectionOf(IReadOnlyList<ModSetEntry> applied) => applied
    .Where(mod => mod.Enabled && mod.Source is ModSourceKind.SteamWorkshop
      && mod.ClientSide is ModSideRequirement.Required && (!mod.AddedAsDependency || mod.CollectionId is not null))
    .Select(mod => mod.CollectionId).Distinct(StringComparer.Ordinal).ToArray() is [{ } collection] && ModSetRules.IsNumericId(collection) ? collection : null;

  /// <summary>Plain text for the clipboard. Says which mods players need, which they may add,
  /// and which run only on the server.</summary>
  public static string ShareText(string serverName, ServerPlayerModsItem players, int maximumLines = 30) {
    // Title and summary come first. The share link follows only when sharing is enabled and has a
    // URL, and the collection link comes after it.
    var lines = new List<string> { $"{serverName}: mods for players", players.Summary };
    if (players.Share is { Enabled: true, Url: { } url })
      lines.Add("Everything you need: " + url);
    if (players.CollectionUrl is { } collection)
      lines.Add("Subscribe to all of them: " + collection);
    if (players.Required.Count > 0) {
      lines.Add(players.Delivery is GameAdapterModPlayerDownloads.GameDownloadsOnJoin ? "Mods:" : "Required:");
      // With the default limit of 30, 35 required mods give 30 bullet lines and "• and 5 more".
      // Optional titles are cut at the limit with no marker, and server-only titles end with ", …"
      // when cut.
      lines.AddRange(players.Required.Take(maximumLines).Select(Line));
      if (players.Required.Count > maximumLines) lines.Add($"• and {players.Required.Count - maximumLines} more");
    }
    if (players.Optional.Count > 0)
      lines.Add("Optional: " + string.Join(", ", players.Optional.Take(maximumLines).Select(mod => mod.Title)));
    if (players.ServerOnly.Count > 0)
      lines.Add("Server only, you don't need these: " + string.Join(", ", players.ServerOnly.Take(maximumLines))
        + (players.ServerOnly.Count > maximumLines ? ", …" : string.Empty));
    // Lines are joined with "\n", not the platform's newline.
    return string.Join("\n", lines);
  }

  /// <summary>
  /// Only Modrinth lines include the version number.
  /// </summary>
  private static string Line(ServerModItem mod) => mod.Source switch {
    ModSourceKind.Modrinth => $"• {mod.Title} {mod.VersionNumber}: {mod.ProjectUrl}",
    _ => "• " + mod.Title + ": " + mod.ProjectUrl,
  };

  /// <summary>
  /// Formats the number with the invariant culture; a count of zero gives "these 0 mods".
  /// </summary>
  private static string Mods(int count) => count == 1 ? "this mod" : "these " + count.ToString(CultureInfo.InvariantCulture) + " mods";
}
