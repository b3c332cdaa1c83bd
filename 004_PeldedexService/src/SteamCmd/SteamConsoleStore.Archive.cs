using System.Text.Json;
using Peldedex.Core.Serialization;

namespace Peldedex.Service.SteamCmd;

internal sealed partial class SteamConsoleStore
{
    /// <summary>
    /// Ties a session to an activity, so the activity's console finds it by link rather than by
    /// time. A session that has already ended has its archive rewritten with the new link.
    /// </summary>
    internal void Link(SteamConsoleSession session, Guid activityId)
    {
        ArgumentNullException.ThrowIfNull(session);
        bool ended;
        lock (_gate)
        {
            _byActivity[activityId] = session;
            ended = session.EndedAtUtc is not null;
        }

        if (ended)
            Archive(session);
    }

    /// <summary>
    /// Called when a session ends: its lines and activity links are written to the archive folder,
    /// so the console outlives the Service. Sessions without lines are not archived. Records older
    /// than the retention, and the oldest beyond the archive cap, are deleted.
    /// </summary>
    private void Archive(SteamConsoleSession session)
    {
        if (!session.HasLines || session.EndedAtUtc is not { } endedAtUtc)
            return;
        var (lines, lastSequence) = session.Snapshot();
        lock (_gate)
        {
            var record = new SteamConsoleArchiveRecord
            {
                SessionId = session.SessionId,
                ProfileId = session.ProfileId,
                Kind = session.Kind,
                StartedAtUtc = session.StartedAtUtc,
                EndedAtUtc = endedAtUtc,
                ActivityIds = _byActivity.Where(pair => pair.Value == session).Select(static pair => pair.Key).ToArray(),
                LastSequence = lastSequence,
                Lines = lines.Select(static line => line.Length <= 512 ? line : line[..512]).ToArray(),
            };
            var archived = Archived();
            archived.RemoveAll(existing => existing.SessionId == record.SessionId);
            archived.Insert(0, record);
            try
            {
                Directory.CreateDirectory(_archiveDirectory);
                var path = ArchivePath(record.SessionId);
                var temporary = path + ".tmp";
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(record, PeldedexJson.Options));
                File.Move(temporary, path, overwrite: true);

                var cutoff = _time.GetUtcNow() - ArchiveRetention;
                foreach (var expired in archived.Where(existing => existing.EndedAtUtc < cutoff)
                    .Concat(archived.OrderByDescending(static existing => existing.EndedAtUtc).Skip(MaximumArchived))
                    .Distinct().ToArray())
                {
                    archived.Remove(expired);
                    File.Delete(ArchivePath(expired.SessionId));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Archives are advisory observations, never service state.
            }
        }
    }
}
