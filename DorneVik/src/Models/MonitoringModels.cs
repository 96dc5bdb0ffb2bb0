/*
 * Data holders for live and recorded monitoring: sensor readings, hardware snapshots, frame and
 * network statistics, detected games, system diagnostics, benchmark samples and summaries, and the
 * GameSession that collects them. Only GameSession.Duration is computed; every other value is
 * stored exactly as assigned, so related fields are never kept consistent automatically. Most
 * timestamps default to local DateTime.Now at construction. LiveBenchmarkAssessment uses UtcNow,
 * and BenchmarkSample has no default.
 */
namespace DorneVik.Models;

/// <summary>
/// Min and Max are nullable, so a reading with no recorded range differs from one whose range is 0
/// to 0.
/// </summary>
public sealed class HardwareSensorReading
{
    public string Hardware { get; set; } = "";
    public string HardwareType { get; set; } = "";
    public string Sensor { get; set; } = "";
    public string SensorType { get; set; } = "";
    public string Unit { get; set; } = "";
    public float Value { get; set; }
    public float? Min { get; set; }
    public float? Max { get; set; }
}

/// <summary>
/// Every reading is a float that starts at 0. A value never assigned therefore cannot be told apart
/// from a real zero, such as a fan at 0 RPM.
/// </summary>
public sealed class HardwareSnapshot
{
    /// <summary>
    /// Local time at construction, not when the values are filled in.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public float CpuLoadPercent { get; set; }
    public float CpuTempC { get; set; }
    public float CpuClockMhz { get; set; }
    public float CpuPowerWatts { get; set; }
    public float CpuFanRpm { get; set; }
    public float GpuLoadPercent { get; set; }
    public float GpuTempC { get; set; }
    public float GpuHotspotTempC { get; set; }
    public float GpuCoreClockMhz { get; set; }
    public float GpuMemoryClockMhz { get; set; }
    public float GpuPowerWatts { get; set; }
    public float GpuVramUsedMb { get; set; }
    public float GpuVramTotalMb { get; set; }
    public float GpuFanRpm { get; set; }
    public float RamUsedGb { get; set; }
    public float RamTotalGb { get; set; }
    public float RamLoadPercent { get; set; }
    public float MotherboardTempC { get; set; }
    public float PumpRpm { get; set; }
    public float SystemFanRpm { get; set; }
    public float StorageTempC { get; set; }
    public float StorageActivityPercent { get; set; }
    public float StorageReadMBps { get; set; }
    public float StorageWriteMBps { get; set; }
    public float NetworkUploadKBps { get; set; }
    public float NetworkDownloadKBps { get; set; }
    /// <summary>
    /// Starts empty; the named fields above are not derived from this list.
    /// </summary>
    public List<HardwareSensorReading> Sensors { get; set; } = [];
}

/// <summary>
/// Each statistic is stored independently. For example, AverageFps of 60 does not force
/// AverageFrameTimeMs to 16.67; nothing here recomputes one from the other.
/// </summary>
public sealed class FpsStats
{
    public double CurrentFps { get; set; }
    public double AverageFps { get; set; }
    public double OnePercentLowFps { get; set; }
    public double PointOnePercentLowFps { get; set; }
    public double AverageFrameTimeMs { get; set; }
    public double MedianFrameTimeMs { get; set; }
    public double P95FrameTimeMs { get; set; }
    public double P99FrameTimeMs { get; set; }
    public double P999FrameTimeMs { get; set; }
    public double FrameTimeStandardDeviationMs { get; set; }
    public double FrameTimeCoefficientOfVariationPercent { get; set; }
    public double StutterFramePercent { get; set; }
    public double SevereStutterFramePercent { get; set; }
    public double MaxFrameTimeMs { get; set; }
    public int FrameCount { get; set; }
}

/// <summary>
/// Success and PingMs are separate. A failed probe keeps whatever PingMs was assigned, 0 by
/// default.
/// </summary>
public sealed class NetworkProbe
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Host { get; set; } = "";
    public bool Success { get; set; }
    public long PingMs { get; set; }
}

/// <summary>
/// PacketLossPercent and JitterMs are stored values; SampleCount of 0 leaves every average at its
/// default 0.
/// </summary>
public sealed class NetworkStats
{
    public int SampleCount { get; set; }
    public double AveragePingMs { get; set; }
    public double MinPingMs { get; set; }
    public double MaxPingMs { get; set; }
    public double JitterMs { get; set; }
    public double PacketLossPercent { get; set; }
}

public sealed class NetworkPortState
{
    public string Protocol { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public string RemoteAddress { get; set; } = "";
    public string State { get; set; } = "";
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
}

/// <summary>
/// The connection and endpoint counts are stored separately from Ports, so they need not equal
/// counts taken from that list.
/// </summary>
public sealed class NetworkPortSnapshot
{
    public List<NetworkPortState> Ports { get; set; } = [];
    public double TotalBytesSentPerSecond { get; set; }
    public double TotalBytesReceivedPerSecond { get; set; }
    public int ActiveTcpConnections { get; set; }
    public int ListeningTcpPorts { get; set; }
    public int UdpEndpoints { get; set; }
}

/// <summary>
/// ExecutablePath and ProcessStartedAt are nullable, so a process whose path or start time was not
/// known keeps null. DetectedAt defaults to local construction time.
/// </summary>
public sealed class DetectedGame
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public string? ExecutablePath { get; set; }
    public DateTime? ProcessStartedAt { get; set; }
    public string Launcher { get; set; } = "";
    public string DetectionReason { get; set; } = "";
    public string PlayedTitle { get; set; } = "";
    public DateTime DetectedAt { get; set; } = DateTime.Now;
}

/// <summary>
/// EventId is a long and ProcessId nullable; null means no process was recorded for the event.
/// </summary>
public sealed class WindowsEventRecord
{
    public string Channel { get; set; } = "";
    public string Provider { get; set; } = "";
    public long EventId { get; set; }
    public int? ProcessId { get; set; }
    public string Level { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// StartedAt is nullable. The memory figures are doubles in MB, and the I/O counts are raw byte
/// totals as longs.
/// </summary>
public sealed class ProcessState
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    public DateTime? StartedAt { get; set; }
    public double WorkingSetMb { get; set; }
    public double PrivateMemoryMb { get; set; }
    public double VirtualMemoryMb { get; set; }
    public double UserProcessorSeconds { get; set; }
    public double PrivilegedProcessorSeconds { get; set; }
    public long IoReadBytes { get; set; }
    public long IoWriteBytes { get; set; }
    public int HandleCount { get; set; }
    public int ThreadCount { get; set; }
    public string Priority { get; set; } = "";
    public bool Responding { get; set; }
    public string User { get; set; } = "";
}

/// <summary>
/// All six fields are strings, so Status and StartMode are not checked against any fixed set of
/// values.
/// </summary>
public sealed class ServiceState
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    public string StartMode { get; set; } = "";
    public string Account { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
}

public sealed class StartupProgramState
{
    public string Name { get; set; } = "";
    public string Location { get; set; } = "";
    public string Command { get; set; } = "";
    public string User { get; set; } = "";
}

public sealed class NetworkInterfaceState
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public long SpeedMbps { get; set; }
    public List<string> IpAddresses { get; set; } = [];
    public long BytesSent { get; set; }
    public long BytesReceived { get; set; }
}

public sealed class NetworkConnectionState
{
    public string Protocol { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public string RemoteAddress { get; set; } = "";
    public string State { get; set; } = "";
}

/// <summary>
/// UsagePercent is stored rather than computed from UsedGb and AllocatedGb.
/// </summary>
public sealed class PageFileState
{
    public string Name { get; set; } = "";
    public double AllocatedGb { get; set; }
    public double UsedGb { get; set; }
    public double PeakUsedGb { get; set; }
    public double UsagePercent { get; set; }
}

/// <summary>
/// Three free-text strings; HardwareInventory.GamingSettings also holds this type.
/// </summary>
public sealed class SystemSettingInfo
{
    public string Area { get; set; } = "";
    public string Value { get; set; } = "";
    public string Interpretation { get; set; } = "";
}

/// <summary>
/// Rates and counts use a mix of int and double as declared. UtcOffsetHours is a double, so
/// half-hour offsets such as 5.5 fit.
/// </summary>
public sealed class SystemResourceState
{
    public double TotalRamGb { get; set; }
    public double AvailableRamGb { get; set; }
    public double RamLoadPercent { get; set; }
    public double CommitLimitGb { get; set; }
    public double CommittedMemoryGb { get; set; }
    public double CommitUsagePercent { get; set; }
    public double CpuLoadPercent { get; set; }
    public int ContextSwitchesPerSecond { get; set; }
    public int ProcessorQueueLength { get; set; }
    public int SystemCallsPerSecond { get; set; }
    public int FileDataOperationsPerSecond { get; set; }
    public double PageFaultsPerSecond { get; set; }
    public double PagesInputPerSecond { get; set; }
    public double PagesOutputPerSecond { get; set; }
    public double CacheMb { get; set; }
    public double PoolPagedMb { get; set; }
    public double PoolNonPagedMb { get; set; }
    public double PageFileUsagePercent { get; set; }
    public int ThreadCount { get; set; }
    public int HandleCount { get; set; }
    public double UtcOffsetHours { get; set; }
    public string PowerMode { get; set; } = "";
}

/// <summary>
/// TotalProcessCount and TotalServiceCount are stored apart from the Processes and Services lists,
/// so they may exceed those lists' counts. IncludesEventHistory is a flag and is not derived from
/// Events.
/// </summary>
public sealed class SystemDiagnosticSnapshot
{
    public DateTime CapturedAt { get; set; } = DateTime.Now;
    public bool IncludesEventHistory { get; set; }
    public TimeSpan SystemUptime { get; set; }
    public SystemResourceState Resources { get; set; } = new();
    public List<PageFileState> PageFiles { get; set; } = [];
    public List<ProcessState> Processes { get; set; } = [];
    public int TotalProcessCount { get; set; }
    public List<ServiceState> Services { get; set; } = [];
    public int TotalServiceCount { get; set; }
    public List<StartupProgramState> StartupPrograms { get; set; } = [];
    public List<NetworkInterfaceState> NetworkInterfaces { get; set; } = [];
    public List<NetworkConnectionState> NetworkConnections { get; set; } = [];
    public List<SystemSettingInfo> Configuration { get; set; } = [];
    public List<WindowsEventRecord> Events { get; set; } = [];
    public List<string> LightingSoftware { get; set; } = [];
    public List<string> LightingDevices { get; set; } = [];
    public List<string> CollectionWarnings { get; set; } = [];
    public List<SystemIssue> Issues { get; set; } = [];
}

/// <summary>
/// Timestamp has no initializer, so an unset sample carries DateTime.MinValue, unlike most types
/// here.
/// </summary>
public sealed class BenchmarkSample
{
    public DateTime Timestamp { get; set; }
    public double CurrentFps { get; set; }
    public double OnePercentLowFps { get; set; }
    public double PointOnePercentLowFps { get; set; }
    public double AverageFrameTimeMs { get; set; }
    public double P95FrameTimeMs { get; set; }
    public double P99FrameTimeMs { get; set; }
    public double FrameTimeStdDevMs { get; set; }
    public double StutterFramePercent { get; set; }
    public double SevereStutterFramePercent { get; set; }
    public int FrameCount { get; set; }
    /// <summary>
    /// These three flags are the only marker of whether the process-level fields below hold
    /// measured values; unmeasured fields stay at 0.
    /// </summary>
    public bool ProcessMetricsAvailable { get; set; }
    public bool ProcessRateMetricsAvailable { get; set; }
    public bool GpuProcessMetricsAvailable { get; set; }
    public double ProcessCpuPercent { get; set; }
    public double ProcessKernelCpuPercent { get; set; }
    public double ProcessPrivateMemoryMb { get; set; }
    public double ProcessWorkingSetMb { get; set; }
    public int ProcessThreadCount { get; set; }
    public int ProcessHandleCount { get; set; }
    public double ProcessReadMBps { get; set; }
    public double ProcessWriteMBps { get; set; }
    public double ProcessIoOperationsPerSecond { get; set; }
    public double ProcessGpuPercent { get; set; }
    public double ProcessDedicatedGpuMemoryMb { get; set; }
    public double ProcessSharedGpuMemoryMb { get; set; }
    public double CpuLoadPercent { get; set; }
    public double CpuTempC { get; set; }
    public double CpuClockMhz { get; set; }
    public double CpuPowerWatts { get; set; }
    public double GpuLoadPercent { get; set; }
    public double GpuTempC { get; set; }
    public double GpuHotspotTempC { get; set; }
    public double GpuCoreClockMhz { get; set; }
    public double GpuMemoryClockMhz { get; set; }
    public double GpuPowerWatts { get; set; }
    public double GpuVramUsedMb { get; set; }
    public double GpuVramTotalMb { get; set; }
    public double RamUsedGb { get; set; }
    public double RamTotalGb { get; set; }
    public double RamLoadPercent { get; set; }
    public double StorageActivityPercent { get; set; }
    public double StorageReadMBps { get; set; }
    public double StorageWriteMBps { get; set; }
    public double StorageTempC { get; set; }
    public double NetworkUploadKBps { get; set; }
    public double NetworkDownloadKBps { get; set; }
    public double NetworkPingMs { get; set; }
    public double NetworkJitterMs { get; set; }
    public double NetworkPacketLossPercent { get; set; }
}

/// <summary>
/// Minimum, Average, P95 and Maximum are stored as given. Samples of 0 leaves them all 0, with
/// nothing to tell that apart from real zeros.
/// </summary>
public sealed class BenchmarkMetricSummary
{
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Minimum { get; set; }
    public double Average { get; set; }
    public double P95 { get; set; }
    public double Maximum { get; set; }
    public int Samples { get; set; }
}

/// <summary>
/// The counts, rates and percentages are stored values. StutterEventsPerMinute is not recomputed
/// from StutterEventCount and the session length.
/// </summary>
public sealed class BenchmarkSummary
{
    public int SampleCount { get; set; }
    public double AverageSampleIntervalSeconds { get; set; }
    public double CoveragePercent { get; set; }
    public int StutterEventCount { get; set; }
    public int LongHitchCount { get; set; }
    public double StutterEventsPerMinute { get; set; }
    public List<BenchmarkMetricSummary> ComponentMetrics { get; set; } = [];
    /// <summary>
    /// Keys compare ordinally, so "GPU" and "gpu" are different limiters. PrimaryLimiter is a
    /// separate string that need not be a key here.
    /// </summary>
    public Dictionary<string, double> LimiterTimePercent { get; set; } = new(StringComparer.Ordinal);
    public string PrimaryLimiter { get; set; } = "";
    public double PrimaryLimiterConfidencePercent { get; set; }
    public double FramePacingStabilityPercent { get; set; }
    public int DiagnosticScore { get; set; }
    public List<string> Findings { get; set; } = [];
    public List<string> TelemetrySources { get; set; } = [];
    public List<string> UnavailableMetrics { get; set; } = [];
}

/// <summary>
/// The only model here stamped with DateTime.UtcNow. Comparing it with the local timestamps
/// elsewhere needs a conversion first.
/// </summary>
public sealed class LiveBenchmarkAssessment
{
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public bool Sustained { get; set; }
    public string Limiter { get; set; } = "";
    public string Message { get; set; } = "";
    public bool ActionRequired { get; set; }
    public double AveragePingMs { get; set; }
    public double JitterMs { get; set; }
    public double PacketLossPercent { get; set; }
    public double FramePacingStabilityPercent { get; set; }
    public List<string> RecommendedSettings { get; set; } = [];
}

/// <summary>
/// A flat record of the setup during a session. It starts with empty strings, zero numbers and
/// false flags.
/// </summary>
public sealed class GamingStackSnapshot
{
    public string Launcher { get; set; } = "";
    public string CpuModel { get; set; } = "";
    public string GpuModel { get; set; } = "";
    public string GpuVendor { get; set; } = "";
    public string GpuDriver { get; set; } = "";
    public double RamTotalGb { get; set; }
    public int RamConfiguredSpeedMhz { get; set; }
    public string StorageClass { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string OsArchitecture { get; set; } = "";
    public int DisplayWidth { get; set; }
    public int DisplayHeight { get; set; }
    public int DisplayRefreshHz { get; set; }
    public bool GameModeEnabled { get; set; }
    public bool HagsEnabled { get; set; }
    public bool HdrActive { get; set; }
}

/// <summary>
/// Collects everything recorded for one game run. Every list starts empty, and FinalFpsStats,
/// FinalNetworkStats, FinalBenchmarkSummary and GamingStack start as fresh objects, so only
/// EndTime, Comparison and FleetComparison can be null by default.
/// </summary>
public sealed class GameSession
{
    /// <summary>
    /// A new GUID in "N" form, 32 hex digits without hyphens, is generated per instance unless it
    /// is replaced.
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString("N");
    public string GameName { get; set; } = "";
    public string SubgameName { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public int ProcessId { get; set; }
    public DateTime StartTime { get; set; } = DateTime.Now;
    public DateTime? EndTime { get; set; }
    /// <summary>
    /// Computed on every read. While EndTime is null it uses the current local time, so the value
    /// keeps growing. For example, a session started at 10:00 and ended at 10:45 always reports 45
    /// minutes.
    /// </summary>
    public TimeSpan Duration => (EndTime ?? DateTime.Now) - StartTime;
    public FpsStats FinalFpsStats { get; set; } = new();
    public NetworkStats FinalNetworkStats { get; set; } = new();
    public BenchmarkSummary FinalBenchmarkSummary { get; set; } = new();
    public List<double> FpsSamples { get; set; } = [];
    public List<double> FrameTimesMs { get; set; } = [];
    public List<HardwareSnapshot> HardwareSamples { get; set; } = [];
    public List<BenchmarkSample> BenchmarkSamples { get; set; } = [];
    public List<NetworkPortSnapshot> NetworkPortSamples { get; set; } = [];
    public List<SystemDiagnosticSnapshot> SystemDiagnostics { get; set; } = [];
    public List<LiveBenchmarkAssessment> AdaptiveTuningEvents { get; set; } = [];
    public List<string> BottlenecksDetected { get; set; } = [];
    public List<string> Recommendations { get; set; } = [];
    public GamingStackSnapshot GamingStack { get; set; } = new();
    public List<ControllerInfo> ControllersAtStart { get; set; } = [];
    public List<ControllerInfo> ControllersAtEnd { get; set; } = [];
    public List<ControllerDeviceInfo> DetectedControllers { get; set; } = [];
    public List<ControllerInputSample> ControllerInputTimeline { get; set; } = [];
    /// <summary>
    /// Both comparisons are null until assigned, so readers must handle a session with no
    /// comparison.
    /// </summary>
    public SessionComparison? Comparison { get; set; }
    public FleetComparison? FleetComparison { get; set; }
}
