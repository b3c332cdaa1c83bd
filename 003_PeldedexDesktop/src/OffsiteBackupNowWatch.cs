using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Desktop;

/// <summary>Наблюдение «Backup Now»: ждёт, пока каждое выбранное место отметит попытку после запуска.</summary>
/// <remarks>
/// Время последней попытки места сравнивается со временем запуска: более ранняя попытка итогом
/// не считается.
/// </remarks>
internal sealed class OffsiteBackupNowWatch
{
    private readonly IReadOnlyList<OffsiteTargetKind> _places;
    private readonly DateTimeOffset _startedUtc;

    public OffsiteBackupNowWatch(IReadOnlyList<OffsiteTargetKind> places,
                                 DateTimeOffset startedUtc) =>
        (_places, _startedUtc) = (places, startedUtc);

    /// <summary>Через шесть часов наблюдение перестаёт ждать итог.</summary>
    internal static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(6);

    /// <summary>Что «Backup Now» проверяет: выбранное место, иначе все включённые.</summary>
    internal static IReadOnlyList<OffsiteTargetKind> Places(
        OffsiteBackupConfiguration configuration, OffsiteTargetKind? target)
    {
        // An explicit target is watched even if it is turned off.
        if (target is { } place) return [place];
        var all = new List<OffsiteTargetKind>();
        // Failures are listed in this order.
        if (configuration.DriveEnabled) all.Add(OffsiteTargetKind.LocalDrive);
        if (configuration.B2Enabled) all.Add(OffsiteTargetKind.BackblazeB2);
        if (configuration.S3Enabled) all.Add(OffsiteTargetKind.S3);
        return all;
    }

    /// <summary>Текст о запуске «Backup Now».</summary>
    internal static string StartedText(IReadOnlyList<OffsiteTargetKind> places) =>
        places.Count == 1
            ? $"Backup Now started: copying to {Lower(places[0])}…"
            : "Backup Now started: copying to every location that is on…";

    /// <summary>
    /// Итог «Backup Now» по снимку состояния: <c>null</c>, пока проход идёт или какое-то место ещё
    /// не отметило попытку после запуска; после <see cref="GiveUpAfter"/> — сообщение, что
    /// копирование всё ещё идёт.
    /// </summary>
    internal (string Text, bool Ok)? Finished(
        OffsiteBackupStatus status, DateTimeOffset nowUtc)
    {
        // This is checked before the status, so after six hours this message wins even over a
        // finished pass.
        if (nowUtc - _startedUtc > GiveUpAfter)
            return ("Backup Now is still running after six hours. Its result will appear on this card.", false);
        // Nothing is reported while a pass runs, even if every place already has a new attempt.
        if (status.PassRunning) return null;
        var results = new List<OffsiteTargetStatus>();
        foreach (OffsiteTargetKind kind in _places)
        {
            var target = status.Targets.FirstOrDefault(target => target.Target == kind);
            // A place missing from the status, or whose last attempt is older than the start,
            // keeps the watch waiting. An attempt at the exact start instant counts.
            if (target?.LastAttemptUtc is not { } done || done < _startedUtc) return null;
            results.Add(target);
        }
        // One failure makes the whole result a failure, and each failed place gets its own
        // sentence.
        var failed = results.Where(r => r.LastProblem is not null).ToList();
        if (failed.Count > 0)
            return (string.Join(" ", failed.Select(
                r => $"Backup Now to {Lower(r.Target)} failed: {r.LastProblem}")), false);
        int copied = results.Sum(target => target.CopiesUploadedLastPass);
        // With no places the loop passes at once, copied is 0, and the message says every backup
        // was already in every location.
        string place = _places.Count == 1 ? Lower(_places[0]) : "every location";
        return copied switch
        {
            not (0 or 1) => ($"Backup Now finished: {copied} backups copied to {place} and verified.", true),
            1 => ($"Backup Now finished: 1 backup copied to {place} and verified.", true),
            _ => ($"Backup Now finished: every backup was already in {place}.", true)
        };
    }

    private static string Lower(OffsiteTargetKind kind) => kind switch
    {
        OffsiteTargetKind.BackblazeB2 => "Backblaze B2",
        OffsiteTargetKind.S3 => "S3 storage",
        _ => "the backup folder"
    };
}
