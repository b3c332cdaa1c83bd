using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Activity;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Ipc;
using Peldedex.Core.Localization;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.PeldedexSettings;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// SV24 through the pipe. The Service keeps the restore phrase with DPAPI (Windows only), so here
/// making a phrase is refused; a backup made by another installation is opened and restored.
/// </summary>
public sealed class SettingsBackupJobTests : IDisposable
{
    private readonly string _other = Directory.CreateTempSubdirectory("peldedex-other-pc-").FullName;

    public void Dispose() => Directory.Delete(_other, recursive: true);

    /// <summary>A backup file and its phrase, written by the coordinator of another installation.</summary>
    private async Task<(string FileText, string Phrase)> BackupFromAnotherPcAsync()
    {
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _other);
        paths.EnsureDirectories();
        var coordinator = new PeldedexSettingsBackupCoordinator(paths,
            new RestorePhraseStore(paths, new PlainProtector()) { IterationsForNewPhrase = 100_000 },
            [new PreferencesSettingsGroup(paths)], new ServerProfileStore(paths), () => null, TimeProvider.System,
            NullLogger<PeldedexSettingsBackupCoordinator>.Instance);
        await UiLanguageSetting.WriteAsync(paths, UiLanguageSetting.Spanish, CancellationToken.None);
        var phrase = await coordinator.CreatePhraseAsync(CancellationToken.None);
        await coordinator.ConfirmPhraseAsync(phrase, CancellationToken.None);
        await coordinator.BackUpNowAsync(null, CancellationToken.None);
        return (await File.ReadAllTextAsync(Directory.GetFiles(paths.PeldedexSettingsBackupsDirectory).First()), phrase);
    }

    [Fact]
    public async Task ABackupIsInspectedAndRestoredThroughThePipe()
    {
        var (text, phrase) = await BackupFromAnotherPcAsync();
        using var service = new ServiceUnderTest();
        var source = new PeldedexSettingsSource(FileText: text);

        var inspected = await service.CallAsync<InspectPeldedexSettingsBackupResult>(
            PipeOperation.InspectPeldedexSettingsBackup, new InspectPeldedexSettingsBackupPayload(source, phrase));
        Assert.True(inspected.PhraseOpens);
        Assert.Contains(inspected.Groups, group => group.Id == PeldedexSettingsGroups.Preferences);

        var restored = await service.CallAsync<RestorePeldedexSettingsResult>(PipeOperation.RestorePeldedexSettingsBackup,
            new RestorePeldedexSettingsPayload(source, phrase, [PeldedexSettingsGroups.Preferences]));

        Assert.Equal(PeldedexSettingsGroupOutcome.Restored, Assert.Single(restored.Groups).Outcome);
        Assert.Equal(UiLanguageSetting.Spanish, UiLanguageSetting.Read(service.Paths));
        var activity = await service.CallAsync<PeldedexActivityReportResult>(PipeOperation.GetPeldedexActivity);
        Assert.Contains(activity.Activities, row => row.Title == "Restore Peldedex settings" && row.Status == PeldedexActivityStatus.Completed);
    }

    [Fact]
    public async Task WithoutAConfirmedPhraseNothingIsSwitchedOnOrBackedUp()
    {
        using var service = new ServiceUnderTest();

        // The phrase is kept with DPAPI, which is Windows only: here making one is refused.
        var create = await service.SendAsync(PipeOperation.CreatePeldedexSettingsBackupPhrase);
        Assert.False(create.Success);
        var enable = await service.SendAsync(PipeOperation.SetPeldedexSettingsBackupEnabled, new SetPeldedexSettingsBackupPayload(true));
        Assert.Equal("Write down the restore phrase and type it back first.", enable.Error!.Message);
        Assert.False((await service.SendAsync(PipeOperation.BackUpPeldedexSettingsNow)).Success);

        var status = await service.CallAsync<PeldedexSettingsBackupStatus>(PipeOperation.GetPeldedexSettingsBackupStatus);
        Assert.Equal((RestorePhraseStatus.None, false), (status.Phrase, status.Enabled));
        Assert.Empty(status.Backups);
    }

    private sealed class PlainProtector : Peldedex.Service.IRemotePortalSecretProtector
    {
        public string Protect(string plaintext, string purpose) => purpose + ":" + plaintext;
        public string Unprotect(string ciphertext, string purpose) => ciphertext[(purpose.Length + 1)..];
    }
}
