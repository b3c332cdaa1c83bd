/*
 * Replaces the standard window frame with a custom caption bar: a WindowChrome with no resize
 * border and no system caption buttons, plus a docked top bar showing the icon, the window title
 * and a close button. Apply is the entry point. It installs the chrome, hooks SourceInitialized to
 * tint the window border through DWM once a native handle exists, and wraps the caller's content
 * in a DockPanel below the bar. The close button is returned so the caller decides when to reveal
 * it.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;

namespace Peldedex.Updater;

internal static partial class UpdaterTitleBar
{
    /// <summary>
    /// Used both for the chrome's draggable caption area and for the bar's drawn height, so
    /// changing one without the other misaligns the drag region.
    /// </summary>
    internal const double CaptionHeight = 38;

    internal const string TitleBarColor = "#1F5FBF";
    internal const string BandColor = "#CC5500";

    internal const string CloseHoverColor = "#C42B1C";
    internal const string ClosePressedColor = "#9F2418";
    internal const int BorderColorRef = 0x003373B8; // DWM COLORREF is 0x00BBGGRR
    private const string CloseGlyph = "\uE8BB";

    /// <summary>
    /// Call this before the window's handle is created, because SourceInitialized is raised only
    /// once and a later hook would leave the border untinted. This replaces whatever Content the
    /// window already held.
    /// </summary>
    internal static Button Apply(Window window, UIElement content)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(content);

        // With a zero ResizeBorderThickness, dragging the edges cannot resize the window.
        WindowChrome.SetWindowChrome(window, CreateChrome());
        window.SourceInitialized += (_, _) => ApplyBorderColor(window);
        window.ContentRendered += (_, _) =>
        {
            // Re-measure once the content has rendered so SizeToContent
            // re-fits the window.
            if (window.SizeToContent != SizeToContent.Manual)
            {
                window.InvalidateMeasure();
            }
        };

        Button close = CreateCloseButton();
        close.Click += (_, _) => SystemCommands.CloseWindow(window);
        // The button starts collapsed, so it stays hidden until the caller makes it visible
        // through the returned reference.
        close.Visibility = Visibility.Collapsed;

        Border bar = CreateBar(window.Title, close);
        DockPanel root = new()
        {
            LastChildFill = true
        };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        // The content must be added last so that LastChildFill stretches it over the space below
        // the docked bar.
        root.Children.Add(content);
        window.Content = root;
        return close;
    }

    internal static WindowChrome CreateChrome()
    {
        // UseAeroCaptionButtons false stops the system minimize, maximize and close buttons from
        // being drawn, which leaves the custom button as the only one.
        return new WindowChrome
        {
            CaptionHeight = CaptionHeight,
            ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        };
    }

    private static Border CreateBar(string title, Button close)
    {
        // LastChildFill is false so the title keeps its natural width. ClipToBounds keeps a long
        // title from painting into the close button's column.
        DockPanel content = new()
        {
            LastChildFill = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 8, 0),
            ClipToBounds = true
        };
        // The icon is optional. Without it, the title's left margin drops from 9 to 0, so the text
        // starts at the panel's 10-pixel padding.
        BitmapSource? icon = LoadIcon();
        if (icon is not null)
        {
            Image image = new()
            {
                Source = icon,
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            content.Children.Add(image);
        }

        content.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(icon is null ? 0 : 9, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The star column holds the icon and title, and the auto column holds the 46-wide button.
        // A long title shrinks and ends in an ellipsis rather than pushing the button out.
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(content);
        Grid.SetColumn(close, 1);
        row.Children.Add(close);

        // The 3-pixel bottom band is drawn inside the CaptionHeight, not added below it.
        return new Border
        {
            Height = CaptionHeight,
            Background = Brush(TitleBarColor),
            BorderBrush = Brush(BandColor),
            BorderThickness = new Thickness(0, 0, 0, 3),
            Child = row
        };
    }

    private static Button CreateCloseButton()
    {
        // The template's Border is named "Face" so the trigger setters can target it. Its
        // background binds to the button's transparent Background until a trigger overrides it.
        FrameworkElementFactory backdrop = new(typeof(Border), "Face");
        backdrop.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Turning off access-key recognition keeps the glyph text from being scanned for
        // underscore shortcuts.
        presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
        backdrop.AppendChild(presenter);

        ControlTemplate template = new(typeof(Button))
        {
            VisualTree = backdrop
        };
        Trigger hover = new()
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Brush(CloseHoverColor), "Face"));
        Trigger pressed = new()
        {
            Property = ButtonBase.IsPressedProperty,
            Value = true
        };
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, Brush(ClosePressedColor), "Face"));
        template.Triggers.Add(hover);
        // The pressed trigger is added after the hover trigger, and a later trigger wins when both
        // apply, so the darker pressed color shows while the mouse button is held over the
        // control.
        template.Triggers.Add(pressed);

        // Because the button is neither focusable nor a tab stop, keyboard focus stays in the
        // content.
        Button button = new()
        {
            Content = CloseGlyph,
            Width = 46,
            Foreground = Brushes.White,
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Focusable = false,
            IsTabStop = false,
            Cursor = Cursors.Arrow,
            ToolTip = "Close",
            Template = template
        };
        // Without this the caption area would take the button's clicks as
        // window drags.
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        // The visible content is only a font glyph, so this name gives assistive tools a readable
        // label.
        AutomationProperties.SetName(button, "Close");
        return button;
    }

    private static void ApplyBorderColor(Window window)
    {
        // Builds below 10.0.22000 return here and keep the default border.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return;
        }

        IntPtr handle = new WindowInteropHelper(window).Handle;
        // If there is no native window yet, there is nothing to tint.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        int color = BorderColorRef;
        NativeMethods.DwmSetWindowAttribute(
            handle,
            34, // DWMWA_BORDER_COLOR
            ref color,
            sizeof(int));
    }

    private static BitmapSource? LoadIcon()
    {
        try
        {
            // The code takes the widest frame in the .ico and lets HighQuality scaling shrink it
            // to 22×22. OnLoad reads the stream fully at creation, and an icon with no frames
            // yields null.
            return BitmapDecoder
                .Create(
                    new Uri("pack://application:,,,/Peldedex.Updater;component/Assets/Peldedex.ico", UriKind.Absolute),
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad)
                .Frames
                .OrderByDescending(frame => frame.PixelWidth)
                .FirstOrDefault();
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UriFormatException or InvalidOperationException)
        {
            return null; // the bar simply carries the title without the icon
        }
    }

    private static SolidColorBrush Brush(string hex)
    {
        // Each call returns a new brush parsed from the hex text; only the class's constants are
        // passed in.
        return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    }
}
