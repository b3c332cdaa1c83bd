using System.Windows;

namespace Peldedex.Satellite;

public partial class App : global::System.Windows.Application
{
}
