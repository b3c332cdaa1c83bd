using System.Windows;

namespace Peldedex.Desktop;

internal static partial class PeldedexWindowChrome
{
    /// <summary>
    /// The content shown left of the caption buttons in PeldedexWindowControlTemplate.
    /// </summary>
    internal static readonly DependencyProperty AppTitleActionsProperty =
        DependencyProperty.RegisterAttached("AppTitleActions", typeof(object), typeof(PeldedexWindowChrome));

    internal static object GetAppTitleActions(DependencyObject element) => element.GetValue(AppTitleActionsProperty);

    internal static void SetAppTitleActions(DependencyObject element, object value) => element.SetValue(AppTitleActionsProperty, value);
}
