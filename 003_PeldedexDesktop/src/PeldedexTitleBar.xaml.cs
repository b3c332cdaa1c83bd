/*
 * Provides a custom window title bar: it finds its host window, mirrors that window's maximized
 * state and resize mode onto the caption buttons, and sends button clicks back to the window as
 * system commands. TitleBar_Loaded attaches to the window and subscribes to its StateChanged and
 * ResizeMode changes. Both changes lead to ApplyState. TitleBar_Unloaded unsubscribes and forgets
 * the window. While no window is attached, every click handler does nothing. A separate
 * WindowTitle dependency property switches the title text between a custom title and the default
 * branding.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace Peldedex.Desktop;

public partial class PeldedexTitleBar : UserControl
{
    internal const string MaximizeGlyph = "\uE922";
    internal const string RestoreGlyph = "\uE923";

    public static readonly DependencyProperty WindowTitleProperty =
        DependencyProperty.Register(
            nameof(WindowTitle), typeof(string), typeof(PeldedexTitleBar),
            new PropertyMetadata(null, static (bar, _) => ((PeldedexTitleBar)bar).ApplyWindowTitle()));

    private static readonly DependencyPropertyDescriptor ResizeModeDescriptor =
        DependencyPropertyDescriptor.FromProperty(Window.ResizeModeProperty, typeof(Window));

    private Window? _window;

    public PeldedexTitleBar()
    {
        InitializeComponent();
        TitleIcon.Source = LoadIcon();
    }

    public string Version
    {
        get => VersionText.Text;
        set => VersionText.Text = value;
    }

    public string? WindowTitle
    {
        get => (string?)GetValue(WindowTitleProperty);
        set => SetValue(WindowTitleProperty, value);
    }

    private void ApplyWindowTitle()
    {
        var title = WindowTitle;
        var hasTitle = title is not null;
        // Only null counts as "no title". An empty string still replaces "Peldedex" and hides both
        // the version pill and the subtitle.
        TitleNameText.Text = hasTitle ? title! : "Peldedex";
        VersionPill.Visibility = hasTitle ? Visibility.Collapsed : Visibility.Visible;
        TitleSubtitleText.Visibility = hasTitle ? Visibility.Collapsed : Visibility.Visible;
    }

    private void TitleBar_Loaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Returning when the window is the one already attached prevents a second subscription if
        // Loaded fires again without an Unloaded in between.
        if (window is null || window == _window)
        {
            return;
        }

        _window = window;
        _window.StateChanged += Window_StateChanged;
        // A ResizeMode change goes through the same handler, so the set of visible caption buttons
        // is recomputed as well as the glyph.
        ResizeModeDescriptor.AddValueChanged(_window, Window_StateChanged);
        ApplyState();
    }

    private void TitleBar_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            _window.StateChanged -= Window_StateChanged;
            ResizeModeDescriptor.RemoveValueChanged(_window, Window_StateChanged);
        }

        // Clearing the field lets a later Loaded pass the equality check and attach again, even to
        // the same window.
        _window = null;
    }

    private void Window_StateChanged(object? sender, EventArgs e) => ApplyState();

    private void ApplyState()
    {
        if (_window is null)
        {
            return;
        }

        var maximized = _window.WindowState == WindowState.Maximized;
        MaximizeButton.Content = maximized ? RestoreGlyph : MaximizeGlyph;
        var maximizeName = maximized ? "Restore" : "Maximize";
        MaximizeButton.ToolTip = maximizeName;
        AutomationProperties.SetName(MaximizeButton, maximizeName);

        // For example, CanMinimize gives (true, false), so Minimize stays visible and Maximize is
        // collapsed.
        var (showMinimize, showMaximize) = CaptionButtons(_window.ResizeMode);
        MinimizeButton.Visibility = showMinimize ? Visibility.Visible : Visibility.Collapsed;
        MaximizeButton.Visibility = showMaximize ? Visibility.Visible : Visibility.Collapsed;

        // Compensate the window's own maximized overflow.
        var frame = _window.Template?.FindName("PeldedexWindowFrame", _window) as FrameworkElement
                    ?? _window.Content as FrameworkElement;
        if (frame is not null)
        {
            // When maximized, the margin equals the system resize-border thickness. It returns to
            // zero on restore.
            frame.Margin = MaximizedInset(maximized);
        }
    }

    internal static (bool Minimize, bool Maximize) CaptionButtons(ResizeMode mode) =>
        mode switch
        {
            ResizeMode.NoResize => (false, false),
            ResizeMode.CanMinimize => (true, false),
            _ => (true, true),
        };

    internal static Thickness MaximizedInset(bool maximized) =>
        maximized ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            SystemCommands.MinimizeWindow(_window);
        }
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_window is null)
        {
            return;
        }

        if (_window.WindowState == WindowState.Maximized)
        {
            SystemCommands.RestoreWindow(_window);
        }
        else
        {
            SystemCommands.MaximizeWindow(_window);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_window is not null)
        {
            SystemCommands.CloseWindow(_window);
        }
    }

    private static BitmapSource? LoadIcon()
    {
        try
        {
            var decoder = BitmapDecoder.Create(
                new Uri("pack://application:,,,/Peldedex.Desktop;component/Assets/Peldedex.ico", UriKind.Absolute),
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            // Picks the widest frame in the icon. An icon with no frames yields null.
            return decoder.Frames.OrderByDescending(frame => frame.PixelWidth).FirstOrDefault();
        }
        catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or UriFormatException or InvalidOperationException)
        {
            // Only these four exception types leave the icon empty. Any other exception propagates
            // out of the constructor.
            return null;
        }
    }
}
