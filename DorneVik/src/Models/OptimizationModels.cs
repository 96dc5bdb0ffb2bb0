namespace DorneVik.Models;

public enum TweakCategory { WindowsGaming, GpuDisplay, InputLatency, Network, Power, CpuScheduling, Memory, Storage, Services, Advanced }

public enum RiskLevel { Safe, Moderate, Aggressive }

public enum TweakState { Unknown, NotApplied, Applied, NotApplicable }

public sealed class OptimizationPlan
{
    public string Game { get; set; } = "";
    public List<string> Reasons { get; set; } = [];
    public List<Tweak> Tweaks { get; set; } = [];
    public bool HasAutomaticFixes => Tweaks.Count > 0;
}

public enum OverlayPosition { TopLeft, TopRight, BottomLeft, BottomRight }

public sealed class OverlaySettings
{
    public bool Enabled { get; set; } = true;
    public bool ShowFps { get; set; } = true;
    public bool ShowFrameTime { get; set; } = true;
    public bool ShowCpu { get; set; } = true;
    public bool ShowGpu { get; set; } = true;
    public bool ShowMemory { get; set; } = true;
    public bool ShowPing { get; set; } = true;
    public OverlayPosition Position { get; set; } = OverlayPosition.BottomRight;
    public bool HasCustomPosition { get; set; }
    public int CustomX { get; set; }
    public int CustomY { get; set; }
}

public sealed class SavedOverlayLayout
{
    public string Name { get; set; } = "";
    public OverlaySettings? Settings { get; set; }
}

public sealed class UserActionEntry
{
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string Action { get; set; } = "";
    public string Phase { get; set; } = "";
    public string? Details { get; set; }
}
