using System;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using System.Windows;
using Wpf = System.Windows.Controls;

namespace Peldedex.Desktop;

