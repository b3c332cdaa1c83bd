/*
 * Builds and holds one frozen launch plan for a game server process owned by the console owner.
 * The async admission step resolves the profile and re-checks admission between awaits. It checks
 * that the signed package matches the fixed expected distribution and the binding, and hashes the
 * installed files while holding them open as pins. It also captures the owning process identity,
 * the quoted command line and a built environment block. The plan can be claimed once. Release
 * goes through exactly one of three paths, each of which zeroes the private snapshot and disposes
 * the pins.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Channels;
using Peldedex.Core;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Immutable launch description plus owned resources. Integer flags make claiming and releasing
/// one-shot across threads.
/// </summary>
sealed class ConsoleOwnerFrozenLaunchPlan {
    /// <summary>
    /// Resources kept open for the plan's lifetime: the payload store, a peer lease, directory-tree
    /// pins and read-only file streams. They are disposed in list order on release.
    /// </summary>
    private readonly IReadOnlyList<IDisposable> _pins;
    /// <summary>
    /// Serialized private launch snapshot. It is zeroed on every release path, and callers only
    /// ever get copies of it.
    /// </summary>
    private readonly byte[] _privateBytes;
    /// <summary>
    /// Admission object consulted again by Recheck, so pins that drifted after admission are
    /// detected before use.
    /// </summary>
    private readonly ConsoleOwnerGameOwnerLifetime.TerrariaConsoleLaunchAdmission _admission;
    /// <summary>
    /// 0/1 flags. _claimed is set only by ClaimOnce. _released is set by ReleasePins or RetireForD.
    /// </summary>
    private int _claimed, _released;

    /// <summary>
    /// Both ids are fresh for every plan instance, so two admissions of the same binding never
    /// share ids.
    /// </summary>
    internal Guid RunId { get; } = Guid.NewGuid();
    internal Guid PlanId { get; } = Guid.NewGuid();
    internal ConsoleOwnerBinding Binding { get; }
    internal ConsoleOwnerProcessIdentity Owner { get; }
    internal string Executable { get; }
    internal string WorkingDirectory { get; }
    internal string CommandLine { get; }
    internal string EnvironmentBlock { get; }
    internal ConsoleOwnerGameFileIdentity FileIdentity { get; }

    private ConsoleOwnerFrozenLaunchPlan(
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        GameAdapterV2ProcessLaunchPlan launch,
        string commandLine,
        string environment,
        ConsoleOwnerGameFileIdentity file,
        byte[] privateBytes,
        IReadOnlyList<IDisposable> pins,
        ConsoleOwnerGameOwnerLifetime.TerrariaConsoleLaunchAdmission admission)
    {
        Binding = binding;
        Owner = owner;
        Executable = launch.ExecutablePath;
        WorkingDirectory = launch.WorkingDirectory;
        CommandLine = commandLine;
        EnvironmentBlock = environment;
        FileIdentity = file;
        _privateBytes = privateBytes;
        _pins = pins;
        _admission = admission;
    }

    /// <summary>
    /// Returns a new array, so a caller that zeroes its copy does not destroy the plan's own
    /// snapshot. Throws once the plan is released and the bytes are already zeroed.
    /// </summary>
    internal byte[] CopyPrivateSnapshot()
    {
        if (_released != 0) throw new InvalidOperationException("Launch plan released.");
        return _privateBytes.ToArray();
    }

    /// <summary>
    /// Only the first caller to change _claimed from 0 to 1 succeeds. A later claim, or a claim
    /// after release, throws the same error.
    /// </summary>
    internal void ClaimOnce()
    {
        if (_released != 0 ||
            Interlocked.CompareExchange(ref _claimed, 1, 0) != 0)
            throw new InvalidOperationException("Launch plan already consumed.");
    }

    /// <summary>
    /// Re-validates the admission and every peer lease and pinned file stream in the pin list. It
    /// is meant to be called before the claimed plan is acted on.
    /// </summary>
    internal void Recheck()
    {
        if (_released != 0)
            throw new InvalidOperationException("Launch plan released.");
        _admission.RequirePinsUnchanged();
        foreach (var peer in _pins.OfType<ConsoleOwnerPeerLease>()) peer.Recheck();
        foreach (var file in _pins.OfType<FileStream>()) ConsoleOwnerPinnedFile.Verify(file, file.Name);
    }

    /// <summary>
    /// Only allowed for a plan that was never claimed. After ClaimOnce, resources must be retired
    /// through the child-exit or D paths instead.
    /// </summary>
    internal void ReleaseWithoutChild()
    {
        if (_claimed != 0)
            throw new InvalidOperationException(
                "Attempted launch resources require retained-child retirement.");
        ReleasePins();
    }

    /// <summary>
    /// No claim check here. The caller has established that the launched child has exited.
    /// </summary>
    internal void ReleaseAfterProvenExit() => ReleasePins();

    /// <summary>
    /// The atomic exchange makes release idempotent. A second call, or a call after RetireForD has
    /// set _released, zeroes and disposes nothing.
    /// </summary>
    private void ReleasePins()
    {
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        CryptographicOperations.ZeroMemory(_privateBytes);
        foreach (var pin in _pins) pin.Dispose();
    }

    /// <summary>
    /// Each await can let state change, so admission.RequirePlanPreparation is repeated after each
    /// resolve, verification and file pin, and once more right before construction.
    /// </summary>
    internal static async Task<ConsoleOwnerFrozenLaunchPlan> AdmitAsync(
        PeldedexPaths paths, ServerProfile profile, ConsoleOwnerBinding binding,
        ConsoleOwnerGameOwnerLifetime.TerrariaConsoleLaunchAdmission admission,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission exactInitial,
        Packages.GameAdapterRepositoryV2ActivationCoordinator activation,
        Packages.HttpsZipBinaryPublicationCoordinator installation,
        Core.Updates.PeldedexUpdateEndpoint endpoint, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(admission);
        ArgumentNullException.ThrowIfNull(exactInitial);
        admission.RequirePlanPreparation(exactInitial, paths, binding, profile);
        ConsoleOwnerJson.Validate(binding);
        ConsoleOwnerCommand.RequireOrdinaryUser(binding);
        token.ThrowIfCancellationRequested();
        // The binding must name this service root and this profile before any resolution work
        // starts.
        if (binding.Root != paths.RootDirectory || binding.ProfileId != profile.Id)
            throw new InvalidDataException("Launch binding/root differs.");
        // Serialized profile bytes, compared after the second resolve to detect concurrent edits.
        // They are zeroed in the outer finally.
        var expectedProfile = ConsoleOwnerJson.Write(profile);
        try {
        var resolver = new GameAdapterRuntimeProfileResolver(activation);
        var resolved = await resolver.ResolveAsync(profile, token).ConfigureAwait(false);
        admission.RequirePlanPreparation(exactInitial, paths, binding, resolved);
        // Only compiled signed V2 packages can launch. Without one there is no declaration to
        // check against.
        var package = resolved.CompiledPackageV2 ?? throw new InvalidDataException("Signed launch declaration absent.");
        var refused = Core.Packages.GameAdapterProfileV2Materializer.FindRefusedSettings(package.Manifest, resolved.Profile.GameSettings);
        if (refused is { Count: > 0 })
            throw new InvalidOperationException(
                Core.Packages.GameAdapterSettingValueRefusedException.CreateMessage(refused));
        var m = package.Manifest;
        var exact = resolved.Profile.AdapterPackageV2;
        var zip = m.Distribution.HttpsZip;
        // Rejects any package id, publisher, signing key or archive that differs from the fixed
        // expected distribution.
        RequireOfficialDistribution(m.PackageId, m.PublisherId, package.SigningKeyId, zip);
        // Every identity field in the binding must equal the resolved signed package. The
        // installed payload hash is recomputed from the zip inventory rather than taken from the
        // package.
        if (exact is null || binding.PackageId != m.PackageId || binding.PublisherId != m.PublisherId ||
            binding.PackageVersion != m.PackageVersion || binding.PackageSequence != exact.Sequence ||
            binding.SigningKeyId != package.SigningKeyId ||
            binding.UnsignedEnvelopeSha256 != package.UnsignedEnvelopeSha256 ||
            binding.AdapterArchiveSha256 != package.ArchiveSha256 ||
            binding.InstalledPayloadSha256 != InventoryHash(zip))
            throw new InvalidDataException("Exact signed launch identity differs.");
        await installation.VerifyInstalledForLaunchAsync(resolved.Profile, token).ConfigureAwait(false);
        admission.RequirePlanPreparation(exactInitial, paths, binding, resolved);
        var launch = new GameAdapterV2ProcessRuntime(paths).PrepareConsoleOwnerLaunch(
            resolved, admission, exactInitial, binding);
        // The prepared process set must be exactly one managed executable named
        // TerrariaServer.exe, which is also the launch executable, with no auxiliary executables.
        if (Path.GetFileName(launch.ExecutablePath) != "TerrariaServer.exe" ||
            launch.ManagedExecutablePaths.Count != 1 || !launch.ManagedExecutablePaths.Contains(launch.ExecutablePath, StringComparer.OrdinalIgnoreCase) ||
            launch.AuxiliaryExecutablePaths.Count != 0)
            throw new InvalidDataException("Reviewed direct launch process set differs.");
        // Every resource is added to pins right after it is opened, so the catch below can dispose
        // all of them if a later step throws.
        var pins = new List<IDisposable>(); byte[]? snap = null;
        try {
            admission.RequirePlanPreparation(exactInitial, paths, binding, resolved);
            var payload = ConsoleOwnerPayloadStore.OpenRetained(
                paths, binding.NativeGenerationSha256, endpoint, token);
            pins.Add(payload);
            var reader = new WindowsKernelProcessIdentityReader();
            // The checked cast throws rather than wrapping if the process id does not fit in a
            // uint. The handle is disposed when the try block exits.
            using var self = reader.Open(checked((uint)Environment.ProcessId));
            var selfIdentity = self.ReadIdentity();
            var owner = new ConsoleOwnerProcessIdentity(
                selfIdentity.ProcessId, selfIdentity.StartedAtFileTimeUtc, selfIdentity.SessionId, selfIdentity.ExecutablePath);
            // The current process must be running from the retained payload executable and sit in
            // the binding's Windows session.
            if (!selfIdentity.IsRunning || !string.Equals(owner.Image, payload.Executable, StringComparison.OrdinalIgnoreCase) ||
                owner.WindowsSession != binding.WindowsSession)
                throw new UnauthorizedAccessException("Game owner is not the signed retained image.");
            pins.Add(ConsoleOwnerPeerLease.RequireExact(owner.Pid, owner, reader));
            // Pins the installation and working directory trees under the root so they stay held
            // while the plan exists.
            pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, launch.InstallationRoot));
            pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, launch.WorkingDirectory));
            ConsoleOwnerGameFileIdentity? executableIdentity = null;
            foreach (var declared in Files) {
                token.ThrowIfCancellationRequested();
                var path = Path.Combine(launch.InstallationRoot, declared.DestinationRelativePath);
                // FileShare.Read lets others read but not write while the stream is held, which
                // keeps the hashed content pinned until release.
                var input = new FileStream(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read);
                pins.Add(input);
                // Verified before and after hashing, so a swap during the read is caught on either
                // side.
                ConsoleOwnerPinnedFile.Verify(input, path);
                if (input.Length != declared.Length ||
                    Convert.ToHexStringLower(await SHA256.HashDataAsync(
                        input, token).ConfigureAwait(false)) != declared.Sha256)
                    throw new InvalidDataException("Pinned installed binary changed.");
                ConsoleOwnerPinnedFile.Verify(input, path);
            admission.RequirePlanPreparation(exactInitial, paths, binding, resolved);
                // The file identity is taken only for the entry whose path equals the launch
                // executable. If none matches, the check below throws.
                if (path.Equals(launch.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    executableIdentity = ReadFileIdentity(input, declared.Sha256);
            }
            if (executableIdentity is null)
                throw new InvalidDataException("Pinned launch executable absent.");
            // A second resolve checks that the envelope hash and both the resolved and the
            // caller's profile serializations still equal the bytes captured at the start.
            var check = await resolver.ResolveAsync(profile, token).ConfigureAwait(false);
            admission.RequirePlanPreparation(exactInitial, paths, binding, check);
            if (check.CompiledPackageV2?.UnsignedEnvelopeSha256 != package.UnsignedEnvelopeSha256 ||
                !ConsoleOwnerJson.Write(check.Profile).AsSpan().SequenceEqual(expectedProfile) ||
                !ConsoleOwnerJson.Write(profile).AsSpan().SequenceEqual(expectedProfile))
                throw new InvalidDataException("Signed launch profile changed during admission.");
            // Quoting and the environment block are both computed here, so the plan stores only
            // finished strings.
            var command = QuoteCommand(launch.ExecutablePath, launch.ArgumentList);
            var env = MinimalEnvironment();
            snap = ConsoleOwnerJson.Write(new {
                Binding = binding, launch.ExecutablePath, launch.WorkingDirectory,
                Arguments = launch.ArgumentList.ToArray(), Environment = env, File = executableIdentity
            });
            // Caps the snapshot at 16384 bytes. The catch zeroes it if this throws.
            if (snap.Length > 16384) throw new InvalidDataException("Private launch snapshot bound exceeded.");
            token.ThrowIfCancellationRequested();
            admission.RequirePlanPreparation(exactInitial, paths, binding, check);
            return new ConsoleOwnerFrozenLaunchPlan(
                binding, owner, launch, command, env, executableIdentity, snap, pins.AsReadOnly(), admission);
        } catch {
            // On any failure the partial snapshot is zeroed and every pin opened so far is
            // disposed before rethrowing.
            if (snap is not null) CryptographicOperations.ZeroMemory(snap);
            foreach (var pin in pins) pin.Dispose();
            throw;
        }
        } finally {
            CryptographicOperations.ZeroMemory(expectedProfile);
        }
    }

    /// <summary>
    /// Digest over the archive hash and file list only. The binding's InstalledPayloadSha256 must
    /// equal this value.
    /// </summary>
    internal static string InventoryHash(Core.Packages.GameAdapterHttpsZipDistributionDefinition zip) =>
        ConsoleOwnerJson.Digest(ConsoleOwnerJson.Write(new { zip.ArchiveSha256, zip.Files }));
    internal const string ArchiveSha256 =
        "f513a4ac9789d34af766291ae217c9cd7d9472e13782a0e2b17512f70d7a8334";
    internal const string ExecutableSha256 =
        "d87e3faf08637f6be8882c63e7f11fb7e792b0230006309618473ece0f863e1e";
    internal static void RequireOfficialDistribution(string packageId, string publisher,
        string key, Core.Packages.GameAdapterHttpsZipDistributionDefinition zip)
    {
        // Both file lists are sorted by destination path with ordinal comparison before
        // SequenceEqual, so declaration order does not matter but the count and each entry must
        // match.
        if (packageId != "terraria" || publisher != "peldedex-official" ||
            !Packages.EmbeddedPeldedexOfficialGameAdapterPackageV2Trust.IsOfficialSigningKeyId(key) ||
            zip is null || zip.ArchiveLength != 46415317L || zip.ArchiveSha256 != ArchiveSha256 ||
            zip.Url != "https://terraria.org/api/download/pc-dedicated-server/terraria-server-1458.zip" ||
            zip.Files is null || zip.Files.Count != Files.Length ||
            !zip.Files.OrderBy(f => f.DestinationRelativePath, StringComparer.Ordinal).SequenceEqual(
                Files.OrderBy(f => f.DestinationRelativePath, StringComparer.Ordinal)))
            throw new InvalidDataException("Reviewed official Terraria distribution identity required.");
    }

    /// <summary>
    /// Caps the executable path at 259 characters and the arguments at 128. The joined line must
    /// stay under the Windows 32767-character command-line limit.
    /// </summary>
    internal static string QuoteCommand(string executable, IReadOnlyList<string> arguments)
    {
        if (!Path.IsPathFullyQualified(executable) || executable.Length > 259 ||
            arguments is null || arguments.Count > 128)
            throw new InvalidDataException("Explicit launch command shape unsupported.");
        var commandLine = string.Join(" ", new[] { executable }.Concat(arguments).Select(Quote));
        if (commandLine.Length >= 32767)
            throw new InvalidDataException("Launch command bound exceeded.");
        return commandLine;
    }

    /// <summary>
    /// Wraps each value in double quotes and refuses NUL, CR and LF.
    /// </summary>
    private static string Quote(string value)
    {
        if (value is null || value.Any(c => c is '\0' or '\n' or '\r'))
            throw new InvalidDataException("Launch argument invalid.");
        var result = new System.Text.StringBuilder("\"");
        var slashes = 0;
        foreach (var ch in value) {
            // Backslashes are counted, not emitted, until the next character decides how many to
            // write.
            if (ch == '\\') { slashes++; continue; }
            // A run of backslashes before a quote is doubled, and one more escapes the quote. For
            // a\"b the one slash becomes three, giving "a\\\"b". Before any other character the
            // run is kept as is.
            result.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
            result.Append(ch);
            slashes = 0;
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote. For C:\dir\
        // this gives "C:\dir\\".
        return result.Append('\\', slashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Builds the child's environment from system folder paths instead of inheriting the current
    /// one. It refuses to proceed if any of the listed runtime hook or profiler variables is set in
    /// this process.
    /// </summary>
    internal static string MinimalEnvironment()
    {
        foreach (var hook in new[] {
            "DOTNET_STARTUP_HOOKS", "DOTNET_ADDITIONAL_DEPS", "DOTNET_SHARED_STORE",
            "COR_ENABLE_PROFILING", "CORECLR_ENABLE_PROFILING"
        }) if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(hook)))
            throw new InvalidDataException("Runtime hook environment refused.");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Case-insensitive sorted keys, as required for a Windows environment block. SystemDrive
        // comes from the Windows folder, so C:\Windows gives C:.
        var values = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            ["SystemRoot"] = windows, ["WINDIR"] = windows,
            ["SystemDrive"] = Path.GetPathRoot(windows)!.TrimEnd('\\'),
            ["PATH"] = Environment.SystemDirectory,
            ["USERPROFILE"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ["LOCALAPPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ["APPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ["PROGRAMDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ["TEMP"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
            ["TMP"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")
        };
        // Every value must be non-empty, at most 1024 characters and free of control characters.
        // All but SystemDrive must be fully qualified paths, because a bare drive like C: is not.
        foreach (var value in values) if (string.IsNullOrEmpty(value.Value) || value.Value.Length > 1024 ||
            value.Value.Any(char.IsControl) ||
            (value.Key != "SystemDrive" && !Path.IsPathFullyQualified(value.Value)))
            throw new InvalidDataException("Minimal Windows environment unavailable.");
        // Entries are NUL-separated and the block ends with a double NUL, the Unicode environment
        // block layout.
        return string.Join('\0', values.Select(p => p.Key + "=" + p.Value)) + "\0\0";
    }

    /// <summary>
    /// Reads the file's volume and 128-bit id from the open handle. The id is written as two
    /// little-endian 64-bit halves into 16 bytes and hex-encoded, then validated together with the
    /// length and hash.
    /// </summary>
    private static ConsoleOwnerGameFileIdentity ReadFileIdentity(FileStream input, string hash)
    {
        if (!NativeMethods.GetFileInformationByHandleEx(
                input.SafeFileHandle, 18, out var id, 24u))
            throw new InvalidDataException("Pinned binary file identity unavailable.");
        var identity = new byte[16];
        BinaryPrimitives.WriteUInt64LittleEndian(identity, id.Low);
        BinaryPrimitives.WriteUInt64LittleEndian(identity.AsSpan(8), id.High);
        var result = new ConsoleOwnerGameFileIdentity(
            id.Volume, Convert.ToHexStringLower(identity), input.Length, hash);
        ConsoleOwnerGameContract.Validate(result);
        return result;
    }
    /// <summary>
    /// Retirement path for a claimed plan under a D ticket. Each phase is bracketed by ticket
    /// steps, and any failure refuses the ticket.
    /// </summary>
    internal void RetireForD(ConsoleOwnerGameCommand.DTicket ticket)
    {
        ticket.RequirePlan(this);
        // Requires a claimed, unreleased plan. The separate attempt flag makes a replayed
        // retirement throw instead of running twice.
        if (_claimed != 1 || _released != 0 ||
            Interlocked.CompareExchange(ref dRetirementAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Exact claimed D plan retirement unavailable or replayed.");
        try {
            ticket.BeginStep(ConsoleOwnerGameCommand.DStep.PlanSnapshot);
            // Setting _released directly makes later ReleasePins calls return without disposing
            // anything again.
            _released = 1;
            CryptographicOperations.ZeroMemory(_privateBytes);
            ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.PlanSnapshot);
            ticket.BeginStep(ConsoleOwnerGameCommand.DStep.PlanPins);
            // dPinAttempted and dPinsCompleted record progress index by index, so after a failure
            // the ledger shows which pin was being disposed.
            for (var index = 0; index < _pins.Count; index++) {
                ticket.RequireProgress();
                dPinAttempted = index + 1;
                _pins[index].Dispose();
                // After Dispose, a still-open SafeHandle or a still-readable FileStream counts as
                // incomplete retirement.
                if (_pins[index] is SafeHandle { IsClosed: false } ||
                    _pins[index] is FileStream { CanRead: true })
                    throw new InvalidDataException("Managed D plan pin retirement incomplete.");
                dPinsCompleted = dPinAttempted;
            }
            if (dPinsCompleted != _pins.Count || dPinAttempted != _pins.Count)
                throw new InvalidDataException("D plan ledger incomplete.");
            ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.PlanPins);
        } catch {
            ticket.Refuse(); throw;
        }
    }
    /// <summary>
    /// The two expected installed files with their lengths and hashes. RequireOfficialDistribution
    /// and the pinning loop both compare against these entries.
    /// </summary>
    private static readonly Core.Packages.GameAdapterHttpsZipFileDefinition[] Files = [
        new() { SourceRelativePath = "1458/Windows/TerrariaServer.exe", DestinationRelativePath = "TerrariaServer.exe", Length = 26028032L, Sha256 = ExecutableSha256 },
        new() { SourceRelativePath = "1458/Windows/ReLogic.Native.dll", DestinationRelativePath = "ReLogic.Native.dll", Length = 99840L, Sha256 = "0c132a8967c4cf437b3edbddb00f8e224b989ca8b90252fd965f73dca7f531a0" }
    ];
    /// <summary>
    /// Ledger fields used only by RetireForD.
    /// </summary>
    private int dRetirementAttempted, dPinAttempted, dPinsCompleted;
}
