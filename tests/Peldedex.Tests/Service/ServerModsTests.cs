using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Mods;
using Peldedex.Service.Mods;
using Xunit;

namespace Peldedex.Tests.Service;

public sealed class ServerModsTests : IDisposable
{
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
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, jar);
        var api = new ModrinthApiClient(new HttpClient { BaseAddress = _modrinth.BaseAddress }, "Peldedex/test");
        var planner = new ModSetPlanner(api, "1.21.1", "fabric", ".jar");
        var store = new ModServerStore(Path.Combine(_root, "Peldedex-Mods"));
        var content = new ModContentStore(Path.Combine(_root, "content"));
        var serverMods = Path.Combine(_root, "server", "mods");

        var set = await store.ReadSetAsync(CancellationToken.None);
        var staged = await planner.AddAsync(set.Mods, "AANobbMI", CancellationToken.None);
        var version = await api.GetVersionAsync(staged[0].VersionId, CancellationToken.None);
        await using (var download = await api.OpenDownloadAsync(version.Files[0], CancellationToken.None))
        {
            await content.AddAsync(download, staged[0].Sha512, staged[0].Size, CancellationToken.None);
        }
        await store.WriteSetAsync(set with { Staged = staged }, CancellationToken.None);

        set = await store.ReadSetAsync(CancellationToken.None);
        Assert.Empty(set.Mods);
        await ModFolder.DeployAsync(serverMods, ".jar", [], set.Staged!, content, CancellationToken.None);
        await store.WriteSetAsync(set with { Mods = set.Staged!, Staged = null }, CancellationToken.None);

        Assert.Equal(jar, await File.ReadAllBytesAsync(Path.Combine(serverMods, "sodium.jar")));
        var applied = await store.ReadSetAsync(CancellationToken.None);
        Assert.Equal("sodium.jar", Assert.Single(applied.Mods).FileName);
        Assert.True((await ModFolder.InspectAsync(serverMods, ".jar", applied.Mods, CancellationToken.None)).IsClean);
    }

    [Fact]
    public async Task A_stray_file_in_the_mods_folder_stops_the_apply()
    {
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, [1, 2, 3]);
        var api = new ModrinthApiClient(new HttpClient { BaseAddress = _modrinth.BaseAddress }, "Peldedex/test");
        var staged = await new ModSetPlanner(api, "1.21.1", "fabric", ".jar").AddAsync([], "AANobbMI", CancellationToken.None);
        var serverMods = Directory.CreateDirectory(Path.Combine(_root, "server", "mods")).FullName;
        await File.WriteAllTextAsync(Path.Combine(serverMods, "hand-copied.jar"), "x");

        var refused = await Assert.ThrowsAsync<ModFolderUnknownFilesException>(() => ModFolder.DeployAsync(
            serverMods, ".jar", [], staged, new ModContentStore(Path.Combine(_root, "content")), CancellationToken.None));

        Assert.Equal(["hand-copied.jar"], refused.Files);
        Assert.False(File.Exists(Path.Combine(serverMods, "sodium.jar")));
    }

    [Fact]
    public async Task Planning_adds_required_dependencies_and_refuses_client_only_mods()
    {
        _modrinth.Add("P7dR8mSH", "fabric-api", ModSideRequirement.Required, [4, 5]);
        _modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, [1, 2, 3], requires: "P7dR8mSH");
        _modrinth.Add("YL57xq9U", "iris", ModSideRequirement.Unsupported, [6]);
        var api = new ModrinthApiClient(new HttpClient { BaseAddress = _modrinth.BaseAddress }, "Peldedex/test");
        var planner = new ModSetPlanner(api, "1.21.1", "fabric", ".jar");

        var planned = await planner.AddAsync([], "AANobbMI", CancellationToken.None);

        Assert.Equal(["AANobbMI", "P7dR8mSH"], planned.Select(mod => mod.ProjectId));
        Assert.False(planned[0].AddedAsDependency);
        Assert.True(planned[1].AddedAsDependency);
        await Assert.ThrowsAsync<ModPlanningException>(() => planner.AddAsync(planned, "YL57xq9U", CancellationToken.None));
        await Assert.ThrowsAsync<ModPlanningException>(() => planner.AddAsync(planned, "AANobbMI", CancellationToken.None));
    }

    /// <summary>The few Modrinth v2 calls the planner and download make, served on 127.0.0.1.</summary>
    private sealed class ModrinthStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, (string Slug, ModSideRequirement Server, byte[] File, string? Requires)> _projects = new();

        public ModrinthStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(BaseAddress.ToString());
            _listener.Start();
            _ = ServeAsync();
        }

        public Uri BaseAddress { get; }

        public void Add(string id, string slug, ModSideRequirement server, byte[] file, string? requires = null) =>
            _projects[id] = (slug, server, file, requires);

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var path = context.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                byte[] body = path switch
                {
                    ["v2", "projects"] => Json("[" + string.Join(",", Ids(context.Request.QueryString["ids"]!)
                        .Where(_projects.ContainsKey).Select(Project)) + "]"),
                    ["v2", "project", var id, "version"] => Json("[" + Version(id) + "]"),
                    ["v2", "version", var version] => Json(Version(Reverse(version))),
                    ["files", var id] => _projects[id].File,
                    _ => [],
                };
                context.Response.StatusCode = body.Length == 0 ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private static IEnumerable<string> Ids(string json) => System.Text.Json.JsonSerializer.Deserialize<string[]>(json)!;

        // A version id is the project id backwards: eight letters and digits, as Modrinth's are.
        private static string Reverse(string id) => new(id.Reverse().ToArray());

        private static byte[] Json(string text) => Encoding.UTF8.GetBytes(text);

        private string Project(string id) =>
            $$"""{"id":"{{id}}","slug":"{{_projects[id].Slug}}","title":"{{_projects[id].Slug}}","description":"","client_side":"required","server_side":"{{_projects[id].Server.ToString().ToLowerInvariant()}}"}""";

        private string Version(string id)
        {
            var project = _projects[id];
            var dependencies = project.Requires is null ? "" : $$"""{"project_id":"{{project.Requires}}","version_id":null,"dependency_type":"required"}""";
            return $$"""
                {"id":"{{Reverse(id)}}","project_id":"{{id}}","version_number":"1.0.0","version_type":"release","date_published":"2025-01-01T00:00:00Z",
                 "game_versions":["1.21.1"],"loaders":["fabric"],
                 "files":[{"url":"{{BaseAddress}}files/{{id}}","filename":"{{project.Slug}}.jar","hashes":{"sha512":"{{Convert.ToHexStringLower(SHA512.HashData(project.File))}}"},"size":{{project.File.Length}},"primary":true}],
                 "dependencies":[{{dependencies}}]}
                """;
        }
    }
}
