using System;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Core.Vanilla;
using Peldedex.Core.Worlds;
using System.Windows;
using Wpf = System.Windows.Controls;

namespace Peldedex.Desktop;

