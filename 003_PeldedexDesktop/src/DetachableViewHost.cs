/*
 * Hosts a view that can be moved out of its place into a separate floating window and back again,
 * remembering each window's geometry under the host's view key. PopOut builds the window and fills
 * it in one of two ways: it moves the view itself into a scrolling PopOutViewportPresenter, or it
 * renders FloatingTemplate against the host's DataContext. It then leaves a placeholder with a
 * pop-back button in the slot. Every close goes through the window's Closed handler, which saves
 * the placement through PopOutPlacementStore and then calls ReturnView to put the view back and
 * restore its local DataContext. On Loaded, RestoreSavedWindow can reopen a window that the saved
 * placement marks as open, and an inherited attached flag can hide the pop-out button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;
using Peldedex.Core.Paths;
using System.Text.Json;
using System.Linq;
using System;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.IO;

namespace Peldedex.Desktop;

[System.Windows.Markup.ContentProperty(nameof(View))]
public sealed class DetachableViewHost : UserControl
{
    /// <summary>
    /// The hosted element. It sits in _slot while docked, and in the floating presenter while
    /// detached without a template.
    /// </summary>
    private FrameworkElement? _view;
    private Window? _window;
    /// <summary>
    /// These three are set only while detached. The scroll viewer and presenter hold the moved
    /// view, or the templated control holds a fresh root, and ReturnView clears all of them.
    /// </summary>
    private ScrollViewer? _floatingContent;
    private ContentControl? _floatingTemplated;
    private PopOutViewportPresenter? _floatingPresenter;
    /// <summary>
    /// The view's local DataContext as read before detaching. It is DependencyProperty.UnsetValue
    /// when the view only inherited one.
    /// </summary>
    private object? _originalDataContext;
    /// <summary>
    /// Read by the Closed handler. PopOut sets it to true, and PopBack overwrites it with its
    /// argument just before closing.
    /// </summary>
    private bool _activateOwnerOnClose;
    /// <summary>
    /// Set when the owner starts a Closing that is not already cancelled, and written into the
    /// placement saved when the floating window closes.
    /// </summary>
    private bool _ownerClosing;
    /// <summary>
    /// Null while the button is not suppressed.
    /// </summary>
    private Visibility? _popOutVisibilityBeforeSuppression;

    public static readonly DependencyProperty ViewKeyProperty =
        DependencyProperty.Register(nameof(ViewKey), typeof(string), typeof(DetachableViewHost));
    public static readonly DependencyProperty ViewTitleProperty =
        DependencyProperty.Register(nameof(ViewTitle), typeof(string), typeof(DetachableViewHost));
    private static readonly DependencyPropertyKey IsDetachedPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsDetached), typeof(bool), typeof(DetachableViewHost),
            new PropertyMetadata(false));
    public static readonly DependencyProperty IsDetachedProperty = IsDetachedPropertyKey.DependencyProperty;

    /// <summary>
    /// An inherited attached flag. When it becomes true on a host, that host's pop-out button
    /// collapses, and when it turns false the earlier visibility returns.
    /// </summary>
    public static readonly DependencyProperty SuppressNestedPopOutProperty =
        DependencyProperty.RegisterAttached(
            "SuppressNestedPopOut", typeof(bool), typeof(DetachableViewHost),
            new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.Inherits,
                OnSuppressNestedPopOutChanged));
    public static bool GetIsFloating(DependencyObject value) =>
        (bool)value.GetValue(IsFloatingProperty);
    public static void SetIsFloating(DependencyObject value, bool floating) =>
        value.SetValue(IsFloatingProperty, floating);
    public static bool GetSuppressNestedPopOut(DependencyObject value) =>
        (bool)value.GetValue(SuppressNestedPopOutProperty);
    public static void SetSuppressNestedPopOut(DependencyObject value, bool suppress) =>
        value.SetValue(SuppressNestedPopOutProperty, suppress);
    private static void OnSuppressNestedPopOutChanged(
        DependencyObject value, DependencyPropertyChangedEventArgs args)
    {
        if (value is not DetachableViewHost host) return;
        if ((bool)args.NewValue)
        {
            // The ??= keeps the first remembered visibility if true is applied again, so the
            // collapsed state is never stored as the value to restore.
            host._popOutVisibilityBeforeSuppression ??= host._popOut.Visibility;
            // SetCurrentValue changes the value without replacing any style or binding on
            // Visibility with a local value.
            host._popOut.SetCurrentValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        }
        else if (host._popOutVisibilityBeforeSuppression is { } restored)
        {
            host._popOut.SetCurrentValue(UIElement.VisibilityProperty, restored);
            host._popOutVisibilityBeforeSuppression = null;
        }
    }

    /// <summary>
    /// Reopens a view's saved pop-out window when it is first presented.
    /// Restoration happens at most once per process and view key.
    /// </summary>
    public static readonly DependencyProperty RestoresSavedWindowProperty =
        DependencyProperty.Register(
            nameof(RestoresSavedWindow), typeof(bool), typeof(DetachableViewHost),
            new PropertyMetadata(false));
    /// <summary>
    /// Keys already restored, shared by every host in the process. It is locked because any host
    /// may add to it.
    /// </summary>
    private static readonly HashSet<string> RestoredThisProcess = new(StringComparer.Ordinal);

    /// <summary>
    /// Optional template for the detached window's root, bound to this host's DataContext.
    /// </summary>
    public static readonly DependencyProperty FloatingTemplateProperty =
        DependencyProperty.Register(nameof(FloatingTemplate), typeof(DataTemplate), typeof(DetachableViewHost));
    /// <summary>
    /// An inherited attached flag that PopOut sets on the templated root, so elements inside the
    /// template can tell they are in the floating window.
    /// </summary>
    public static readonly DependencyProperty IsFloatingProperty =
        DependencyProperty.RegisterAttached("IsFloating", typeof(bool), typeof(DetachableViewHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public string? ViewKey
    {
        get => (string?)GetValue(ViewKeyProperty);
        set => SetValue(ViewKeyProperty, value);
    }

    public string? ViewTitle
    {
        get => (string?)GetValue(ViewTitleProperty);
        set => SetValue(ViewTitleProperty, value);
    }

    public bool IsDetached => (bool)GetValue(IsDetachedProperty);
    public bool RestoresSavedWindow
    {
        get => (bool)GetValue(RestoresSavedWindowProperty);
        set => SetValue(RestoresSavedWindowProperty, value);
    }
    public DataTemplate? FloatingTemplate
    {
        get => (DataTemplate?)GetValue(FloatingTemplateProperty);
        set => SetValue(FloatingTemplateProperty, value);
    }

    /// <summary>
    /// Assigning a new view while detached first closes the window without activating the owner.
    /// This returns the old view before the new one takes the slot.
    /// </summary>
    public FrameworkElement? View
    {
        get => _view;
        set
        {
            if (_window is not null) PopBack(activateOwner: false);
            _view = value;
            _slot.Content = value;
        }
    }

    internal Visibility PopOutButtonVisibility => _popOut.Visibility;
    internal Window? FloatingWindow => _window;

    /// <summary>
    /// Does nothing unless restoring is enabled, no window is open, a view exists and, when the
    /// window will be shown, the host is visible. With showWindow false, the window is built and
    /// wired but not shown.
    /// </summary>
    internal void RestoreSavedWindow(PeldedexPaths? paths = null, bool showWindow = true)
    {
        if (!RestoresSavedWindow || _window is not null || _view is null ||
            (showWindow && !IsVisible))
            return;
        // Hosts without a ViewKey all share the key "section".
        var key = ViewKey ?? "section";
        paths ??= PeldedexPaths.Discover(AppContext.BaseDirectory);
        var placement = new PopOutPlacementStore(paths).Load(key);
        if (placement is not { Open: true }) return;
        // Windows can be closed and reopened within one process.  Consume each
        // requested key only when a restorable window actually opens.
        lock (RestoredThisProcess)
        {
            // Add returns false for a key already restored, so a second load or a second host with
            // the same key does not reopen it.
            if (!RestoredThisProcess.Add(key)) return;
        }
        // activate: false opens the window without taking focus from the main window.
        PopOut(paths, showWindow, activate: false);
    }

    internal void NoteOwnerClosing() => _ownerClosing = true;

    private readonly ContentControl _slot = new() { Content = default(object) };
    private readonly Button _popOut = new()
    {
        Content = "Pop out ↗", HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 0, 4, 6), Padding = new Thickness(10, 4, 10, 4)
    };

    public DetachableViewHost()
    {
        var root = new DockPanel();
        DockPanel.SetDock(_popOut, Dock.Top);
        root.Children.Add(_popOut);
        root.Children.Add(_slot);
        Content = root;
        _popOut.Click += (_, _) => PopOut();
        Loaded += (_, _) =>
        {
            // Apply the small-button style once the app's resources are reachable.
            if (TryFindResource("SmallButtonStyle") is Style small) _popOut.Style = small;
            RestoreSavedWindow();
        };
        // Unloading closes any floating window without activating the owner, which brings the view
        // back into the slot.
        Unloaded += (_, _) => PopBack(false);
    }

    /// <summary>
    /// Undoes what PopOut did. It runs from the Closed handler, after a failed Show, and from
    /// PopBack when the window is still recorded.
    /// </summary>
    private void ReturnView()
    {
        // The view must leave the presenter before _slot takes it again, because a WPF element can
        // have only one visual parent.
        if (_floatingPresenter is not null) _floatingPresenter.Child = null;
        if (_floatingContent is not null) _floatingContent.Content = null;
        // The mode is captured before the field is cleared. The template path never changed the
        // view's DataContext, so there is nothing to restore.
        bool usedTemplate = _floatingTemplated is not null;
        if (_floatingTemplated is not null)
        {
            // Detach the templated root's binding before releasing it.
            BindingOperations.ClearBinding(
                _floatingTemplated, ContentControl.ContentProperty);
            _floatingTemplated.Content = null;
            _floatingTemplated = null;
        }
        _slot.Content = _view;
        // Restore the view's original local DataContext after it was moved into the floating window.
        if (_view is not null && !usedTemplate)
        {
            // UnsetValue means the view had no local value, so clearing it lets the view inherit
            // from the host again instead of keeping the pinned copy.
            if (_originalDataContext == DependencyProperty.UnsetValue)
                _view.ClearValue(FrameworkElement.DataContextProperty);
            else
                _view.SetValue(FrameworkElement.DataContextProperty, _originalDataContext);
        }
        _floatingContent = null;
        _floatingPresenter = null;
        _window = null;
        SetValue(IsDetachedPropertyKey, false);
        _popOut.Content = "Pop out ↗";
    }

    /// <summary>
    /// If a window is already open, this only brings it forward. Otherwise it loads the saved
    /// placement for the key, builds and fills the window, places the placeholder, and wires Closed
    /// to save the geometry and return the view.
    /// </summary>
    internal void PopOut(
        PeldedexPaths? paths = null, bool showWindow = true, bool activate = true)
    {
        if (_window is not null)
        {
            if (showWindow) _window.Activate();
            return;
        }
        if (_view is null) return;
        paths ??= PeldedexPaths.Discover(AppContext.BaseDirectory);
        var store = new PopOutPlacementStore(paths);
        var key = ViewKey ?? "section";
        var saved = store.Load(key);
        // Uses the window that contains this host, falling back to the application's main window.
        var owner = DesktopWindowFocus.GetContainingWindow(
            this, Application.Current?.MainWindow);
        // Cleared on each pop-out, so an owner close noted for an earlier window does not carry
        // over.
        _ownerClosing = false;
        // A Closing that an earlier handler has already cancelled is ignored.
        CancelEventHandler? ownerClosing = owner is null ? null : (_, e) =>
        {
            if (!e.Cancel) NoteOwnerClosing();
        };
        if (ownerClosing is not null) owner!.Closing += ownerClosing;
        var window = new Window
        {
            Title = (ViewTitle ?? "Section") + " — Peldedex",
            Width = saved?.Width ?? 820, Height = saved?.Height ?? 850,
            MinWidth = 640, MinHeight = 480,
            Background = TryFindResource("BackgroundBrush") as Brush ?? Brushes.Navy,
            Foreground = TryFindResource("TextBrush") as Brush ?? Brushes.White,
            UseLayoutRounding = true,
            ShowActivated = activate
        };
        // WPF refuses an Owner that has not been shown, so a hidden owner is used only for the
        // fallback startup position.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
            window.Icon = owner.Icon;
        }
        PeldedexWindowChrome.Apply(window);
        if (saved is not null)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = saved.Left;
            window.Top = saved.Top;
        }
        else
        {
            window.WindowStartupLocation = owner is not null && owner.IsVisible
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
        }
        // The monitor work area can only be read once the native handle exists. The rules may then
        // move, resize or maximize the window, overriding the position set above.
        window.SourceInitialized += (_, _) =>
        {
            var decision = DesktopWindowPlacementRules.Decide(
                saved, window.Width, window.Height, DesktopMonitorWorkArea.GetFor(window));
            window.Left = decision.Bounds.Left;
            window.Top = decision.Bounds.Top;
            window.Width = decision.Bounds.Width;
            window.Height = decision.Bounds.Height;
            if (decision.Maximize) window.WindowState = WindowState.Maximized;
        };
        var dock = new DockPanel { Margin = new Thickness(12) };
        var returnButton = new Button
        {
            Content = "↙ Pop back", HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 0, 8)
        };
        // Match the compact app-bar actions instead of using a full-height block inside a slim floating window.
        if (TryFindResource("SmallButtonStyle") is Style small) returnButton.Style = small;
        returnButton.Click += (_, _) => PopBack();
        DockPanel.SetDock(returnButton, Dock.Top);
        dock.Children.Add(returnButton);

        var template = FloatingTemplate;
        if (template is not null)
        {
            // The template renders a fresh root bound to this host's DataContext.
            _floatingTemplated = new ContentControl { ContentTemplate = template, Focusable = false, IsTabStop = false };
            _floatingTemplated.SetBinding(ContentControl.ContentProperty, new Binding(nameof(DataContext)) { Source = this });
            SetIsFloating(_floatingTemplated, true);
            // With a template the view stays out of the tree entirely. The slot is emptied here
            // and receives the placeholder below.
            _slot.Content = null;
            dock.Children.Add(_floatingTemplated);
        }
        else
        {
            // Move the view itself into the floating window and keep its effective
            // DataContext while it is detached.
            _originalDataContext = _view.ReadLocalValue(FrameworkElement.DataContextProperty);
            // Reading the effective DataContext and setting it locally pins an inherited value,
            // which would otherwise be lost once the view leaves the slot under this host.
            var detachedContext = _view.DataContext;
            _slot.Content = null;
            _view.DataContext = detachedContext;
            _floatingPresenter = new PopOutViewportPresenter { Child = _view };
            _floatingContent = new ScrollViewer
            {
                Content = _floatingPresenter,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            // The presenter receives the scroll viewer's viewport width, which it uses when the
            // scroll viewer measures it with unbounded width.
            _floatingPresenter.SetBinding(
                PopOutViewportPresenter.ViewportWidthProperty,
                new Binding(nameof(ScrollViewer.ViewportWidth))
                {
                    Source = _floatingContent
                });
            dock.Children.Add(_floatingContent);
        }

        window.Content = dock;
        _window = window;
        SetValue(IsDetachedPropertyKey, true);
        // PopOut defaults to activating the owner when the window closes, unless PopBack later
        // overrides this.
        _activateOwnerOnClose = true;
        var placeholder = new StackPanel { Margin = new Thickness(12) };
        placeholder.Children.Add(new TextBlock { Text = ViewTitle + " is open in a separate window.", TextWrapping = TextWrapping.Wrap });
        var back = new Button { Content = "Pop back", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        back.Click += (_, _) => PopBack();
        placeholder.Children.Add(back);
        _slot.Content = placeholder;
        _popOut.Content = "Show window ↗";
        // Every close path ends here, whether from the title bar, PopBack, Unloaded, replacing
        // View or the owner shutting down.
        window.Closed += (_, _) =>
        {
            // When the window is maximized or minimized, RestoreBounds supplies its normal-state
            // rectangle, so the saved size is not the full-screen size.
            var bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.Width, window.Height)
                : window.RestoreBounds;
            // Unsubscribes from the owner's Closing event so a closed window does not keep
            // reacting to it.
            if (ownerClosing is not null) owner!.Closing -= ownerClosing;
            store.Save(key, new DesktopWindowPlacement(
                1, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                window.WindowState == WindowState.Maximized, _ownerClosing));
            ReturnView();
            if (_activateOwnerOnClose) DesktopWindowFocus.RequestActivation(owner);
        };
        try
        {
            if (showWindow) window.Show();
        }
        catch
        {
            ReturnView();
            throw;
        }
    }

    /// <summary>
    /// Close normally runs the Closed handler, which clears _window. If that handler did not run,
    /// _window is still set, and ReturnView is called here instead.
    /// </summary>
    internal void PopBack(bool activateOwner = true)
    {
        var window = _window;
        if (window is null) return;
        _activateOwnerOnClose = activateOwner;
        window.Close();
        if (_window is not null) ReturnView();
    }
}

/// <summary>
/// Offers a floating window's content as much horizontal layout room as it currently has,
/// but never less than the root's minimum width.
/// </summary>
internal sealed class PopOutViewportPresenter : Decorator
{
    /// <summary>
    /// Registered with AffectsMeasure, so every viewport change remeasures the presenter and its
    /// child.
    /// </summary>
    internal static readonly DependencyProperty ViewportWidthProperty =
        DependencyProperty.Register(
            nameof(ViewportWidth), typeof(double),
            typeof(PopOutViewportPresenter),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double ViewportWidth
    {
        get => (double)GetValue(ViewportWidthProperty);
        set => SetValue(ViewportWidthProperty, value);
    }


    /// <summary>
    /// For example, a scroll viewer that scrolls horizontally passes infinite width. With a
    /// viewport of 700 and a child MinWidth of 640 plus margins of 10 and 10, the child is measured
    /// at 700. With a viewport of 500 it is measured at 660, and the scroll viewer then scrolls
    /// sideways.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child is null) return default;
        // With unbounded width, fall back to the scroll viewport's width.
        var width = double.IsFinite(availableSize.Width)
            ? availableSize.Width
            : ViewportWidth;
        // A NaN or infinite viewport width, such as one read before layout, becomes 0.
        width = double.IsFinite(width) ? Math.Max(0, width) : 0;
        if (Child is FrameworkElement root) width = Math.Max(
            width, root.MinWidth + root.Margin.Left + root.Margin.Right);
        var hugged = new Size(width, availableSize.Height);
        Child.Measure(hugged);
        return Child.DesiredSize;
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        // The child gets exactly the final size, with no offset.
        Child?.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
