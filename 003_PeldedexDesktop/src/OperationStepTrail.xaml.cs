using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

/// <summary>
/// One step in the visible log of what a busy operation has done so far. The
/// log is append-only, with the running step carried forward as done when the
/// next one is reported.
/// </summary>
public sealed record OperationStepTrailRow(string Label, OperationStepState State)
{
    /// <summary>The glyph the mark column uses, derived the same way as the
    /// plain-text view's so both presentations say the same thing.</summary>
    public string Glyph => new OperationStepView(Label, State).Glyph;
}

/// <summary>
/// The append-only step log, observable on its own so an owner can hand it to
/// a long-lived <see cref="OperationStepTrail"/> and report into it across the
/// many busy episodes one page passes through.
/// </summary>
public sealed class OperationStepTrailSteps
{
    /// <summary>
    /// The owner reports into this collection and the control only watches it, so a page can keep
    /// one log across many busy episodes.
    /// </summary>
    internal ObservableCollection<OperationStepTrailRow> Rows { get; } = [];

    public void Report(string step)
    {
        string label = OperationStepTrailRules.Label(step);
        // A null, blank or whitespace-only step adds no row and leaves the running step unchanged.
        if (label.Length == 0) return;

        OperationStepTrailRow? last = Rows.LastOrDefault();
        // A repeat of the running label is ignored. "Face 2 of 6 · 4,821 records" followed by
        // "Face 2 of 6 · 5,000 records" both reduce to "Face 2 of 6", so they stay one row.
        if (last is { State: OperationStepState.Current }
            && string.Equals(last.Label, label, StringComparison.Ordinal))
        {
            return;
        }

        if (last is { State: OperationStepState.Current })
        {
            // Rows are immutable records, so the running row is replaced rather than mutated. The
            // indexer set raises a Replace change, which makes the list redraw the glyph.
            Rows[^1] = last with { State = OperationStepState.Done };
        }

        Rows.Add(new OperationStepTrailRow(label, OperationStepState.Current));
    }

    public void Complete()
    {
        OperationStepTrailRow? last = Rows.LastOrDefault();
        if (last is { State: OperationStepState.Current })
        {
            Rows[^1] = last with { State = OperationStepState.Done };
        }
    }

    public void Clear()
    {
        // Clearing only when there are rows avoids raising a Reset change on an already empty log.
        if (Rows.Count > 0) Rows.Clear();
    }
}

/// <summary>
/// A protocol line like "Face 2 of 6 · 4,821 records" reads as two things; a
/// person gets the first meaningful clause, cut at the first " · " and then at
/// the first ": ".
/// </summary>
internal static class OperationStepTrailRules
{
    internal static string Label(string step)
    {
        string label = (step ?? string.Empty).Trim();

        // The order of the separators matters. "Reading: pack.bin · 3 of 4" is cut at " · " to
        // "Reading: pack.bin", then at ": " to "Reading".
        foreach (string separator in new[] { " · ", ": " })
        {
            int cut = label.IndexOf(separator, StringComparison.Ordinal);
            // A separator at index 0 is not cut, so a clause that starts with ": " is kept whole
            // instead of becoming empty.
            if (cut > 0) label = label[..cut];
        }

        return label;
    }
}

/// <summary>
/// The trail itself: a glyph per step and its text, in the order they were
/// reported.
/// </summary>
public partial class OperationStepTrail : UserControl
{
    public static readonly DependencyProperty StepsProperty = DependencyProperty.Register(
        nameof(Steps),
        typeof(OperationStepTrailSteps),
        typeof(OperationStepTrail),
        new PropertyMetadata(null, (control, change) => ((OperationStepTrail)control).Attach(
            change.OldValue as OperationStepTrailSteps,
            change.NewValue as OperationStepTrailSteps)));

    public OperationStepTrail()
    {
        InitializeComponent();
        // A default log lets Report, Complete and Clear work before anything is bound. Setting it
        // runs Attach, which collapses the empty control.
        Steps = new OperationStepTrailSteps();
    }

    /// <summary>
    /// The step log. Set it once and report into it; rebinding replaces the
    /// view over whatever it holds now.
    /// </summary>
    public OperationStepTrailSteps Steps
    {
        get => (OperationStepTrailSteps)GetValue(StepsProperty);
        set => SetValue(StepsProperty, value);
    }

    public void Report(string step) => Steps.Report(step);
    public void Complete() => Steps.Complete();
    public void Clear() => Steps.Clear();

    /// <summary>
    /// Switching the source also drops the previous log's subscription. Hidden
    /// while empty, so an idle page shows nothing.
    /// </summary>
    private void Attach(OperationStepTrailSteps? previous, OperationStepTrailSteps? next)
    {
        if (previous is not null)
        {
            previous.Rows.CollectionChanged -= RowsChanged;
        }

        StepList.ItemsSource = next?.Rows;

        if (next is not null)
        {
            next.Rows.CollectionChanged += RowsChanged;
        }

        // Switching the source raises no change on the new collection, so visibility is recomputed
        // here for whatever the new log already holds.
        RowsChanged(sender: null, change: null);
    }

    private void RowsChanged(object? sender, NotifyCollectionChangedEventArgs? change)
        => Visibility = (Steps?.Rows.Count ?? 0) == 0 ? Visibility.Collapsed : Visibility.Visible;
}
