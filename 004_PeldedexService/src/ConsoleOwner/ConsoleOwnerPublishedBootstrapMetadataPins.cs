/*
 * Pins one game admission directory, Runtime/ConsoleOwners/GameAdmissions/{admission as N}, to its
 * published contents. Populate must run first, and only once. It validates the body, opens
 * selection.json and bootstrap.json with read-sharing handles kept in pins, and records their
 * length-and-digest stamps. It checks that the selection equals the binding and that
 * owner-admission.lock is absent, and only then marks the object complete. Later checks go through
 * ObserveMarkerForOriginalRendezvous. It re-stamps both files, requires the exact directory
 * entries, and follows the marker one way: once the marker is seen present, its absence fails. Any
 * failure sets a sticky flag that makes every later check throw.
 */
using System.IO;
using System.Security.Cryptography;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwnerGame;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Holds the exact no-delete identities of an already completed generation. Closing a missing handle
/// cannot remove its object; the prior generation is an immutable failure boundary.
/// </summary>
internal sealed class ConsoleOwnerPublishedBootstrapMetadataPins
{
    private readonly PeldedexPaths paths;
    private readonly ConsoleOwnerBinding binding;
    private readonly Guid admission;
    private readonly string directory;
    /// <summary>
    /// Every directory-tree pin and file handle opened here is kept in this list.
    /// </summary>
    private readonly List<IDisposable> pins = [];
    private ConsoleOwnerPrivateFiles? files;
    /// <summary>
    /// Populate opens selection and bootstrap; marker is opened the first time the lock file is
    /// seen present and stays held after that.
    /// </summary>
    private FileStream? selection, bootstrap, marker;
    /// <summary>
    /// Stamps taken during Populate are the reference that every later re-stamp must equal.
    /// </summary>
    private ConsoleOwnerPreparationFileStamp? selectionStamp, bootstrapStamp;
    private string? canonicalBody;
    /// <summary>
    /// An int so Interlocked.CompareExchange can enforce a single Populate.
    /// </summary>
    private int populated;
    /// <summary>
    /// Once set, RequireOriginalFiles rejects every later call.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Set only after Populate's checks pass; RequireOriginalFiles requires it.
    /// </summary>
    private bool complete;
    // Positive exact-entry presence is observed while the source generation still exists. If a sole
    // non-Debugger owner then consumes it, exact-entry absence is superseded fail-closed state.
    private bool markerPresenceObserved;

    internal ConsoleOwnerPublishedBootstrapMetadataPins(
        PeldedexPaths paths,
        ConsoleOwnerBinding binding,
        Guid admission)
    {
        ConsoleOwnerJson.Validate(binding);
        // The binding must name the same root as the paths, and the admission id must be
        // non-empty.
        if (binding.Root != paths.RootDirectory || admission == Guid.Empty)
        {
            throw Invalid();
        }

        (this.paths, this.binding, this.admission) = (paths, binding, admission);
        directory = Path.Combine(
            paths.RuntimeDirectory,
            "ConsoleOwners",
            "GameAdmissions",
            admission.ToString("N"));
    }

    internal void Populate(
        ConsoleOwnerGameBootstrapStore store,
        ConsoleOwnerGameBootstrapBody body,
        ulong now)
    {
        // The guard throws before the try, so a duplicate call fails without marking this object
        // failed.
        if (Interlocked.CompareExchange(ref populated, 1, 0) != 0) { throw Invalid(); }
        try
        {
            // Body and store must both describe this admission and this exact directory.
            if (body.Binding != binding || body.AdmissionId != admission
                || store.AdmissionId != admission || store.DirectoryPath != directory)
            {
                throw Invalid();
            }
            ConsoleOwnerGameBootstrapPolicy.Validate(body, admission, binding, now);
            canonicalBody = ConsoleOwnerPreparationHistoryPolicy.BodySha256(body);

            files = new ConsoleOwnerPrivateFiles(paths);
            // The directory tree is pinned before it is checked and before the files inside it are
            // opened.
            pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, directory));
            files.RequireDirectory(directory);
            selection = Open("selection.json");
            bootstrap = Open("bootstrap.json");
            selectionStamp = Stamp(selection, "selection.json", 16 * 1024);
            bootstrapStamp = Stamp(bootstrap, "bootstrap.json", 64 * 1024);
            // Read repeats the stamp's length and digest check. The buffer is zeroed whether or
            // not the binding comparison passes.
            byte[] selected = Read(selection, "selection.json", selectionStamp);
            try
            {
                if (ConsoleOwnerJson.Read<ConsoleOwnerBinding>(selected, 16 * 1024) != binding)
                {
                    throw Invalid();
                }
            }
            finally { CryptographicOperations.ZeroMemory(selected); }

            // Reread with a fresh platform clock immediately before the fact.
            store.RequireUnchanged(body, ConsoleOwnerStatusClock.Now());
            // Before publication, the directory must hold exactly the two JSON files.
            RequireEntries(consumed: false);
            RequireAbsentMarker();
            // complete must be set first, because RequirePublished goes through
            // RequireOriginalFiles, which rejects an incomplete object.
            complete = true;
            RequirePublished(canonicalBody);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    internal void RequireUnconsumed(string bodySha)
    {
        // If the marker has appeared, RequirePublished returns after verifying it, and
        // RequireAbsentMarker then throws.
        RequirePublished(bodySha);
        try
        {
            // Exact-entry absence proves the marker remains absent. Do not recreate its path.
            RequireAbsentMarker();
            RequireEntries(consumed: false);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    internal void RequirePublished(string bodySha)
    {
        try
        {
            // Absent and VerifiedZero are both accepted here; only the busy result is rejected.
            if (ObserveMarkerForOriginalRendezvous(bodySha)
                == ConsoleOwnerPublicationMarkerObservation.SharingBusyUnverified)
            {
                // Another handle means a continued claim, not zero-handle shutdown evidence. Never
                // delete, reopen with a broader share, or return coordinator VerifiedZero.
                throw Invalid();
            }
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Observes the same exact file across one bounded original rendezvous. Sharing contention is a
    /// distinct, fail-closed condition because the marker and its sole creator may still exist.
    /// </summary>
    internal ConsoleOwnerPublicationMarkerObservation ObserveMarkerForOriginalRendezvous(string bodySha)
    {
        try
        {
            // Both files are re-stamped and the directory rechecked before the marker is looked
            // at.
            RequireOriginalFiles(bodySha);
            bool present = MarkerPresent();
            // The directory must hold three entries when the marker exists and two when it does
            // not.
            RequireEntries(present);
            if (!present)
            {
                // Absence after the marker was once seen, or while its handle is held, counts as a
                // failure.
                if (markerPresenceObserved || marker is not null) { throw Invalid(); }
                return ConsoleOwnerPublicationMarkerObservation.Absent;
            }

            // Presence is recorded before opening, so even a sharing-busy result makes later
            // absence fail.
            markerPresenceObserved = true;
            if (marker is null)
            {
                FileStream opened;
                try
                {
                    // Opening read-only with read sharing fails with a sharing violation while
                    // another handle's access or share mode conflicts.
                    opened = new FileStream(
                        Path.Combine(directory, "owner-admission.lock"),
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read);
                }
                catch (IOException error)
                    when (ConsoleOwnerPublicationMarkerPolicy.IsSharingViolation(error.HResult))
                {
                    // On a busy marker, the original files, presence and entries are all rechecked
                    // before the distinct busy result is returned.
                    RequireOriginalFiles(bodySha);
                    if (!MarkerPresent()) { throw Invalid(); }
                    RequireEntries(true);
                    return ConsoleOwnerPublicationMarkerObservation.SharingBusyUnverified;
                }

                pins.Add(opened);
                marker = opened;
            }
            files!.Verify(marker, Path.Combine(directory, "owner-admission.lock"));
            // A verified marker must be empty; any content fails.
            if (marker.Length != 0) { throw Invalid(); }
            RequireEntries(true);
            RequireOriginalFiles(bodySha);
            return ConsoleOwnerPublicationMarkerObservation.VerifiedZero;
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    private void RequireOriginalFiles(string bodySha)
    {
        if (failed || !complete || canonicalBody != bodySha || files is null
            || selection is null || bootstrap is null
            || selectionStamp is null || bootstrapStamp is null)
        {
            throw Invalid();
        }
        files.RequireDirectory(directory);
        // The stamps are recomputed from the held handles and compared by value with the Populate
        // stamps.
        if (Stamp(selection, "selection.json", 16 * 1024) != selectionStamp
            || Stamp(bootstrap, "bootstrap.json", 64 * 1024) != bootstrapStamp)
        {
            throw Invalid();
        }
    }

    internal (ConsoleOwnerPreparationFileStamp Selection, ConsoleOwnerPreparationFileStamp Bootstrap)
        RequireCompleted(string bodySha)
    {
        RequirePublished(bodySha);
        // Completion needs a held marker handle, which exists only after some observation returned
        // VerifiedZero.
        if (marker is null) { failed = true; throw Invalid(); }
        return (selectionStamp!, bootstrapStamp!);
    }

    private FileStream Open(string name)
    {
        string path = Path.Combine(directory, name);
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The handle is added to pins before Verify, so it stays tracked even if verification
        // throws.
        pins.Add(stream);
        files!.Verify(stream, path);
        return stream;
    }

    private ConsoleOwnerPreparationFileStamp Stamp(FileStream input, string name, int maximum)
    {
        files!.Verify(input, Path.Combine(directory, name));
        // Sizes must be within [2, maximum]: 16 KiB for selection and 64 KiB for bootstrap.
        if (input.Length < 2 || input.Length > maximum) { throw Invalid(); }

        byte[] bytes = new byte[(int)input.Length];
        try
        {
            input.Position = 0;
            input.ReadExactly(bytes);
            // Verifying again after the read, and comparing lengths, rejects a file that changed
            // size while it was being read.
            files.Verify(input, Path.Combine(directory, name));
            if (input.Length != bytes.Length) { throw Invalid(); }
            // The stamp keeps only the length and digest; the buffer is zeroed in the finally
            // block.
            return new ConsoleOwnerPreparationFileStamp(bytes.LongLength, ConsoleOwnerJson.Digest(bytes));
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private byte[] Read(
        FileStream input,
        string name,
        ConsoleOwnerPreparationFileStamp expected)
    {
        // The returned buffer belongs to the caller, which must zero it. This method zeroes it
        // only when a check fails.
        byte[] bytes = new byte[checked((int)expected.Length)];
        try
        {
            files!.Verify(input, Path.Combine(directory, name));
            input.Position = 0;
            input.ReadExactly(bytes);
            files.Verify(input, Path.Combine(directory, name));
            if (input.Length != expected.Length || ConsoleOwnerJson.Digest(bytes) != expected.Sha256)
            {
                throw Invalid();
            }
            return bytes;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    private bool MarkerPresent()
    {
        try
        {
            // A directory, device or reparse point at the marker path is rejected rather than
            // counted as present.
            if ((File.GetAttributes(
                Path.Combine(directory, "owner-admission.lock"))
                & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            {
                throw Invalid();
            }
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { throw Invalid(); }
    }

    private void RequireAbsentMarker() { if (MarkerPresent()) { throw Invalid(); } }

    private void RequireEntries(bool consumed)
    {
        string[] expected = consumed ? ["bootstrap.json", "owner-admission.lock", "selection.json"] : ["bootstrap.json", "selection.json"];
        // Take(4) bounds the enumeration; one entry beyond the expected three still makes the
        // comparison fail. For example, with the lock present the sorted names must be
        // bootstrap.json, owner-admission.lock, selection.json.
        string[] actual = Directory.EnumerateFileSystemEntries(directory).Take(4).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();
        if (!actual.SequenceEqual(expected, StringComparer.Ordinal)) { throw Invalid(); }
    }

    private static InvalidDataException Invalid() => ConsoleOwnerPreparationHistoryPolicy.Invalid();
}
