/*
 * Runs a background loop that pings two hosts in turn every five seconds and keeps each result in
 * a bounded list. GetStats and GetProbesSince read that list under the same lock. Start launches
 * the loop once. StopAsync cancels it, waits up to three seconds and marks the instance finished,
 * so it cannot be started again. Status and LastError are written from the loop thread and read
 * without locking.
 */
using DorneVik.Models;
using System.Net.NetworkInformation;

namespace DorneVik.Services;

/// <summary>Periodically pings public endpoints to track latency, jitter and packet loss.</summary>
public sealed class NetworkMonitorService : IDisposable
{
    public string Status { get; private set; } = "Not started";
    public string? LastError { get; private set; }

    private static readonly string[] ProbeHosts = Environment.GetEnvironmentVariable("DORNEVIK_PING_TARGETS")?.Split(',') ?? ["1.1.1.1", "8.8.8.8"];
    private readonly List<NetworkProbe> _probes = [];
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private bool _disposed;

    public void Start()
    {
        // Calling Start twice, or after StopAsync, does nothing.
        if (_loop is not null || _disposed) return;
        Status = "Starting";
        _loop = Task.Run(async () =>
        {
            var hostIndex = 0;
            while (!_cts.IsCancellationRequested)
            {
                var host = ProbeHosts[hostIndex++ % ProbeHosts.Length];
                var probe = new NetworkProbe { Host = host };
                try
                {
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync(host, 2000);
                    probe.Success = reply.Status == IPStatus.Success;
                    probe.PingMs = probe.Success ? reply.RoundtripTime : -1;
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    // Leaves the loop only when the service is cancelling. Any other exception
                    // falls to the general handler and is recorded as a failed probe.
                    break;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    probe.Success = false;
                    Status = "Degraded";
                }

                lock (_lock)
                {
                    _probes.Add(probe);
                    // Past 2000 entries the oldest 500 are dropped, leaving 1501. At one probe per
                    // five seconds that keeps at least about 2.8 hours.
                    if (_probes.Count > 2000) _probes.RemoveRange(0, 500);
                }

                // Replaces a "Degraded" set just above, so a failure stays visible mainly through
                // LastError and the probe's Success flag.
                Status = "Monitoring";
                try { await Task.Delay(5000, _cts.Token); }
                catch (OperationCanceledException) { break; }
            }
            Status = _cts.IsCancellationRequested ? "Stopped" : "Completed";
        });
    }

    public NetworkStats GetStats(TimeSpan? window = null)
    {
        lock (_lock)
        {
            var cutoff = window.HasValue ? DateTime.Now - window.Value : DateTime.MinValue;
            var samples = _probes.Where(p => p.Timestamp >= cutoff).ToList();
            var stats = new NetworkStats { SampleCount = samples.Count };
            if (samples.Count == 0) return stats;

            var successful = samples.Where(p => p.Success).Select(p => p.PingMs).ToList();
            // Loss is failed probes over all samples: 4 samples with 3 successes gives 25.
            stats.PacketLossPercent = 100d * (samples.Count - successful.Count) / samples.Count;
            if (successful.Count == 0) return stats;

            stats.AveragePingMs = successful.Average();
            stats.MinPingMs = successful.Min();
            stats.MaxPingMs = successful.Max();
            double jitterAccumulator = 0;
            // Jitter is the mean absolute change between consecutive successful pings, so 20, 30
            // and 25 ms give (10 + 5) / 2 = 7.5.
            for (var i = 1; i < successful.Count; i++) jitterAccumulator += Math.Abs(successful[i] - successful[i - 1]);
            stats.JitterMs = successful.Count > 1 ? jitterAccumulator / (successful.Count - 1) : 0;
            return stats;
        }
    }

    public List<NetworkProbe> GetProbesSince(DateTime since)
    {
        lock (_lock) return _probes.Where(p => p.Timestamp >= since).ToList();
    }

    public async Task StopAsync()
    {
        if (_disposed) return;
        // Set before cancelling, so a second StopAsync or Dispose returns at once.
        _disposed = true;
        Status = "Stopping";
        _cts.Cancel();
        if (_loop is not null)
        {
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch (TimeoutException ex) { LastError = ex.Message; Status = "Stop timed out"; }
        }
        _cts.Dispose();
        // After a timeout the loop may still run, so Status stays "Stop timed out".
        if (_loop is null || _loop.IsCompletedSuccessfully) Status = "Stopped";
    }

    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
    }
}
