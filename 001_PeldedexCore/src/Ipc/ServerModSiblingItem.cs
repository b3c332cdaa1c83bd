using Peldedex.Core.Mods;
namespace Peldedex.Core.Ipc;

/// <summary>One other local mod profile.</summary>
public sealed record ServerModSiblingItem(Guid ProfileId, string DisplayName, int ModCount, string PackTitle);
