using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Localization;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

/// <summary>
/// Display-language scope for the Desktop. Any
/// <see cref="FrameworkElement"/> that opens a tooltip or is laid out gets its
/// text translated, followed for as long as it stays loaded by a
/// DependencyPropertyDescriptor per (type, property). A string the catalog
/// leaves unchanged is never recorded. English is the fallback — a missing
/// catalog or a refused write must never break the interface.
/// </summary>
internal static class DesktopLanguage
{
    internal const string English = "en";
    internal const string Spanish = "es";

    internal static string Current { get; private set; } = English;
    internal static bool IsSpanish => Current == Spanish;
    /// <summary>
    /// Not readonly because RestoreEnglish swaps in a fresh table. Weak keys let a discarded
    /// element be collected together with its recorded pairs.
    /// </summary>
    private static ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string English, string Spanish)>> _originals = [];
    /// <summary>
    /// Holds one entry per watched element. The stored handler lives exactly as long as the
    /// element, and removing the entry allows a fresh watch after the element reloads.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, object> Watched = [];
    private static readonly ConditionalWeakTable<DependencyObject, HashSet<DependencyProperty>> Refused = [];
    /// <summary>
    /// Uses reference equality, so distinct elements never collide. Each entry holds the element
    /// strongly until its queued translation runs.
    /// </summary>
    private static readonly HashSet<FrameworkElement> Queued = new(ReferenceEqualityComparer.Instance);
    private static readonly DependencyPropertyDescriptor TextBlockText = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    private static readonly DependencyPropertyDescriptor TextBoxText = DependencyPropertyDescriptor.FromProperty(TextBox.TextProperty, typeof(TextBox));
    private static readonly DependencyPropertyDescriptor ContentValue = DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

    private const string NoTranslateTag = "peldedex-no-translate";

    /// <summary>The catalog, loaded at most once per process on first use.</summary>
    private static CatalogTranslator? _catalog;

    /// <summary>
    /// Set before loading, so a load that throws or comes back empty is never retried; later calls
    /// just return false.
    /// </summary>
    private static bool _catalogLoaded;

    private static DispatcherTimer? _timer;

    internal static string ReadSetting()
    {
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory);
        return UiLanguageSetting.Read(paths);
    }

    /// <summary>
    /// A second call would register every class handler twice and start a second timer.
    /// </summary>
    internal static void Initialize()
    {
        // The catalog is only loaded when the saved language is Spanish.
        // An empty catalog leaves English in effect.
        Current = ReadSetting() == Spanish && EnsureCatalog() ? Spanish : English;

        // A class handler catches every tooltip that opens in the application.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent,
            new System.Windows.Controls.ToolTipEventHandler(static (sender, _) => TranslateElement((FrameworkElement)sender)), true);

        // Submenus open in their own pop-up roots, so their items are walked
        // when the submenu opens.
        EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.SubmenuOpenedEvent,
            new RoutedEventHandler(static (sender, _) => Walk((DependencyObject)sender)), true);

        // Runtime content arrives after the views are built: an element is
        // translated and then watched when it is laid out, and a timer
        // sweeps the open windows regularly.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(static (sender, _) => TranslateAndWatch((FrameworkElement)sender)), true);
        // The sweep is a fallback for content that neither resized nor raised a watched change.
        // Background priority keeps it behind input and rendering.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
        _timer.Tick += static (_, _) => TranslateOpenWindows();
        _timer.Start();
    }

    internal static event Action? LanguageChanged;

    /// <summary>
    /// Spanish without a non-empty catalog is ignored and Current stays as it was. Any other value
    /// means English. Spanish to Spanish translates again and raises LanguageChanged; English to
    /// English returns with no event.
    /// </summary>
    internal static void Apply(string language)
    {
        if (language == Spanish)
        {
            if (!EnsureCatalog())
            {
                return;
            }
            // Set before the sweep, because Translate and TranslateAndWatch do nothing unless
            // IsSpanish.
            Current = Spanish;
            TranslateOpenWindows();
            LanguageChanged?.Invoke();
        }
        else
        {
            if (!IsSpanish)
            {
                return;
            }
            // Set before restoring, so the watch notifications raised by the restored values find
            // English in effect and translate nothing.
            Current = English;
            RestoreEnglish();
            LanguageChanged?.Invoke();
        }
    }

    private static void RestoreEnglish()
    {
        // The table is swapped before the walk. Pairs recorded for hidden elements are restored
        // as well, so those elements show English when they appear again.
        var originals = _originals;
        _originals = [];
        foreach (var (element, propertyValues) in originals)
        {
            // Every target is restored whether showing or not; a DataGridColumn is not a Visual
            // but gets its header back the same way.
            if (element is not DependencyObject target)
            {
                continue;
            }
            foreach (var (property, values) in propertyValues)
            {
                // Only values still showing the translation go back — a label
                // changed since then stays as it is.
                if (target.GetValue(property) is not string current || !string.Equals(current, values.Spanish, StringComparison.Ordinal))
                {
                    continue;
                }

                // A write failing with either exception below skips only that property; the
                // remaining pairs are still restored.
                try
                {
                    // A translated TextBlock body was replaced by one Run, so the English comes
                    // back as one plain Run.
                    if (target is TextBlock text && property == TextBlock.TextProperty)
                    {
                        text.Inlines.Clear();
                        text.Inlines.Add(new Run(values.English));
                    }
                    else
                    {
                        target.SetCurrentValue(property, values.English);
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or NullReferenceException)
                {
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// True only when the nearest Visual ancestor (or the target itself) is connected to a
    /// PresentationSource. A content element with no Visual above it gives false.
    /// </summary>
    internal static bool IsShowing(DependencyObject target)
    {
        for (var item = target; item is not null; item = item is Visual ? VisualTreeHelper.GetParent(item) : (item as FrameworkContentElement)?.Parent)
        {
            if (item is Visual visual)
            {
                return PresentationSource.FromVisual(visual) is not null;
            }
        }

        return false;
    }

    /// <summary>
    /// Loads the catalog the first time it is needed.
    /// Kept out of <see cref="Initialize"/> so an English session never
    /// loads the catalog. An empty catalog leaves English in effect.
    /// </summary>
    private static bool EnsureCatalog()
    {
        if (_catalogLoaded)
        {
            return _catalog is { IsEmpty: false };
        }

        _catalogLoaded = true;
        // A null stream means no resource has this exact manifest name.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Peldedex.Desktop.Localization.es.json");
        _catalog = CatalogTranslator.Load(stream, null, true);
        return _catalog is { IsEmpty: false };
    }

    /// <summary>
    /// Translates a free-text block line by line, keeping the line shape of
    /// the source string, so sentences composed into longer messages are
    /// translated as well as standalone controls.
    /// </summary>
    internal static string TranslateLines(string block)
    {
        // Splits on CRLF or LF and rejoins with Environment.NewLine, so on Windows "a\nb" comes
        // back as "a\r\nb" with each line translated separately.
        return string.Join(Environment.NewLine, block.Split(["\r\n", "\n"], StringSplitOptions.None).Select(Translate));
    }

    internal static string Translate(string text)
    {
        return IsSpanish && _catalog is { } catalog ? catalog.Translate(text) : text;
    }

    private static bool IsDisplayTextBox(TextBox box)
    {
        // A display box is read-only, single-line and at most 600 characters. Any other TextBox
        // holds user data.
        if (!box.IsReadOnly || box.AcceptsReturn || box.Text.Length > 600)
        {
            return false;
        }

        return box.Tag is not string tag || tag != NoTranslateTag;
    }

    private static void TranslateAndWatch(FrameworkElement element)
    {
        // Only the tagged element itself is skipped here; the whole subtree is skipped in Walk.
        if (!IsSpanish || element.Tag is string tag && tag == NoTranslateTag)
        {
            return;
        }

        switch (element)
        {
            case TextBox box when IsDisplayTextBox(box):
                TranslateProperty(box, TextBox.TextProperty);
                Watch(box, TextBoxText);
                break;
            case RichTextBox or PasswordBox:
                // Other text inputs keep their text.
                break;
            // DataGridColumnHeader is itself a ContentControl, so it must be matched before the
            // ContentControl case.
            case DataGridColumnHeader header:
                TranslateColumnHeader(header);
                break;
            case TextBlock text:
                TranslateTextBlock(text);
                Watch(text, TextBlockText);
                break;
            // The title of a Window is translated by TranslateOpenWindows instead.
            case ContentControl content when !(element is Window):
                TranslateElement(content);
                Watch(content, ContentValue);
                break;
        }
    }

    // PropertyDescriptor.AddValueChanged reacts to changes made through any
    // binding or style. The handler is removed again when the element unloads.
    private static void Watch(FrameworkElement element, DependencyPropertyDescriptor property)
    {
        // One watch per element. Each element type only ever uses one descriptor here.
        if (Watched.TryGetValue(element, out _))
        {
            return;
        }

        EventHandler changed = (_, _) => QueueTranslate(element);
        property.AddValueChanged(element, changed);
        RoutedEventHandler? unloaded = null;
        unloaded = (_, _) =>
        {
            property.RemoveValueChanged(element, changed);
            // The handler removes itself and the table entry, so the element is watched again when
            // it is next laid out.
            element.Unloaded -= unloaded;
            Watched.Remove(element);
        };
        element.Unloaded += unloaded;
        Watched.Add(element, changed);
    }

    // The translation runs on a later dispatcher turn, so a change
    // notification never rewrites the text from inside its own callback.
    private static void QueueTranslate(FrameworkElement element)
    {
        // Notifications arriving while a translation is pending collapse into that one
        // translation.
        if (!Queued.Add(element))
        {
            return;
        }
        element.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            Queued.Remove(element);
            TranslateAndWatch(element);
        });
    }

    private static void TranslateOpenWindows()
    {
        if (!IsSpanish || Application.Current is not { } application)
        {
            return;
        }

        foreach (Window window in application.Windows)
        {
            if (window.IsVisible)
            {
                TranslateProperty(window, Window.TitleProperty);
                Walk(window);
            }
        }
    }

    /// <summary>
    /// Follows both the visual and the logical tree: a logical child may live
    /// outside its parent's visual subtree, such as a pop-up's content, which
    /// <c>Application.Windows</c> never reports.
    /// </summary>
    private static void Walk(DependencyObject root)
    {
        // The visual and logical trees overlap, so most nodes are pushed twice; the set visits
        // each once.
        var seen = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<DependencyObject>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!seen.Add(current))
            {
                continue;
            }

            // A TextBox's text is only translated when it is a display box;
            // its descriptions are always author text.
            if (current is TextBox textBox)
            {
                if (IsDisplayTextBox(textBox))
                {
                    TranslateAndWatch(textBox);
                }
                TranslateDescriptions(textBox);
                // A TextBox's template children are not walked.
                continue;
            }

            // Other text inputs keep their text, but their descriptions are
            // author text.
            if (current is RichTextBox or PasswordBox)
            {
                TranslateDescriptions((FrameworkElement)current);
                continue;
            }

            if (current is FrameworkElement element)
            {
                // An element tagged as not to translate is skipped together
                // with its whole subtree.
                if (element.Tag is string tag && tag == NoTranslateTag)
                {
                    // Skipping before children are pushed leaves out the whole subtree.
                    continue;
                }

                TranslateElement(element);
                if (element is TextBlock or ContentControl)
                {
                    TranslateAndWatch(element);
                }
            }

            if (current is Visual or System.Windows.Media.Media3D.Visual3D)
            {
                for (int count = VisualTreeHelper.GetChildrenCount(current), index = 0; index < count; index++)
                {
                    stack.Push(VisualTreeHelper.GetChild(current, index));
                }
            }

            // Logical children may be plain strings or data items; only DependencyObjects are
            // walked.
            foreach (var logical in LogicalTreeHelper.GetChildren(current))
            {
                if (logical is DependencyObject child)
                {
                    stack.Push(child);
                }
            }
        }
    }

    private static void TranslateElement(FrameworkElement element)
    {
        switch (element)
        {
            case TextBlock text:
                TranslateTextBlock(text);
                break;
            case DataGridColumnHeader header:
                TranslateColumnHeader(header);
                break;
            // Must come before the ContentControl case, since HeaderedContentControl derives from
            // it.
            case HeaderedContentControl headered:
                TranslateProperty(headered, HeaderedContentControl.HeaderProperty);
                // A HeaderedContentControl's content is translated as well as
                // its header.
                TranslateProperty(headered, ContentControl.ContentProperty);
                break;
            // Only the header; the items are reached by Walk.
            case HeaderedItemsControl group:
                TranslateProperty(group, HeaderedItemsControl.HeaderProperty);
                break;
            case ContentControl content when !(element is Window):
                // Window is also a ContentControl; its content is left as it is.
                TranslateProperty(content, ContentControl.ContentProperty);
                break;
        }

        TranslateDescriptions(element);
    }

    /// <summary>
    /// A column header shows its column's <c>Header</c>: the column's own
    /// property is translated, not the header visual.
    /// </summary>
    private static void TranslateColumnHeader(DataGridColumnHeader header)
    {
        if (header.Column is { } column)
        {
            // The pair is recorded against the column, not a Visual.
            TranslateProperty(column, DataGridColumn.HeaderProperty);
        }

        TranslateDescriptions(header);
    }

    private static void TranslateDescriptions(FrameworkElement element)
    {
        TranslateProperty(element, FrameworkElement.ToolTipProperty);
        TranslateProperty(element, System.Windows.Automation.AutomationProperties.NameProperty);
        TranslateProperty(element, System.Windows.Automation.AutomationProperties.HelpTextProperty);
    }

    /// <summary>
    /// A TextBlock holds either one plain-string Text, or a tree of
    /// Runs/Spans in its Inlines collection. When no Run is named and the
    /// block holds only Runs and Spans (no hyperlinks or other inlines), the
    /// whole body is translated and replaced at once; otherwise named Runs,
    /// or phrase-sized Runs, are translated one by one.
    /// </summary>
    private static void TranslateTextBlock(TextBlock text)
    {
        // A single Run is reflected by Text, and writing Text replaces the inlines.
        if (text.Inlines.Count == 1 && text.Inlines.FirstInline is Run)
        {
            TranslateProperty(text, TextBlock.TextProperty);
            return;
        }

        var runs = EnumerateRuns(text.Inlines).ToList();
        // Named Runs are translated one by one.
        if (runs.Any(run => !string.IsNullOrEmpty(run.Name)))
        {
            foreach (var run in runs)
            {
                TranslateProperty(run, Run.TextProperty);
            }

            return;
        }

        // Concatenates the runs, nested spans included, into one string that is translated as a
        // whole.
        var original = string.Concat(runs.Select(run => run.Text));
        var body = Translate(original);

        // Only a body of Runs and Spans (no hyperlinks or other inlines) is
        // replaced whole.
        var simple = text.Inlines.All(inline => inline is Run or Bold or Italic or Underline or (Span and not Hyperlink));
        if (simple && !string.Equals(body, original, StringComparison.Ordinal))
        {
            // Recorded under Text, so RestoreEnglish finds Text equal to the body and puts the
            // English back.
            Remember(text, TextBlock.TextProperty, original, body);
            text.Inlines.Clear();
            text.Inlines.Add(new Run(body));
            return;
        }

        // Otherwise only Runs of at least three words are translated.
        foreach (var run in runs)
        {
            // "Open the folder" has three words and is translated; "Save file" is not.
            if (run.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3)
            {
                TranslateProperty(run, Run.TextProperty);
            }
        }
    }

    private static IEnumerable<Run> EnumerateRuns(InlineCollection inlines)
    {
        // Snapshot first, so enumeration never sees a half-changed collection.
        foreach (var inline in inlines.ToList())
        {
            if (inline is Run run)
            {
                yield return run;
            }
            else if (inline is Span span)
            {
                foreach (var nested in EnumerateRuns(span.Inlines))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Records the English/Spanish pair so <see cref="RestoreEnglish"/> can
    /// put the English text back when the language changes.
    /// </summary>
    private static void Remember(DependencyObject target, DependencyProperty property, string english, string spanish)
    {
        // A later translation of the same property overwrites the earlier pair.
        _originals.GetOrCreateValue(target)[property] = (english, spanish);
    }

    private static void TranslateProperty(DependencyObject target, DependencyProperty property)
    {
        // Non-string values, such as element content, and empty strings are left alone.
        if (target.GetValue(property) is not string original || original.Length == 0)
        {
            return;
        }

        var translated = Translate(original);
        if (string.Equals(translated, original, StringComparison.Ordinal))
        {
            return;
        }

        // A property that refused an earlier translation is not tried again,
        // so the watches do not retry it in an endless loop.
        if (Refused.TryGetValue(target, out var refusals) && refusals.Contains(property))
        {
            return;
        }

        // Recorded even if the write is then refused. RestoreEnglish only acts where the current
        // value still equals the Spanish text.
        Remember(target, property, original, translated);
        target.SetCurrentValue(property, translated);

        // A value that does not take (a binding or coercion overrides it) is
        // recorded as refused.
        if (!Equals(target.GetValue(property), translated))
        {
            Refused.GetOrCreateValue(target).Add(property);
        }
    }
}
