/*
 * Reports a process's CPU share, working set and thread count for a profile. CPU is derived from
 * the change in total processor time since the profile's previous sample, divided by elapsed time
 * and processor count. The first sample for a profile only records a baseline and returns null
 * CPU. Forget and Clear discard baselines so the next sample starts over.
 */
using System.Diagnostics;

namespace Peldedex.Service.Supervisor;

internal sealed class GameProcessCpuSampler
{
    private readonly Dictionary<Guid, CpuSample> _samples = new();

    public void Forget(Guid profileId) => _samples.Remove(profileId);

    public void Clear() => _samples.Clear();

    public (double? CpuUsagePercent, long? MemoryBytes, int? ThreadCount) Sample(
        Guid profileId, Process process, DateTimeOffset sampledAt)
    {
        try
        {
            process.Refresh();
            var total = process.TotalProcessorTime;
            double? value = null;
            if (_samples.TryGetValue(profileId, out var previous))
            {
                var elapsed = sampledAt - previous.SampledAtUtc;
                var consumed = total - previous.TotalProcessorTime;
                // A zero or negative elapsed time, or processor time going backwards, yields null
                // CPU, but the baseline is still replaced below.
                if (elapsed > TimeSpan.Zero && consumed >= TimeSpan.Zero)
                {
                    // For example, 500 ms consumed over 1000 ms on 4 processors gives
                    // 500/1000/4*100 = 12.5, clamped to 0–100.
                    value = Math.Clamp(consumed.TotalMilliseconds /
                        elapsed.TotalMilliseconds /
                        Math.Max(1, Environment.ProcessorCount) * 100, 0, 100);
                }
            }
            _samples[profileId] = new CpuSample(sampledAt, total);
            return (value, process.WorkingSet64, process.Threads.Count);
        }
        // The process may exit while its CPU time or metadata is being read.
        catch (Exception exception) when (
            exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Removing the baseline makes the next successful sample return null CPU rather than
            // compare against stale data.
            _samples.Remove(profileId);
            return (null, null, null);
        }
    }

    private sealed record CpuSample(
        DateTimeOffset SampledAtUtc, TimeSpan TotalProcessorTime);
}
