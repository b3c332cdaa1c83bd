using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Desktop;

/// <summary>
/// "Update all" is one button in the Update page's header that runs every waiting update itself, one after
/// another: the Portal, the game packages and the game servers, each as its own update.
///
/// The button runs every item that can be updated right now and leaves the rest alone, named in the
/// confirmation and again in the finished message.
/// </summary>
internal static class UpdateAllRules
{
    /// <summary>
    /// The confirmation's title.
    /// </summary>
    internal const string ConfirmTitle = "Update all";

    /// <summary>Lists every update on the page, ordered by kind: the Portal, then packages, then servers.</summary>
    /// <param name="portal">The portal parameter.</param>
    /// <param name="packages">The packages parameter.</param>
    /// <param name="servers">The servers parameter.</param>
    /// <returns>The result.</returns>
    internal static IReadOnlyList<UpdateAllItem> Plan(
        PortalOperationsUpdateNotice? portal,
        IReadOnlyList<ServerCardViewModel> packages,
        IReadOnlyList<ServerCardViewModel> servers)
    {
        var items = new List<UpdateAllItem>();
        if (portal != null)
        {
            // The Portal item carries no card, so code that reads an item's card must allow null
            // for this kind.
            items.Add(new UpdateAllItem(
                UpdateAllKind.RemotePortal,
                "Remote Portal",
                portal.CanUpdate,
                null));
        }

        // A package's readiness comes from CanUpdateAdapterPackage and a server's from CanUpdate,
        // so one card can give two items whose readiness differs.
        items.AddRange(packages.Select(card => new UpdateAllItem(
            UpdateAllKind.GamePackage,
            card.PackageName,
            card.CanUpdateAdapterPackage,
            card)));

        items.AddRange(servers.Select(card => new UpdateAllItem(
            UpdateAllKind.GameServer,
            card.PackageName,
            card.CanUpdate,
            card)));

        // OrderBy is stable, so items of one kind keep the order of the list they came from. Kinds
        // are sorted by the enum's underlying value.
        return [.. items.OrderBy(static item => item.Kind)];
    }

    /// <summary>
    /// The button shows only when there are two or more updates, because single updates already have their own
    /// buttons.
    /// </summary>
    internal static bool ShowButton(int waiting)
    {
        // Zero or one waiting update hides the button.
        return waiting >= 2;
    }

    /// <summary>The button text.</summary>
    /// <param name="waiting">The waiting parameter.</param>
    /// <returns>The ButtonText.</returns>
    internal static string ButtonText(int waiting)
    {
        return $"Update all ({waiting})";
    }

    /// <summary>The item name.</summary>
    /// <param name="item">The current item.</param>
    /// <returns>The ItemName.</returns>
    internal static string ItemName(UpdateAllItem item)
    {
        return item.Kind switch
        {
            UpdateAllKind.RemotePortal => "Remote Portal",
            UpdateAllKind.GamePackage => item.Name + " package",
            _ => item.Name,
        };
    }

    /// <summary>The step label.</summary>
    /// <param name="item">The current item.</param>
    /// <returns>The StepLabel.</returns>
    internal static string StepLabel(UpdateAllItem item)
    {
        return "Updating " + ItemName(item);
    }

    /// <summary>
    /// The line above the list in the confirmation.
    /// </summary>
    internal static string ConfirmQuestion(int count)
    {
        // A single update is not a sequence, so "one after another" is left out.
        return count == 1 ? "Run 1 update?" : $"Run {count} updates one after another?";
    }

    /// <summary>
    /// Says, before asking, what each of the updates in <paramref name="updating"/> will do. Every item named
    /// in <paramref name="skipped"/> is mentioned as well. One paragraph in the dialog's own order: portal,
    /// packages, servers, then what the sequence does when an update fails and which items are skipped.
    /// </summary>
    internal static string ConfirmDetail(IReadOnlyList<UpdateAllItem> updating, IReadOnlyList<UpdateAllItem> skipped)
    {
        var paragraphs = new List<string>();
        if (updating.Any(static item => item.Kind == UpdateAllKind.RemotePortal))
        {
            paragraphs.Add(
                "Remote Portal: verified, installed by the Portal's own installer and rolled back if it fails. "
                + "Games are not stopped.");
        }

        var packages = Names(updating, UpdateAllKind.GamePackage);
        if (packages.Length > 0)
        {
            paragraphs.Add(
                "Game packages: " + packages + ". These update the signed "
                + "adapters, not game server files.");
        }

        var servers = Names(updating, UpdateAllKind.GameServer);
        if (servers.Length > 0)
        {
            paragraphs.Add(
                "Game servers: " + servers + ". Each is backed up, stopped "
                + "if it is running, updated, then restarted if it was running.");
        }

        paragraphs.Add(
            "A failure stops the sequence and leaves the remaining updates unchanged.");

        if (skipped.Count > 0)
        {
            paragraphs.Add(SkippedSentence(skipped));
        }

        // Every piece ends with a period, so joining with single spaces reads as one paragraph.
        return string.Join(" ", paragraphs);
    }

    /// <summary>
    /// The toast when the batch starts.
    /// </summary>
    internal static string StartedToast(int count)
    {
        return count == 1 ? "Update all: running 1 update…" : $"Update all: running {count} updates…";
    }

    /// <summary>
    /// The sequence stops the moment an update fails; the rest are not attempted.
    /// <paramref name="reason"/> is the failure's own meaning, or empty when it is not known: then a plain
    /// failure is said.
    /// </summary>
    /// <param name="item">The current item.</param>
    /// <param name="position">The position.</param>
    /// <param name="count">The count.</param>
    /// <param name="reason">The reason.</param>
    /// <returns>The StoppedToast.</returns>
    internal static string StoppedToast(UpdateAllItem item, int position, int count, string reason)
    {
        // A reason that is empty or only whitespace falls back to the plain failure. A reason
        // without closing punctuation gets a period: "disk full" becomes "disk full.", while
        // "Timed out!" is kept as it is.
        var because = reason.Trim();
        if (because.Length == 0)
        {
            because = "it did not finish.";
        }
        else if (!because.EndsWith('.') && !because.EndsWith('!') && !because.EndsWith('?'))
        {
            because += ".";
        }

        return $"Update all stopped at {ItemName(item)} ({position} of {count}): {because} "
            + $"The remaining updates were not run.";
    }

    /// <summary>
    /// The sequence ran to its end. Items that were skipped are named, because they are still waiting.
    /// </summary>
    /// <param name="count">The count.</param>
    /// <param name="skipped">The skipped parameter.</param>
    /// <returns>The DoneToast.</returns>
    internal static string DoneToast(int count, IReadOnlyList<UpdateAllItem> skipped)
    {
        var done = count == 1 ? "Update all: 1 update finished." : $"Update all: {count} updates finished.";
        return skipped.Count == 0 ? done : $"{done} {SkippedSentence(skipped)}";
    }

    /// <summary>
    /// Said instead of <see cref="DoneToast"/> when nothing was started at all.
    /// </summary>
    internal static string NothingToUpdateToast(IReadOnlyList<UpdateAllItem> skipped)
    {
        return "Update all: nothing can be updated right now. " + SkippedSentence(skipped);
    }

    /// <summary>
    /// The sentence naming the items a pass did not run, in their own plain words.
    /// </summary>
    /// <param name="skipped">The skipped parameter.</param>
    /// <returns>The SkippedSentence.</returns>
    internal static string SkippedSentence(IReadOnlyList<UpdateAllItem> skipped)
    {
        // Names follow the list's order and use ItemName. For a package "Alpha" and a server
        // "Beta" this gives "Skipped, use its own button: Alpha package, Beta."
        return "Skipped, use its own button: "
            + string.Join(", ", skipped.Select(ItemName)) + ".";
    }

    /// <summary>
    /// One frame of the batch's progress panel, one step per item.
    /// </summary>
    internal static OperationProgressView View(IReadOnlyList<UpdateAllItem> items, int current)
    {
        // Steps before current are Done, the step at current is Current, and later ones are
        // Pending. current must be a valid index, because items[current] is read below.
        var steps = items.Select((item, index) => new OperationStepView(
            StepLabel(item),
            index < current ? OperationStepState.Done : index == current ? OperationStepState.Current : OperationStepState.Pending)).ToArray();
        // Progress is shown at the middle of the running step. With the third of four items
        // running (current 2), the value is 2.5 of 4.
        return new OperationProgressView(
            true,
            false,
            current + 0.5,
            items.Count,
            StepLabel(items[current]),
            $"Step {current + 1} of {items.Count}",
            steps);
    }

    private static string Names(IReadOnlyList<UpdateAllItem> items, UpdateAllKind kind)
    {
        // Raw names without the " package" suffix, because the paragraph already opens with "Game
        // packages:".
        return string.Join(", ", items.Where(item => item.Kind == kind).Select(static item => item.Name));
    }
}
