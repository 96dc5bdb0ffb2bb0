/*
 * Plain data holders for hardware advice, capability assessments, upgrade plans, optimization
 * audits, before-and-after session comparisons, and fleet benchmark submissions and comparisons.
 * None of them has behaviour or validation: every property is a public get/set, non-nullable
 * strings start as "", lists start empty, and only the string? properties may be null. Each enum
 * here defaults to its first member. So an object left unset reports Manual remediation, Limited
 * capability or the Action audit state rather than some neutral value.
 */
namespace DorneVik.Models;

/// <summary>
/// Manual is the zero value, so a HardwareAdvice whose Remediation is never set reads as Manual.
/// </summary>
public enum RemediationType { Manual, Guided, Automatic }

public sealed class HardwareAdvice
{
    public string Component { get; set; } = "";
    public string Issue { get; set; } = "";
    public string Suggestion { get; set; } = "";
    public string Impact { get; set; } = "";
    /// <summary>
    /// A plain int with no range check; nothing here ties it to a scale, so callers must agree on
    /// one.
    /// </summary>
    public int Severity { get; set; }
    public RemediationType Remediation { get; set; }
    /// <summary>
    /// Null means no tweak is linked; an empty string would be a different, non-null value.
    /// </summary>
    public string? TweakId { get; set; }
    public string? OfficialUrl { get; set; }
}

/// <summary>
/// Limited is the zero value and the default for CapabilityAssessment.OverallLevel. The members run
/// from Limited to Enthusiast in declaration order.
/// </summary>
public enum CapabilityLevel { Limited, Entry, Mainstream, Enthusiast }

public sealed class CapabilityTarget
{
    public string Name { get; set; } = "";
    public string Expectation { get; set; } = "";
    public string RecommendedSettings { get; set; } = "";
    /// <summary>
    /// Unbounded int; the class does not clamp it to a percentage or any other range.
    /// </summary>
    public int Confidence { get; set; }
}

public sealed class CapabilityAssessment
{
    public CapabilityLevel OverallLevel { get; set; }
    public string LimitingComponent { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so an assessment with no targets enumerates cleanly instead of
    /// being null.
    /// </summary>
    public List<CapabilityTarget> Targets { get; set; } = [];
    public List<string> Limits { get; set; } = [];
}

public sealed class HardwareUpgradeRecommendation
{
    /// <summary>
    /// Stored as given; the plan's Recommendations list is not sorted by this value.
    /// </summary>
    public int Priority { get; set; }
    public string Component { get; set; } = "";
    public int Confidence { get; set; }
    public string CurrentSystem { get; set; } = "";
    public string RecommendedUpgrade { get; set; } = "";
    public string EstimatedBenefit { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string CompatibilityChecks { get; set; } = "";
    public string Tradeoffs { get; set; } = "";
    public string? OfficialUrl { get; set; }
}

public sealed class HardwareUpgradePlan
{
    public string Summary { get; set; } = "";
    public string EvidenceSummary { get; set; } = "";
    public List<HardwareUpgradeRecommendation> Recommendations { get; set; } = [];
}

/// <summary>
/// Action is the zero value, so an OptimizationAuditItem whose State is never assigned reports
/// Action, not Unavailable or Good.
/// </summary>
public enum AuditState { Action, Verify, Unavailable, Good, DoNotChange }

public sealed class OptimizationAuditItem
{
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public AuditState State { get; set; }
    public int Priority { get; set; }
    public string Evidence { get; set; } = "";
    public string Action { get; set; } = "";
    public string ExpectedImpact { get; set; } = "";
    public string Remediation { get; set; } = "";
    public string? TweakId { get; set; }
    public string? OfficialUrl { get; set; }
}

public sealed class OptimizationAudit
{
    /// <summary>
    /// Set to local DateTime.Now when the object is constructed, not when the audit's items are
    /// filled in.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public string Summary { get; set; } = "";
    public List<OptimizationAuditItem> Items { get; set; } = [];
}

/// <summary>
/// Every change field is a stored number, not computed from two sessions. IsImprovement and
/// HasMeaningfulChange are likewise independent flags, so nothing here keeps them consistent with
/// the percentages.
/// </summary>
public sealed class SessionComparison
{
    public double AverageFpsChangePercent { get; set; }
    public double OnePercentLowChangePercent { get; set; }
    public double WorstFrameTimeChangePercent { get; set; }
    public double AverageFrameTimeChangePercent { get; set; }
    public double P95FrameTimeChangePercent { get; set; }
    public double StutterRateChangePercent { get; set; }
    public double PingChangePercent { get; set; }
    public double JitterChangePercent { get; set; }
    public double PacketLossChangePercent { get; set; }
    /// <summary>
    /// The two temperature changes are in degrees Celsius, not percent like the fields above them.
    /// For example, 72 °C to 68 °C would be stored as a change of 4 °C, whichever sign the producer
    /// uses.
    /// </summary>
    public double CpuTemperatureChangeC { get; set; }
    public double GpuTemperatureChangeC { get; set; }
    public double CpuLoadChangePercent { get; set; }
    public double GpuLoadChangePercent { get; set; }
    public double InputActivityChangePercent { get; set; }
    public bool IsImprovement { get; set; }
    public bool HasMeaningfulChange { get; set; }
    public bool ChangesRetained { get; set; }
    public string Summary { get; set; } = "";
    public string LagAssessment { get; set; } = "";
    public string ReactionAssessment { get; set; } = "";
    public List<string> Actions { get; set; } = [];
    /// <summary>
    /// AppliedActions, RolledBackActions and RollbackFailures are separate lists. An action may
    /// appear in more than one, because nothing here enforces exclusivity.
    /// </summary>
    public List<string> AppliedActions { get; set; } = [];
    public List<string> RolledBackActions { get; set; } = [];
    public List<string> RollbackFailures { get; set; } = [];
}

/// <summary>
/// A flat record of one session's hardware, settings and frame statistics. It holds no nested
/// objects, so every value travels as a primitive or a string.
/// </summary>
public sealed class FleetBenchmarkSubmission
{
    public string AnonymousInstallationId { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string GameName { get; set; } = "";
    public string GameId { get; set; } = "";
    public string CpuModel { get; set; } = "";
    public string GpuModel { get; set; } = "";
    /// <summary>
    /// RAM size is a double, so capacities like 15.9 can be carried. Speed is an int in MHz.
    /// </summary>
    public double RamGb { get; set; }
    public int RamSpeedMhz { get; set; }
    public string StorageClass { get; set; } = "";
    public string OsVersion { get; set; } = "";
    public string OsArchitecture { get; set; } = "";
    public string GpuDriverVersion { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int RefreshRateHz { get; set; }
    public bool GameModeEnabled { get; set; }
    public bool HagsEnabled { get; set; }
    public bool HdrActive { get; set; }
    public int DurationSeconds { get; set; }
    public int FrameCount { get; set; }
    public double AverageFps { get; set; }
    public double OnePercentLowFps { get; set; }
    public double PointOnePercentLowFps { get; set; }
    public double P95FrameTimeMs { get; set; }
    public double P99FrameTimeMs { get; set; }
    public double MaxFrameTimeMs { get; set; }
    public double StutterFramePercent { get; set; }
    public double CpuLoadPercent { get; set; }
    public double CpuTempMaxC { get; set; }
    public double CpuPowerMaxWatts { get; set; }
    public double GpuLoadPercent { get; set; }
    public double GpuTempMaxC { get; set; }
    public double GpuPowerMaxWatts { get; set; }
    public double VramMaxMb { get; set; }
    public double RamMaxGb { get; set; }
    public string PrimaryLimiter { get; set; } = "";
}

/// <summary>
/// Carries a subset of the submission's hardware and frame fields for one peer setup, with no
/// session or installation identifiers.
/// </summary>
public sealed class FleetEliteSetup
{
    public string CpuModel { get; set; } = "";
    public string GpuModel { get; set; } = "";
    public double RamGb { get; set; }
    public int RamSpeedMhz { get; set; }
    public string StorageClass { get; set; } = "";
    public string GpuDriverVersion { get; set; } = "";
    public double AverageFps { get; set; }
    public double OnePercentLowFps { get; set; }
    public double P95FrameTimeMs { get; set; }
}

public sealed class FleetRecommendation
{
    public string Title { get; set; } = "";
    public string Explanation { get; set; } = "";
    public string Action { get; set; } = "";
    public double ConfidencePercent { get; set; }
    public int SupportingSamples { get; set; }
    public string EvidenceWindow { get; set; } = "";
}

/// <summary>
/// The percentile and confidence fields are plain doubles. Their range is not enforced, and
/// EliteSetups and Recommendations start empty.
/// </summary>
public sealed class FleetComparison
{
    public string Cohort { get; set; } = "";
    public int CohortSampleCount { get; set; }
    public double AverageFpsPercentile { get; set; }
    public double OnePercentLowPercentile { get; set; }
    public double ConsistencyPercentile { get; set; }
    public double PeerAverageFps { get; set; }
    public double PeerOnePercentLowFps { get; set; }
    public double EliteAverageFps { get; set; }
    public double EliteOnePercentLowFps { get; set; }
    public double EliteP95FrameTimeMs { get; set; }
    public double ConfidencePercent { get; set; }
    public string DataWindow { get; set; } = "";
    public List<FleetEliteSetup> EliteSetups { get; set; } = [];
    public List<FleetRecommendation> Recommendations { get; set; } = [];
}
