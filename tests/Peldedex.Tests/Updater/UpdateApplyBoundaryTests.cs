/*
 * Checks that the updater's apply and rollback entry points refuse bad input without disturbing a
 * live portable install. The constructor builds a fresh temporary root with a marker file, a live
 * Desktop executable and the Service's real settings, and each test works only inside it.
 * StageRequest signs a manifest for a two-dollar-free package with a throwaway P-256 key and
 * writes a request under Updates/Staging, so a refusal can only come from the key, the path or the
 * rollback folder. The tests then check file contents and the Updates/Apply and Logs folders to
 * prove what was, or was not, moved.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Edition;
using Peldedex.Core.Serialization;
using Peldedex.Core.Updates;
using Peldedex.Updater;

namespace Peldedex.Tests.Updater;

public sealed class UpdateApplyBoundaryTests : IDisposable
{
    private const string Marker = "Peldedex portable root marker.";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own root named by a fresh
    /// GUID, and Dispose removes it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "peldedex-updater-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Lays out the minimum the boundary inspects: the root marker, a Desktop whose text "live
    /// desktop" later shows whether it was replaced, and the Service settings holding the update
    /// endpoints.
    /// </summary>
    public UpdateApplyBoundaryTests()
    {
        Write(".peldedex-root", Marker);
        Write("App/Desktop/Peldedex.Desktop.exe", "live desktop");
        // The Service's shipped settings file, copied here with the Service's build output.
        Write("App/Service/appsettings.json", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
    }

    [Fact]
    public async Task RequestSignedByNoOfficialKeyIsRefusedAndNothingMoves()
    {
        // A key created here is not any official publisher key, so a signature made with it must
        // fail under the native trust.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var requestPath = StageRequest(key, DateTimeOffset.UtcNow, out var manifest, out var endpoint);

        // The same manifest verifies under a trust holding its own key: only the publisher stops it.
        var verified = PeldedexUpdateManifestCodec.VerifyAndParse(
            PeldedexUpdateManifestCodec.WriteCanonicalManifest(manifest), new KeyTrust(key), endpoint);
        Assert.Equal(new Version(2, 0, 0), verified.Version);
        // Only the trust differs from the call above, so this exception comes from the publisher
        // check alone.
        var refusal = Assert.Throws<InvalidDataException>(() => PeldedexUpdateManifestCodec.VerifyAndParse(
            PeldedexUpdateManifestCodec.WriteCanonicalManifest(manifest), PeldedexNativeUpdateManifestTrust.Instance, endpoint));
        Assert.Equal("The update publisher identity or hash is invalid.", refusal.Message);
        // The endpoints are read from the Service's settings, so the boundary gets as far as the signature.
        Assert.True(OfficialEndpointOptionsLoader.TryLoadForServiceApplication(Full("App/Service"), out _));

        // The request sits under Updates/Staging and is freshly created, so the refusal here rests
        // on the signature.
        var inspection = await PeldedexUpdateApplyBoundary.InspectAsync(requestPath, TimeProvider.System, CancellationToken.None, root);
        Assert.False(inspection.CanApply);

        var applied = await PeldedexUpdateApplyBoundary.ApplyAsync(requestPath, TimeProvider.System, CancellationToken.None, root);
        Assert.False(applied.Succeeded);
        Assert.Equal("live desktop", File.ReadAllText(Full("App/Desktop/Peldedex.Desktop.exe")));
        // No Updates/Apply or Logs folder appears, so the refusal comes before any file is moved
        // or any log is written.
        Assert.False(Directory.Exists(Full("Updates/Apply")));
        Assert.False(Directory.Exists(Full("Logs")));
    }

    [Fact]
    public async Task RequestOutsideStagingIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var staged = StageRequest(key, DateTimeOffset.UtcNow, out _, out _);
        // Updates/request.json is outside Updates/Staging; the copy keeps the same signed content,
        // so only its location is wrong.
        var elsewhere = Full("Updates/request.json");
        File.Copy(staged, elsewhere);

        var inspection = await PeldedexUpdateApplyBoundary.InspectAsync(elsewhere, TimeProvider.System, CancellationToken.None, root);

        Assert.False(inspection.CanApply);
    }

    [Fact]
    public async Task RollbackOutsideTheRollbackFolderIsRefused()
    {
        // Updates/Other holds a plausible old Desktop but is not under Updates/Rollback, which the
        // boundary requires.
        Write("Updates/Other/App/Desktop/Peldedex.Desktop.exe", "old desktop");

        var result = await PeldedexUpdateApplyBoundary.RollbackAsync(Full("Updates/Other"), TimeProvider.System, CancellationToken.None, root);

        Assert.False(result.Succeeded);
        Assert.Equal("live desktop", File.ReadAllText(Full("App/Desktop/Peldedex.Desktop.exe")));
    }

    [Fact]
    public async Task RollbackWhoseDesktopDoesNotStartPutsEveryFileBack()
    {
        Write("Docs/readme.txt", "live docs");
        Write("Tools/tool.txt", "live tools");
        Write("notes.txt", "live notes");
        // A GUID-named folder under Updates/Rollback is accepted as a rollback source, so this
        // test gets past the location check.
        var retained = "Updates/Rollback/" + Guid.NewGuid().ToString("N");
        Write(retained + "/App/Desktop/Peldedex.Desktop.exe", "old desktop");
        Write(retained + "/Docs/readme.txt", "old docs");
        Write(retained + "/Tools/tool.txt", "old tools");
        // Files that live directly in the root are kept under RootFiles, so this old notes.txt
        // stands for the root's notes.txt.
        Write(retained + "/RootFiles/notes.txt", "old notes");

        // The restored files move in, the Desktop is started, and a Desktop that does not start
        // here sends every move back.
        var result = await PeldedexUpdateApplyBoundary.RollbackAsync(Full(retained), TimeProvider.System, CancellationToken.None, root);

        Assert.False(result.Succeeded);
        Assert.Equal("live desktop", File.ReadAllText(Full("App/Desktop/Peldedex.Desktop.exe")));
        Assert.Equal("live docs", File.ReadAllText(Full("Docs/readme.txt")));
        Assert.Equal("live notes", File.ReadAllText(Full("notes.txt")));
        // The old files are back in the rollback folder, showing the moves were undone rather than
        // copied.
        Assert.Equal("old desktop", File.ReadAllText(Full(retained + "/App/Desktop/Peldedex.Desktop.exe")));
        Assert.Equal("old notes", File.ReadAllText(Full(retained + "/RootFiles/notes.txt")));
        var log = File.ReadAllText(Full("Logs/Peldedex.Updater.log"));
        Assert.Contains("rollback files restored", log);
        Assert.Contains("Rollback failed", log);
    }

    /// <summary>
    /// Returns the path of request.json and hands back the signed manifest and endpoint so a test
    /// can verify them directly.
    /// </summary>
    private string StageRequest(ECDsa key, DateTimeOffset createdAt, out PeldedexUpdateManifest manifest, out PeldedexUpdateEndpoint endpoint)
    {
        endpoint = PeldedexUpdateEndpoint.ForBuild(
            OfficialEndpointOptions.DefaultPeldedexUpdateManifestUri,
            OfficialEndpointOptions.DefaultPeldedexUpdatePackageBaseUri,
            PeldedexBuild.LicenceRequired);
        var package = Write("Updates/Staging/Peldedex-2.0.0.zip", "package bytes");
        // The package URI is the endpoint's package base plus the file name, and both hashes are
        // lowercase SHA-256 hex: one of the package bytes, one of the key's SubjectPublicKeyInfo,
        // which KeyTrust computes the same way.
        var unsigned = new PeldedexUpdateManifest(
            1,
            "2.0.0",
            endpoint.PackageBaseUri.AbsoluteUri + "Peldedex-2.0.0.zip",
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package))),
            string.Empty,
            Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo())));
        // The signature covers the canonical unsigned identity in DER form, the same format
        // KeyTrust verifies.
        var signature = key.SignData(
            PeldedexUpdateManifestCodec.CreateSignatureInput(PeldedexUpdateManifestCodec.WriteCanonicalUnsignedIdentity(unsigned)),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        // The record is copied with the Base64 signature added, leaving the signed fields
        // untouched.
        manifest = unsigned with { Signature = Convert.ToBase64String(signature) };
        var request = new PeldedexUpdateApplyRequest(
            3, Guid.NewGuid(), createdAt, manifest, package,
            endpoint.ManifestUri.AbsoluteUri, endpoint.PackageBaseUri.AbsoluteUri, "0.0.0", new FileInfo(package).Length);
        return Write("Updates/Staging/request.json", JsonSerializer.Serialize(request, PeldedexJson.Options));
    }

    /// <summary>
    /// Tests write paths with forward slashes; they are turned into the platform separator under
    /// the root.
    /// </summary>
    private string Full(string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Creates any missing parent folders, writes the text, and returns the full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Full(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // Only an IOException during cleanup is ignored, so a leftover folder does not fail a test
        // that passed.
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// A trust that accepts only the given key, with its id derived like the manifest's key id in
    /// StageRequest.
    /// </summary>
    private sealed class KeyTrust(ECDsa key) : IPeldedexUpdateManifestTrust
    {
        public string PublisherKeyId { get; } = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));

        public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature)
            => key.VerifyData(content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
