using Peldedex.Core.Mods;
namespace Peldedex.Core.Ipc;

/// <summary>One config row in a plan, with its planned action and operator choice.</summary>
public sealed record ServerModConfigItem(string Key, string RelativePath, ModConfigMergeAction Action, ModConfigChoice? Choice);
