/*
 * Tests settings backups both through the pipe and through a PeldedexSettingsBackupCoordinator
 * built directly over a separate temporary root. OnAnotherPc builds that coordinator with a
 * restore phrase store, the preferences group and a server profile store under the root.
 * BackupFromAnotherPcAsync uses it to write a Spanish language setting, create and confirm a
 * phrase and back up, then returns the file text with its phrase. The pipe tests hand that text to
 * inspect and restore on a fresh service, and check that backups stay off until a phrase is
 * confirmed. The last test drives the coordinator with a SteppedClock to check skipping and the
 * kept count.
 */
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
/// Settings backups through the pipe. The Service keeps the restore phrase protected for the current user; a
/// backup made by another installation is opened and restored.
/// </summary>
public sealed class SettingsBackupJobTests : IDisposable
{
    /// <summary>
    /// The temporary folder is created once per test instance, and Dispose deletes it with
    /// everything inside.
    /// </summary>
    private readonly string _other = Directory.CreateTempSubdirectory("peldedex-other-pc-").FullName;

    public void Dispose() => Directory.Delete(_other, recursive: true);

    private PeldedexSettingsBackupCoordinator OnAnotherPc(TimeProvider time, out PeldedexPaths paths)
    {
        // Paths are discovered with the temporary folder as the second argument, and
        // EnsureDirectories creates the folders before any store writes to them.
        paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _other);
        paths.EnsureDirectories();
        // The phrase store protects its secret for the current Windows user and uses 100,000
        // iterations for new phrases; the delegate argument always returns null.
        return new PeldedexSettingsBackupCoordinator(paths,
            new RestorePhraseStore(paths, new Peldedex.Service.WindowsCurrentUserRemotePortalSecretProtector()) { IterationsForNewPhrase = 100_000 },
            [new PreferencesSettingsGroup(paths)], new ServerProfileStore(paths), () => null, time,
            NullLogger<PeldedexSettingsBackupCoordinator>.Instance);
    }

    /// <summary>A backup file and its phrase, written by the coordinator of another installation.</summary>
    private async Task<(string FileText, string Phrase)> BackupFromAnotherPcAsync()
    {
        var coordinator = OnAnotherPc(TimeProvider.System, out var paths);
        // Spanish is written before the backup so that a later restore shows up in the restored
        // service's UI language.
        await UiLanguageSetting.WriteAsync(paths, UiLanguageSetting.Spanish, CancellationToken.None);
        var phrase = await coordinator.CreatePhraseAsync(CancellationToken.None);
        await coordinator.ConfirmPhraseAsync(phrase, CancellationToken.None);
        await coordinator.BackUpNowAsync(null, CancellationToken.None);
        // The first file listed in the backups folder is returned together with the phrase that
        // opens it.
        return (await File.ReadAllTextAsync(Directory.GetFiles(paths.PeldedexSettingsBackupsDirectory).First()), phrase);
    }

    [Fact]
    public async Task ABackupIsInspectedAndRestoredThroughThePipe()
    {
        var (text, phrase) = await BackupFromAnotherPcAsync();
        using var service = new ServiceUnderTest();
        // The source carries the backup as text, so the service under test needs no access to the
        // other root.
        var source = new PeldedexSettingsSource(FileText: text);

        var inspected = await service.CallAsync<InspectPeldedexSettingsBackupResult>(
            PipeOperation.InspectPeldedexSettingsBackup, new InspectPeldedexSettingsBackupPayload(source, phrase));
        // Inspection reports that the phrase opens the file and lists its groups, including
        // preferences, before anything is restored.
        Assert.True(inspected.PhraseOpens);
        Assert.Contains(inspected.Groups, group => group.Id == PeldedexSettingsGroups.Preferences);

        var restored = await service.CallAsync<RestorePeldedexSettingsResult>(PipeOperation.RestorePeldedexSettingsBackup,
            new RestorePeldedexSettingsPayload(source, phrase, [PeldedexSettingsGroups.Preferences]));

        // Only preferences was requested, so exactly one group outcome comes back and it must be
        // Restored.
        Assert.Equal(PeldedexSettingsGroupOutcome.Restored, Assert.Single(restored.Groups).Outcome);
        Assert.Equal(UiLanguageSetting.Spanish, UiLanguageSetting.Read(service.Paths));
        var activity = await service.CallAsync<PeldedexActivityReportResult>(PipeOperation.GetPeldedexActivity);
        // The restore leaves a Completed activity row under its title.
        Assert.Contains(activity.Activities, row => row.Title == "Restore Peldedex settings" && row.Status == PeldedexActivityStatus.Completed);
    }

    [Fact]
    public async Task WithoutAConfirmedPhraseNothingIsSwitchedOnOrBackedUp()
    {
        using var service = new ServiceUnderTest();

        // A phrase made and not yet typed back switches nothing on.
        var create = await service.SendAsync(PipeOperation.CreatePeldedexSettingsBackupPhrase);
        Assert.True(create.Success, create.Error?.Message);
        // Enabling backups is refused until the phrase has been typed back, and an immediate
        // backup fails as well.
        var enable = await service.SendAsync(PipeOperation.SetPeldedexSettingsBackupEnabled, new SetPeldedexSettingsBackupPayload(true));
        Assert.Equal("Write down the restore phrase and type it back first.", enable.Error!.Message);
        Assert.False((await service.SendAsync(PipeOperation.BackUpPeldedexSettingsNow)).Success);

        var status = await service.CallAsync<PeldedexSettingsBackupStatus>(PipeOperation.GetPeldedexSettingsBackupStatus);
        // The status shows the phrase still waiting for confirmation, backups off and none made.
        Assert.Equal((RestorePhraseStatus.WaitingForConfirmation, false), (status.Phrase, status.Enabled));
        Assert.Empty(status.Backups);
    }

    [Fact]
    public async Task ScheduledPassesSkipUnchangedSettingsAndTheNewestThirtyAreKept()
    {
        // The clock moves only when the test sets Now, so every creation time below is known
        // exactly.
        var clock = new SteppedClock(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
        var coordinator = OnAnotherPc(clock, out _);
        await coordinator.ConfirmPhraseAsync(await coordinator.CreatePhraseAsync(CancellationToken.None), CancellationToken.None);
        // Confirming the phrase already made one backup, and that is the one expected to be
        // dropped later.
        var first = Assert.Single((await coordinator.GetStatusAsync(CancellationToken.None)).Backups);

        clock.Now = clock.Now.AddDays(1);
        // A scheduled pass a day later adds nothing, because the settings have not changed since
        // that backup.
        await coordinator.RunScheduledAsync(CancellationToken.None);
        Assert.Single((await coordinator.GetStatusAsync(CancellationToken.None)).Backups);

        // KeepCount manual backups a minute apart bring the total to one more than the limit; with
        // thirty kept, thirty-one exist and the oldest, the first, must go.
        for (var i = 0; i < PeldedexSettingsBackupRules.KeepCount; i++)
        {
            clock.Now = clock.Now.AddMinutes(1);
            await coordinator.BackUpNowAsync(null, CancellationToken.None);
        }

        var kept = (await coordinator.GetStatusAsync(CancellationToken.None)).Backups;
        Assert.Equal(PeldedexSettingsBackupRules.KeepCount, kept.Count);
        Assert.DoesNotContain(kept, backup => backup.BackupId == first.BackupId);
        // The list is newest first, so its first entry carries the last clock time.
        Assert.Equal(clock.Now, kept[0].CreatedUtc);
    }
}
