using System.IO;
using System.Security.Cryptography;
using System.Windows;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Microsoft.Win32;

namespace Peldedex.Desktop;

/// <summary>
/// Choosing a backup keys file and asking the service to use it — the Offsite tab's This PC section.
/// </summary>
internal static class OffsiteKeysPicker
{
    /// <summary>The largest file read as a keys file; a keys file is a few hundred bytes.</summary>
    internal const int MaximumFileBytes = 64 * 1024;

    /// <summary>
    /// Asks for a keys file, says what would be locked in, and sends it over the pipe. Returns
    /// the status the service answered with and its sentence, or null when the person chose
    /// Cancel. The key bytes read from the file are zeroed before it returns.
    /// </summary>
    internal static async Task<(OffsiteBackupStatus Status, string Feedback)?> PickAndRestoreAsync(
        Window owner, PeldedexServiceClient client, OffsiteBackupStatus? current)
    {
        OpenFileDialog picker = new()
        {
            Title = "Choose a Peldedex offsite keys file",
            Filter = "Peldedex keys file (*.json)|*.json",
            Multiselect = false,
        };
        if (picker.ShowDialog(owner) != true)
        {
            return null;
        }

        string text;
        OffsiteKeysFileContent content;
        try
        {
            // The size is checked before reading, so a large file is rejected without loading it.
            // Anything over 64 KiB is treated as not a keys file.
            if (new FileInfo(picker.FileName).Length > MaximumFileBytes)
            {
                throw new InvalidDataException();
            }

            text = await File.ReadAllTextAsync(picker.FileName);
            content = OffsiteKeysFile.Read(text);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            DsmDialogWindow.ShowMessage(owner, "Restore keys", "That file is not a Peldedex offsite keys file.",
                "Choose the .json file made by Export keys in Offsite World Backups.",
                DsmDialogKind.Warning);
            return null;
        }

        // The try starts once content exists, so the key bytes are zeroed on every later path:
        // cancel, a failed send, or success.
        try
        {
            // The id is taken before the send so the success sentence can name it. The file must
            // hold at least one key.
            string keyId = OffsiteBackupEnvelope.KeyId(content.Keys[0]);
            bool confirmed = DsmDialogWindow.Confirm(
                owner, "Restore keys",
                "Use the keys exported from " + (content.ExportedFrom ?? "another PC") + "?",
                OffsitePresentationRules.RestoreExplanation(content, current?.EncryptionKeyId),
                "Restore keys", DsmDialogKind.Warning, "Cancel");
            if (!confirmed)
            {
                return null;
            }

            // The original file text is sent, not the parsed content, so the service reads the
            // file itself.
            OffsiteBackupStatus status = await client.SendAsync<RestoreOffsiteKeysPayload, OffsiteBackupStatus>(
                PipeOperation.RestoreOffsiteKeys, new RestoreOffsiteKeysPayload(text));
            return (status, "Keys " + keyId + " restored.");
        }
        finally
        {
            foreach (byte[] key in content.Keys)
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }
}
