/*
 * Each Capture turns the summed byte counters of non-loopback adapters into per-second rates,
 * using the difference from the previous call. It also parses the endpoint table printed by
 * netstat -ano into one NetworkPortState per TCP or UDP row. The lock is held for the whole
 * capture, including the external process, so concurrent captures run one after another and Latest
 * waits for them.
 */
using DorneVik.Models;
using DorneVik.Optimizations;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace DorneVik.Services;

/// <summary>Samples Windows' active IP endpoints without requiring administrator rights.</summary>
public sealed class NetworkPortMonitorService
{
    private readonly object _lock = new();
    /// <summary>
    /// MinValue marks that no capture has happened yet, so the first snapshot carries no rates.
    /// </summary>
    private DateTime _previousCapture = DateTime.MinValue;
    private long _previousBytesSent;
    private long _previousBytesReceived;
    private NetworkPortSnapshot? _latest;

    public NetworkPortSnapshot? Latest
    {
        get { lock (_lock) return _latest; }
    }

    public NetworkPortSnapshot Capture()
    {
        lock (_lock)
        {
            var snapshot = new NetworkPortSnapshot();
            var (bytesSent, bytesReceived) = ReadCounters();
            var now = DateTime.UtcNow;
            if (_previousCapture != DateTime.MinValue)
            {
                // Elapsed time is floored at 0.1 s so quick repeat calls cannot divide by zero.
                // For example, 1,000,000 extra bytes over 2 s gives 500,000 per second.
                var seconds = Math.Max(0.1, (now - _previousCapture).TotalSeconds);
                // A drop in the summed counters, as when an adapter disappears, is reported as
                // zero instead of a negative rate.
                snapshot.TotalBytesSentPerSecond = Math.Max(0, bytesSent - _previousBytesSent) / seconds;
                snapshot.TotalBytesReceivedPerSecond = Math.Max(0, bytesReceived - _previousBytesReceived) / seconds;
            }
            // The counters are stored before ReadPorts. If it throws, the next rates are still
            // measured from this call while Latest keeps the older snapshot.
            _previousCapture = now;
            _previousBytesSent = bytesSent;
            _previousBytesReceived = bytesReceived;

            ReadPorts(snapshot);
            _latest = snapshot;
            return snapshot;
        }
    }

    private static (long Sent, long Received) ReadCounters()
    {
        long sent = 0;
        long received = 0;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            try
            {
                var stats = adapter.GetIPStatistics();
                sent += stats.BytesSent;
                received += stats.BytesReceived;
            }
            catch (NetworkInformationException)
            {
                // Virtual adapters and tunnels may vanish while Windows is reporting them.
            }
            catch (NotImplementedException)
            {
                // Platforms without per-adapter counters give no rates; the ports are still read.
            }
        }
        return (sent, received);
    }

    private static void ReadPorts(NetworkPortSnapshot snapshot)
    {
        var netstat = Path.Combine(Environment.SystemDirectory, "netstat.exe");
        // The -ano flags list all endpoints numerically with their owning process id. A non-zero
        // exit code aborts the capture.
        var (exitCode, output) = CommandRunner.Run(netstat, "-ano", 10000);
        if (exitCode != 0) throw new InvalidOperationException($"Port monitoring failed with exit code {exitCode}.");

        var names = new Dictionary<int, string>();
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Keeps only TCP or UDP rows, which skips header lines such as "Proto  Local Address
            // ...".
            if (parts.Length < 4 || !(parts[0].StartsWith("TCP", StringComparison.OrdinalIgnoreCase)
                || parts[0].Equals("UDP", StringComparison.OrdinalIgnoreCase))) continue;

            var isTcp = parts[0].StartsWith("TCP", StringComparison.OrdinalIgnoreCase);
            // TCP rows are Proto, Local, Foreign, State and PID. UDP rows have no state column, so
            // their PID is the fourth field.
            var pidIndex = isTcp ? 4 : 3;
            if (parts.Length <= pidIndex || !int.TryParse(parts[pidIndex], out var pid)) continue;
            if (isTcp && parts.Length < 5) continue;

            // Each pid is looked up once per capture. A process that has ended is cached with an
            // empty name.
            if (!names.TryGetValue(pid, out var processName))
            {
                processName = string.Empty;
                try { using var process = Process.GetProcessById(pid); processName = process.ProcessName; }
                catch (ArgumentException) { /* The process ended between enumerations. */ }
                names[pid] = processName;
            }

            var port = new NetworkPortState
            {
                Protocol = parts[0].ToUpperInvariant(),
                LocalAddress = parts[1],
                RemoteAddress = isTcp ? parts[2] : "*:*",
                State = isTcp ? parts[3] : "Endpoint",
                ProcessId = pid,
                ProcessName = processName
            };
            snapshot.Ports.Add(port);
            // Parsing stops at 1500 entries, so the counts below cover at most that many.
            if (snapshot.Ports.Count >= 1500) break;
        }
        // Every TCP state other than LISTENING, such as TIME_WAIT, counts as an active connection.
        snapshot.ActiveTcpConnections = snapshot.Ports.Count(port => port.Protocol.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)
            && !port.State.Equals("LISTENING", StringComparison.OrdinalIgnoreCase));
        snapshot.ListeningTcpPorts = snapshot.Ports.Count(port => port.Protocol.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)
            && port.State.Equals("LISTENING", StringComparison.OrdinalIgnoreCase));
        snapshot.UdpEndpoints = snapshot.Ports.Count(port => port.Protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase));
    }
}
