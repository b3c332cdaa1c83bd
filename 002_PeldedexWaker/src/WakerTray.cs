/*
 * Owns the NotifyIcon and its context menu. Show refreshes the status lines from WakerService
 * every two seconds, when the menu opens and after pairing changes. At most one PairingWindow is
 * open at a time, and it opens on start when the service isn't paired. Start at sign-in is kept as
 * a value under the current user's Run key. Dispose stops the timer, closes the window and removes
 * the icon.
 */
using Microsoft.Win32;

namespace Peldedex.Waker;

// The tray icon: the status and last-wake lines, and the menu Pair…,
// Remove pairing, Start when I sign in, Exit.
internal sealed class WakerTray : IDisposable
{
    /// <summary>
    /// Windows runs each command listed under this key when the user signs in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly WakerService service;
    private readonly NotifyIcon icon;
    private readonly ToolStripMenuItem status = new() { Enabled = false };
    private readonly ToolStripMenuItem lastWake = new() { Enabled = false };
    private readonly ToolStripMenuItem remove = new(WakerText.MenuRemovePairing);
    private readonly ToolStripMenuItem startAtSignIn = new(WakerText.MenuStartAtSignIn) { CheckOnClick = true };
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so Show can update the menu items directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 2000 };
    private PairingWindow? pairingWindow;

    public WakerTray(WakerService service)
    {
        this.service = service;
        var menu = new ContextMenuStrip();
        menu.Items.Add(status);
        menu.Items.Add(lastWake);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(WakerText.MenuPair, null, (_, _) => ShowPairing());
        remove.Click += (_, _) => RemovePairing();
        menu.Items.Add(remove);
        // The checkmark starts from the registry. CheckOnClick flips it before Click fires, so the
        // handler receives the new state.
        startAtSignIn.Checked = StartsAtSignIn();
        startAtSignIn.Click += (_, _) => SetStartAtSignIn(startAtSignIn.Checked);
        menu.Items.Add(startAtSignIn);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(WakerText.MenuExit, null, (_, _) => Application.ExitThread());
        menu.Opening += (_, _) => Show();

        icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        icon.DoubleClick += (_, _) => ShowPairing();
        refresh.Tick += (_, _) => Show();
        refresh.Start();
        Show();
        if (!service.IsPaired)
        {
            ShowPairing();
        }
    }

    private void Show()
    {
        var line = service.Status;
        status.Text = line;
        lastWake.Text = service.LastWake;
        // The last-wake line is hidden while the service reports it as empty.
        lastWake.Visible = service.LastWake.Length > 0;
        remove.Enabled = service.IsPaired;
        // The tray's tooltip holds at most 127 characters.
        var tip = WakerText.AppName + "\n" + line;
        // For example, a tip of 140 characters is cut to its first 127.
        icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    private void ShowPairing()
    {
        // A window that was closed is disposed, so a new one is built. A live one is only brought
        // to the front.
        if (pairingWindow is { IsDisposed: false })
        {
            pairingWindow.Activate();
            return;
        }
        pairingWindow = new PairingWindow(service);
        // Refreshing on close shows a new pairing at once instead of waiting up to two seconds for
        // the timer.
        pairingWindow.FormClosed += (_, _) => Show();
        pairingWindow.Show();
    }

    private void RemovePairing()
    {
        if (!service.IsPaired)
        {
            return;
        }
        var question = string.Format(WakerText.ConfirmRemove, service.PcName);
        if (MessageBox.Show(question, WakerText.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            service.Unpair();
            Show();
        }
    }

    private static bool StartsAtSignIn()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Any string value under the app's name counts as on. Its path isn't compared with the
        // running executable.
        return key?.GetValue(WakerText.AppName) is string;
    }

    private static void SetStartAtSignIn(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
        {
            // The path is quoted so that one containing spaces is read as a single command.
            key.SetValue(WakerText.AppName, "\"" + Application.ExecutablePath + "\"");
        }
        else
        {
            // Turning the option off when the value is already gone does nothing.
            key.DeleteValue(WakerText.AppName, throwOnMissingValue: false);
        }
    }

    public void Dispose()
    {
        refresh.Dispose();
        pairingWindow?.Dispose();
        // The icon is hidden before disposal so it leaves the tray right away.
        icon.Visible = false;
        icon.Dispose();
    }
}
