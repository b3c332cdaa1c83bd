/*
 * Declares two private state enums on the main window, one for overall readiness and one for what
 * the web probe reports about the engine's health.
 */
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    private enum ReadinessState
    {
        Offline,
        Starting,
        Ready,
        Error
    }

    private enum WebProbeState
    {
        Unavailable,
        WaitingForEngine,
        Ready,
        HealthDegraded
    }
}
