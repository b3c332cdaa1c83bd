/*
 * Checks how the package strip and its toast summarise a signed package catalog. Describe gives
 * status, tone and detail; ToastFor gives a message and tone; AppliedCount gives the short count
 * suffix. Catalogs come from two helpers and are varied with record with-expressions, so each test
 * changes only the fields it is about.
 */
using Peldedex.Core.Packages;
using Peldedex.Desktop;

namespace Peldedex.Tests.Desktop;

public class PackageStripPresentationTests
{
    /// <summary>
    /// Every text field is empty and the versions are fixed. Only the id, also used as the display
    /// name, and whether a download is still required vary.
    /// </summary>
    private static GamePackageCatalogItem Package(string id, bool downloadRequired = false) => new()
    {
        PackageId = id, DisplayName = id, Description = "", PackageVersion = "1.0.0", MinimumPeldedexVersion = "1.0.0",
        PackageUpdateProvider = "", PackageManifestUri = "", ProviderDisplayName = "", InstallationRelativePath = "",
        ConnectionSummary = "", Capabilities = new(), PackageDownloadRequired = downloadRequired
    };

    /// <summary>
    /// Catalogs are always marked verified here. A test needing an unverified one flips IsVerified
    /// with a with-expression.
    /// </summary>
    private static GamePackageCatalogResult Catalog(
        GamePackageRepositoryCheckState state, string message = "", params GamePackageCatalogItem[] packages) => new()
    {
        Packages = packages, IsVerified = true, StatusMessage = "", RepositoryCheckState = state, RepositoryStatusMessage = message
    };

    [Fact]
    public void A_refused_game_is_reported_before_all_up_to_date_in_strip_and_toast()
    {
        // The repository is up to date, yet a refusal is present, and the refusal must decide both
        // the strip and the toast.
        var catalog = Catalog(GamePackageRepositoryCheckState.UpToDate, "", Package("valheim")) with
        {
            PackageRefusals = [new("icarus", "Icarus", "The signature did not verify.")]
        };

        var strip = PackageStripPresentation.Describe(catalog);
        var toast = PackageStripPresentation.ToastFor(catalog, installed: true);

        // The status uses the refused package's display name, and the detail carries its reason.
        Assert.Equal(("Icarus was not updated", PackageStripTone.Warning, "The signature did not verify."), (strip.Status, strip.Tone, strip.Detail));
        Assert.Equal(("The signature did not verify.", PackageStripTone.Warning), (toast.Message, toast.Tone));
    }

    [Fact]
    public void Applied_count_leaves_out_gallery_packages_still_to_download_and_unverified_catalogs_apply_none()
    {
        var catalog = Catalog(GamePackageRepositoryCheckState.UpToDate, "", Package("a"), Package("b"), Package("c", downloadRequired: true));

        // Three packages with one still needing a download: 3 - 1 = 2 applied and 1 more to choose
        // from.
        Assert.Equal("· 2 applied, 1 more to choose from", PackageStripPresentation.AppliedCount(catalog));
        // An unverified catalog applies nothing, whatever its package list holds.
        Assert.Equal("· none applied", PackageStripPresentation.AppliedCount(catalog with { IsVerified = false }));
    }

    [Fact]
    public void Up_to_date_without_a_game_list_keeps_the_reason_as_a_warning()
    {
        // An up-to-date state that carries a repository message is not plain success; the message
        // becomes a warning detail.
        var strip = PackageStripPresentation.Describe(Catalog(GamePackageRepositoryCheckState.UpToDate, "There is no game list for this PC.", Package("a")));

        Assert.Equal((PackageStripTone.Warning, "There is no game list for this PC."), (strip.Tone, strip.Detail));
    }

    [Fact]
    public void A_failed_check_is_bad_and_an_unchecked_result_toasts_as_a_warning()
    {
        Assert.Equal(PackageStripTone.Bad, PackageStripPresentation.Describe(Catalog(GamePackageRepositoryCheckState.Failed, "offline")).Tone);
        // NotChecked has a fixed toast text and warns rather than reporting a failure.
        Assert.Equal(
            ("The signed package repository was not checked.", PackageStripTone.Warning),
            (PackageStripPresentation.ToastFor(Catalog(GamePackageRepositoryCheckState.NotChecked), false) is var t ? (t.Message, t.Tone) : default));
    }
}
