/*
 * Tests the server mod coordinator end to end against a loopback HTTP server that answers the
 * catalogue calls made by the planner and downloads. A test registers projects with
 * ModrinthStandIn, builds a coordinator over a temporary root with a stopped-server lifecycle that
 * records each call, and then stages, applies, rolls back or builds a client pack. Apply and
 * rollback finish in the background, so tests wait for idle before reading results. Lower-level
 * tests call ModSetPlanner and ModFolder.DeployAsync directly to check dependency planning and the
 * refusal of unknown files in the mods folder.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.GameAdapters;
using Peldedex.Tests.Core;
using Peldedex.Service.Mods;
using Xunit;

namespace Peldedex.Tests.Service;

public sealed class ServerModsTests : IDisposable
{
    /// <summary>
    /// Unique to each test instance. Dispose deletes it only if something created it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "peldedex-mods-" + Guid.NewGuid().ToString("N"));
    private readonly ModrinthStandIn _modrinth = new();

    public void Dispose()
    {
        _modrinth.Dispose();
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public async Task A_mod_is_staged_then_applied_to_the_server_folder()
    {
        var jar = Encoding.UTF8.GetBytes("sodium mod bytes");
        // The bytes registered here are what the loopback server returns for the file download, so
        // the deployed file can be compared with them byte for byte.
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, jar);
        var (coordinator, profileId, lifecycle, paths, activityStore) = Coordinator();
        // await using disposes the activity store when the test ends, after the coordinator's work
        // has been waited on.
        await using var _ = activityStore;

        // Staging records the change without touching the applied set: Mods stays empty and the
        // new file appears only under Staged.
        var staged = await coordinator.StageAsync(
            new StageServerModChangePayload(profileId, ServerModStageAction.Add, "AANobbMI"), CancellationToken.None);
        Assert.Empty(staged.Mods);
        Assert.Equal("sodium.jar", Assert.Single(staged.Staged).FileName);
        // The staged generation is passed back, so the apply works on exactly the set that was
        // just staged.
        await coordinator.ApplyAsync(
            new ApplyServerModsPayload(profileId, ModApplyTiming.Now, staged.Generation), "Desktop", CancellationToken.None);
        // The apply completes in the background, so without this wait the file checks below could
        // run before deployment finishes.
        await coordinator.WaitForIdleAsync(profileId);

        // The same path as the adapter's ContentRelativePath, with the profile id filled in.
        var serverMods = paths.ResolveRootRelative($"Data/Servers/{profileId:D}/server/mods");
        Assert.Equal(jar, await File.ReadAllBytesAsync(Path.Combine(serverMods, "sodium.jar")));
        var applied = await coordinator.GetAsync(profileId, CancellationToken.None);
        Assert.Equal("sodium.jar", Assert.Single(applied.Mods).FileName);
        Assert.Null(applied.Staged);
        Assert.Empty(applied.ChangedFiles);
        // No start follows the apply, so the single history record is left NotChecked.
        var record = Assert.Single(applied.History);
        Assert.Equal(ModChangeOutcome.NotChecked, record.Outcome);
        // The apply created one restore point, and it holds the world backup taken before the
        // files were placed.
        Assert.True(Assert.Single(applied.RestorePoints).HasWorldBackup);
        // A stopped server is neither stopped again nor started: the world is backed up, then the files placed.
        Assert.Equal(["Back up world", "Deploy"], lifecycle.Calls);
    }

    [Fact]
    public async Task A_rollback_puts_back_the_mods_of_the_restore_point_and_its_world()
    {
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, [1, 2, 3]);
        var (coordinator, profileId, lifecycle, paths, activityStore) = Coordinator();
        await using var _ = activityStore;
        var staged = await coordinator.StageAsync(
            new StageServerModChangePayload(profileId, ServerModStageAction.Add, "AANobbMI"), CancellationToken.None);
        await coordinator.ApplyAsync(
            new ApplyServerModsPayload(profileId, ModApplyTiming.Now, staged.Generation), "Desktop", CancellationToken.None);
        await coordinator.WaitForIdleAsync(profileId);
        // The single restore point comes from the apply and holds the state from before the mod
        // was added: an empty mod set plus the world backup.
        var point = Assert.Single((await coordinator.GetAsync(profileId, CancellationToken.None)).RestorePoints);

        // RestoreWorld true makes the rollback restore the point's world backup as well as its mod
        // set.
        await coordinator.RollbackAsync(
            new RollbackServerModsPayload(profileId, point.Id, RestoreWorld: true, ModApplyTiming.Now), "Desktop", CancellationToken.None);
        await coordinator.WaitForIdleAsync(profileId);

        var rolledBack = await coordinator.GetAsync(profileId, CancellationToken.None);
        Assert.Empty(rolledBack.Mods);
        Assert.False(File.Exists(Path.Combine(paths.ResolveRootRelative($"Data/Servers/{profileId:D}/server/mods"), "sodium.jar")));
        Assert.Null(rolledBack.PendingApply);
        Assert.True(rolledBack.History[0].IsRollback);
        Assert.Equal(ModChangeOutcome.Applied, rolledBack.History[0].Outcome);
        // "world-1" is the id StoppedServer returned for the first backup, because its call list
        // held one entry then. The rollback takes no new backup before deploying again.
        Assert.Equal(["Back up world", "Deploy", "Restore world-1", "Deploy"], lifecycle.Calls);
        // A restore point id that does not exist is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.RollbackAsync(
            new RollbackServerModsPayload(profileId, "no-such-point", false, ModApplyTiming.Now), "Desktop", CancellationToken.None));
    }

    [Fact]
    public async Task The_client_pack_lists_the_players_mods_with_their_downloads_and_loader()
    {
        var jar = Encoding.UTF8.GetBytes("sodium mod bytes");
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, jar);
        var (coordinator, profileId, _, paths, activityStore) = Coordinator();
        await using var _ = activityStore;
        // No mod set has been written yet, so the pack cannot be built.
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.BuildClientPackAsync(profileId, CancellationToken.None));
        // The set is written straight to the profile's mod store with generation 3, so the pack's
        // versionId can be checked against a known value.
        var store = new ModServerStore(paths.ResolveRootRelative($"Data/Servers/{profileId:D}/Peldedex-Mods"));
        var api = new ModrinthApiClient(new HttpClient { BaseAddress = _modrinth.BaseAddress }, "Peldedex/test");
        var mods = await new ModSetPlanner(api, "1.21.1", "fabric", ".jar").AddAsync([], "AANobbMI", CancellationToken.None);
        await store.WriteSetAsync(new ModSetDocument { Mods = mods, Generation = 3 }, CancellationToken.None);

        var pack = await coordinator.BuildClientPackAsync(profileId, CancellationToken.None);

        Assert.EndsWith(" (players).mrpack", pack.FileName);
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(pack.Content));
        using var index = JsonDocument.Parse(zip.GetEntry("modrinth.index.json")!.Open());
        var root = index.RootElement;
        // The pack's versionId is the set's generation written as text.
        Assert.Equal("3", root.GetProperty("versionId").GetString());
        Assert.Equal("1.21.1", root.GetProperty("dependencies").GetProperty("minecraft").GetString());
        // The loader version comes from the adapter definition's LoaderVersion, not from the
        // catalogue's version record.
        Assert.Equal("0.16.5", root.GetProperty("dependencies").GetProperty("fabric-loader").GetString());
        var file = Assert.Single(root.GetProperty("files").EnumerateArray());
        Assert.Equal("mods/sodium.jar", file.GetProperty("path").GetString());
        // The sha1 is computed from the same bytes the loopback server serves and lists in its
        // version record.
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(jar)), file.GetProperty("hashes").GetProperty("sha1").GetString());
        // The download URL is the one listed in the version's file entry.
        Assert.Equal(_modrinth.BaseAddress + "files/AANobbMI", file.GetProperty("downloads")[0].GetString());
    }

    /// <summary>
    /// The profile resolver always returns the same resolved profile, and the profile list contains
    /// only that profile. The lifecycle and activity store are returned so tests can inspect the
    /// recorded calls and dispose the store.
    /// </summary>
    private (ServerModCoordinator Coordinator, Guid ProfileId, StoppedServer Lifecycle, PeldedexPaths Paths, PeldedexActivityStore Activity) Coordinator()
    {
        var paths = PeldedexPaths.Discover(_root, _root);
        var resolved = Minecraft();
        var lifecycle = new StoppedServer();
        var activityStore = new PeldedexActivityStore(paths);
        var coordinator = new ServerModCoordinator(
            (_, _) => Task.FromResult(resolved),
            _ => Task.FromResult<IReadOnlyList<Guid>>([resolved.Profile.Id]),
            lifecycle,
            new PeldedexActivityRecorder(activityStore),
            paths,
            new ModrinthApiClient(new HttpClient { BaseAddress = _modrinth.BaseAddress }, "Peldedex/test"),
            NullLogger<ServerModCoordinator>.Instance);
        return (coordinator, resolved.Profile.Id, lifecycle, paths, activityStore);
    }

    /// <summary>
    /// Takes the manifest from the codec tests and replaces its Mods section with a folder
    /// deployment, client-pack downloads and a catalogue source. It then compiles the manifest and
    /// materializes it with a default setup.
    /// </summary>
    private static ResolvedGameAdapterRuntimeProfile Minecraft()
    {
        // The converter has no naming policy and refuses integer values, so enum values in the
        // manifest JSON must appear as names.
        var manifest = GameAdapterPackageCodecTests.Manifest().Deserialize<GameAdapterPackageV2Manifest>(
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter(null, false) } })! with
        {
            Mods = new GameAdapterModsDefinition
            {
                ContentRelativePath = "Data/Servers/{profile-id}/server/mods",
                FileExtension = ".jar",
                ConfigRelativePaths = [],
                LoaderDisplayName = "Fabric",
                Deployment = GameAdapterModDeploymentKind.Folder,
                StartupTimeoutSeconds = 60,
                PlayerDownloads = GameAdapterModPlayerDownloads.ClientPack,
                Source = new GameAdapterModSourceDefinition
                {
                    Provider = GameAdapterModSourceProviderKind.Modrinth, GameVersion = "1.21.1", Loader = "fabric",
                    LoaderVersion = "0.16.5"
                }
            }
        };
        var package = GameAdapterPackageV2Compiler.Compile(GameAdapterProfileTests.Verified(manifest));
        return ResolvedGameAdapterRuntimeProfile.PackageV2(
            GameAdapterProfileV2Materializer.Materialize(package, new GameAdapterProfileSetupV2()), package);
    }

    /// <summary>A server that is stopped: changes run at once, and world backups are numbered.</summary>
    private sealed class StoppedServer : IServerModLifecycle
    {
        /// <summary>
        /// A log of calls in order. Tests compare it with the exact expected sequence.
        /// </summary>
        public List<string> Calls { get; } = [];

        public bool ShutdownRequested => false;

        public void SetStartAdmission(Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, Task>? admission)
        {
        }

        /// <summary>
        /// Always reports Stopped, so the coordinator has no running server to stop before
        /// deploying.
        /// </summary>
        public Task<ServerStatus> GetStatusAsync(Guid profileId, CancellationToken cancellationToken) =>
            Task.FromResult(new ServerStatus { ProfileId = profileId, State = ServerState.Stopped });

        public Task<ServerTelemetryResult> GetTelemetryAsync(Guid profileId, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("A stopped server has no telemetry.");

        /// <summary>
        /// Throws, so any attempt by the coordinator to start the server fails the test.
        /// </summary>
        public Task<ServerStatus> StartAsync(Guid profileId, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("The test never starts the server.");

        public Task StopAsync(Guid profileId, CancellationToken cancellationToken)
        {
            Calls.Add("Stop");
            return Task.CompletedTask;
        }

        public Task<string> CreateWorldBackupAsync(Guid profileId, CancellationToken cancellationToken)
        {
            Calls.Add("Back up world");
            // The backup id counts every recorded call so far, so a backup taken as the first call
            // is "world-1".
            return Task.FromResult("world-" + Calls.Count);
        }

        public Task RestoreWorldBackupAsync(Guid profileId, string backupId, CancellationToken cancellationToken)
        {
            Calls.Add("Restore " + backupId);
            return Task.CompletedTask;
        }

        public async Task<T> ExecuteWhileStoppedAsync<T>(
            Guid profileId, Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
        {
            // Records the deploy and runs the operation at once, since the server is already
            // stopped.
            Calls.Add("Deploy");
            return await operation(cancellationToken);
        }
    }

    [Fact]
    public async Task A_stray_file_in_the_mods_folder_stops_the_apply()
    {
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, [1, 2, 3]);
        var api = new ModrinthApiClient(new HttpClient { BaseAddress = _modrinth.BaseAddress }, "Peldedex/test");
        var staged = await new ModSetPlanner(api, "1.21.1", "fabric", ".jar").AddAsync([], "AANobbMI", CancellationToken.None);
        // The mods folder sits directly under the root, outside any profile folder, because this
        // test calls ModFolder without a coordinator.
        var serverMods = Directory.CreateDirectory(Path.Combine(_root, "server", "mods")).FullName;
        // A file that is not part of the staged set is placed in the mods folder before deploying.
        await File.WriteAllTextAsync(Path.Combine(serverMods, "hand-copied.jar"), "x");

        // Deploying throws and reports the unknown file names in Files.
        var refused = await Assert.ThrowsAsync<ModFolderUnknownFilesException>(() => ModFolder.DeployAsync(
            serverMods, ".jar", [], staged, new ModContentStore(Path.Combine(_root, "content")), CancellationToken.None));

        Assert.Equal(["hand-copied.jar"], refused.Files);
        // The refusal comes before the staged jar is written, so the folder holds only the stray
        // file.
        Assert.False(File.Exists(Path.Combine(serverMods, "sodium.jar")));
    }

    [Fact]
    public async Task Planning_adds_required_dependencies_and_refuses_client_only_mods()
    {
        // The dependency is Required on the server side, the requested mod is Optional, and the
        // third project is Unsupported, which the planner refuses.
        _modrinth.Add("P7dR8mSH", "fabric-api", ModSideRequirement.Required, [4, 5]);
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, [1, 2, 3], requires: "P7dR8mSH");
        _modrinth.Add("YL57xq9U", "iris", ModSideRequirement.Unsupported, [6]);
        var api = new ModrinthApiClient(new HttpClient { BaseAddress = _modrinth.BaseAddress }, "Peldedex/test");
        var planner = new ModSetPlanner(api, "1.21.1", "fabric", ".jar");

        var planned = await planner.AddAsync([], "AANobbMI", CancellationToken.None);

        // The requested mod comes first, and its required dependency is appended after it and
        // marked AddedAsDependency.
        Assert.Equal(["AANobbMI", "P7dR8mSH"], planned.Select(mod => mod.ProjectId));
        Assert.False(planned[0].AddedAsDependency);
        Assert.True(planned[1].AddedAsDependency);
        // Adding a mod whose server side is Unsupported is refused, and so is adding a project
        // that is already in the list.
        await Assert.ThrowsAsync<ModPlanningException>(() => planner.AddAsync(planned, "YL57xq9U", CancellationToken.None));
        await Assert.ThrowsAsync<ModPlanningException>(() => planner.AddAsync(planned, "AANobbMI", CancellationToken.None));

        // A required mod already in the list but switched off is switched back on.
        var replanned = await planner.AddAsync([planned[1] with { Enabled = false }], "AANobbMI", CancellationToken.None);
        // The existing entry keeps its place at the front and the requested mod follows it.
        Assert.Equal(["P7dR8mSH", "AANobbMI"], replanned.Select(mod => mod.ProjectId));
        Assert.All(replanned, mod => Assert.True(mod.Enabled));
    }

    /// <summary>The few Modrinth v2 calls the planner and download make, served on 127.0.0.1.</summary>
    internal sealed class ModrinthStandIn : IDisposable
    {
        /// <summary>
        /// Serves requests on loopback and routes each one through AnswerAsync.
        /// </summary>
        private readonly LoopbackHttpStandIn _http;
        /// <summary>
        /// The registered projects, keyed by id: slug, server-side requirement, file bytes and an
        /// optional required dependency.
        /// </summary>
        private readonly Dictionary<string, (string Slug, ModSideRequirement Server, byte[] File, string? Requires)> _projects = new();

        public ModrinthStandIn() => _http = new LoopbackHttpStandIn(AnswerAsync);

        public Uri BaseAddress => _http.BaseAddress;

        public void Add(string id, string slug, ModSideRequirement server, byte[] file, string? requires = null) =>
            _projects[id] = (slug, server, file, requires);

        public void Dispose() => _http.Dispose();

        private async Task AnswerAsync(HttpListenerContext context)
        {
            // Splitting on '/' with empty entries removed turns the path into the segments that
            // the list patterns below match.
            var path = context.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            byte[] body = path switch
            {
                ["v2", "projects"] => Json("[" + string.Join(",", Ids(context.Request.QueryString["ids"]!)
                    .Where(_projects.ContainsKey).Select(Project)) + "]"),
                ["v2", "project", var id, "version"] => Json("[" + Version(id) + "]"),
                ["v2", "version", var version] => Json(Version(Reverse(version))),
                ["v2", "version_files"] => Json(VersionFiles(context.Request.InputStream)),
                ["files", var id] => _projects[id].File,
                _ => [],
            };
            // An empty body becomes a 404. The fallback route always gives an empty body.
            context.Response.StatusCode = body.Length == 0 ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }

        // The hash lookup: each asked SHA-512 that a project's file has, keyed to that file's version.
        private string VersionFiles(Stream request)
        {
            // The request body must be a JSON object with a "hashes" array of strings.
            var hashes = System.Text.Json.JsonDocument.Parse(request).RootElement.GetProperty("hashes")
                .EnumerateArray().Select(hash => hash.GetString()!).ToHashSet();
            // Builds a JSON object that maps each matched hash to the full version record of its
            // project.
            return "{" + string.Join(",", _projects.Keys
                .Select(id => (id, Hash: Convert.ToHexStringLower(SHA512.HashData(_projects[id].File))))
                .Where(pair => hashes.Contains(pair.Hash))
                .Select(pair => $"\"{pair.Hash}\":{Version(pair.id)}")) + "}";
        }

        /// <summary>
        /// The ids query parameter holds a JSON array of strings.
        /// </summary>
        private static IEnumerable<string> Ids(string json) => System.Text.Json.JsonSerializer.Deserialize<string[]>(json)!;

        // A version id is the project id backwards: eight letters and digits, as Modrinth's are.
        private static string Reverse(string id) => new(id.Reverse().ToArray());

        private static byte[] Json(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// The client side is always reported as required. Only the server side varies, taken as
        /// the lowercased enum name, so Optional becomes "optional".
        /// </summary>
        private string Project(string id) =>
            $$"""{"id":"{{id}}","slug":"{{_projects[id].Slug}}","title":"{{_projects[id].Slug}}","description":"","client_side":"required","server_side":"{{_projects[id].Server.ToString().ToLowerInvariant()}}"}""";

        private string Version(string id)
        {
            var project = _projects[id];
            // A dependency, if there is one, names only the project and has a null version_id.
            var dependencies = project.Requires is null ? "" : $$"""{"project_id":"{{project.Requires}}","version_id":null,"dependency_type":"required"}""";
            // Each project has a single version 1.0.0 for the one game version and loader. It has
            // one primary file whose URL, name, size and hashes come from the registered project.
            return $$"""
                {"id":"{{Reverse(id)}}","project_id":"{{id}}","version_number":"1.0.0","version_type":"release","date_published":"2025-01-01T00:00:00Z",
                 "game_versions":["1.21.1"],"loaders":["fabric"],
                 "files":[{"url":"{{BaseAddress}}files/{{id}}","filename":"{{project.Slug}}.jar","hashes":{"sha512":"{{Convert.ToHexStringLower(SHA512.HashData(project.File))}}","sha1":"{{Convert.ToHexStringLower(SHA1.HashData(project.File))}}"},"size":{{project.File.Length}},"primary":true}],
                 "dependencies":[{{dependencies}}]}
                """;
        }
    }
}
