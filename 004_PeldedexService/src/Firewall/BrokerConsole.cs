namespace Peldedex.Service.Firewall;

internal static class BrokerConsole
{
    // cmd creates a console only for this broker. Console I/O must remain valid
    // for Windows, but its window is an implementation detail of a hidden action.
    internal static void DetachIfOwnedAlone()
    {
        var owners = new uint[2];
        // The call returns the number of attached processes, so two slots are enough to tell sole
        // ownership from shared; a shared console is left attached.
        if (NativeMethods.GetConsoleProcessList(owners, (uint)owners.Length) != 1) return;
        // Output goes to null writers first, so later console writes never use the released
        // console.
        Console.SetOut(TextWriter.Null);
        Console.SetError(TextWriter.Null);
        NativeMethods.FreeConsole();
    }
}
