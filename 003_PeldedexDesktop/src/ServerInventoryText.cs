namespace Peldedex.Desktop;

/// <summary>Restore wording shared by the Backups and operation screens.</summary>
internal static class ServerInventoryText
{
    internal const string RestoreDescriptionNative = "Stop the server before restoring. Peldedex validates the backup, keeps a safety backup of the current save data, and swaps the complete stopped save directory in one step. Server settings are not restored.";
    internal const string RestoreDescriptionGeneric = "Stop the server before restoring. Peldedex validates the backup, keeps a safety backup of the current world data, and restores only the files the installed save plan allows. Server settings are not restored.";
}
