/*
 * Checks the restore-phrase lifecycle of PeldedexSettingsBackupCoordinator. A phrase must be
 * created and typed back correctly before backups can be enabled; after that, a backup file from
 * one home can be restored into a different home. Coordinator builds an independent coordinator in
 * a named subfolder of a unique temporary root, with only the preferences group registered. The
 * source and target therefore share nothing but the backup text and the phrase.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Localization;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.PeldedexSettings;

namespace Peldedex.Tests.Service;

public class PeldedexSettingsBackupTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "peldedex-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private PeldedexSettingsBackupCoordinator Coordinator(string home, out PeldedexPaths paths)
    {
        paths = PeldedexPaths.Discover(AppContext.BaseDirectory, Path.Combine(_root, home));
        paths.EnsureDirectories();
        // New phrases are derived with 100,000 iterations, and the store protects its secret with
        // the Windows current-user protector.
        var phrase = new RestorePhraseStore(paths, new Peldedex.Service.WindowsCurrentUserRemotePortalSecretProtector()) { IterationsForNewPhrase = 100_000 };
        return new PeldedexSettingsBackupCoordinator(paths, phrase, [new PreferencesSettingsGroup(paths)],
            new ServerProfileStore(paths), () => null, TimeProvider.System, NullLogger<PeldedexSettingsBackupCoordinator>.Instance);
    }

    [Fact]
    public async Task ConfirmedPhraseBacksUpAndRestoresIntoAnotherFolder()
    {
        var source = Coordinator("source", out var sourcePaths);
        await UiLanguageSetting.WriteAsync(sourcePaths, UiLanguageSetting.Spanish, CancellationToken.None);

        // Enabling before any phrase exists throws, whereas a wrong confirmation further down only
        // reports a Problem and does not throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => source.SetEnabledAsync(true, CancellationToken.None));
        var phrase = await source.CreatePhraseAsync(CancellationToken.None);
        Assert.Equal(RestorePhraseStatus.WaitingForConfirmation, (await source.GetStatusAsync(CancellationToken.None)).Phrase);
        Assert.NotNull((await source.ConfirmPhraseAsync("wrong words typed here", CancellationToken.None)).Problem);

        var confirmed = await source.ConfirmPhraseAsync(phrase, CancellationToken.None);
        Assert.Null(confirmed.Problem);
        Assert.True(confirmed.Status.Enabled);
        var status = await source.BackUpNowAsync(null, CancellationToken.None);
        // The status lists two backups after this single explicit call, and the first file found
        // in the backups folder is the one the restore reads.
        Assert.Equal(2, status.Backups.Count);

        var target = Coordinator("target", out var targetPaths);
        var text = await File.ReadAllTextAsync(Directory.GetFiles(sourcePaths.PeldedexSettingsBackupsDirectory).First());
        var restored = await target.RestoreAsync(new RestorePeldedexSettingsPayload(
            new PeldedexSettingsSource(FileText: text), phrase, [PeldedexSettingsGroups.Preferences, PeldedexSettingsGroups.Email]),
            null, CancellationToken.None);

        // Outcomes come back in the order the groups were requested: preferences are restored,
        // while the email group, never registered with the source, is reported NotInBackup.
        Assert.Equal([PeldedexSettingsGroupOutcome.Restored, PeldedexSettingsGroupOutcome.NotInBackup], restored.Groups.Select(g => g.Outcome));
        Assert.Equal(UiLanguageSetting.Spanish, UiLanguageSetting.Read(targetPaths));
    }
}
