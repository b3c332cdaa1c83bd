namespace Peldedex.Waker;

internal static class Program
{
    // The tray program's start: the log and the saved pairing live in the user's own
    // Peldedex Waker folder, the service starts from what was saved, and Exit disposes it.
    [STAThread]
    private static void Main()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), WakerText.AppName);
        var log = new WakerLog(folder);
        var store = new PairingStore(folder);
        using var service = new WakerService(store, log);
        log.Write("started");
        service.StartFromSaved();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var tray = new WakerTray(service);
        Application.Run();
        log.Write("exited");
    }
}
