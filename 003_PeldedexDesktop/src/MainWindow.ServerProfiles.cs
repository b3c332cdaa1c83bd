using System;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Core.Vanilla;
using Peldedex.Core.Worlds;
using System.Windows;
using Wpf = System.Windows.Controls;

namespace Peldedex.Desktop;

/// <summary>
/// A target server that worlds can move to, identified by its profile id.
/// </summary>
public sealed record MoveWorldsServer(Guid ProfileId, string Name);
