using System.Runtime.InteropServices;
using System.Windows;

namespace Peldedex.Desktop;

/// <summary>Copies text to the Windows clipboard.</summary>
internal static class NativeClipboard
{
    /// <summary>
    /// Another program may hold the clipboard open for a moment, so a busy clipboard is tried up to
    /// five times, 100 ms apart. False when it stays busy.
    /// </summary>
    internal static async Task<bool> TrySetTextAsync(string text)
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(text, true);
                return true;
            }
            catch (COMException)
            {
                await Task.Delay(100);
            }
        }
        return false;
    }
}
