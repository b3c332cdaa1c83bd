/*
 * Result of linking a save folder, from already linked to renamed.
 */
namespace Peldedex.Service.SaveFolders;

internal enum SaveFolderLinkOutcome { AlreadyLinked, Linked, MovedIntoData, KeptAside, ReplacedBrokenLink, Renamed }
