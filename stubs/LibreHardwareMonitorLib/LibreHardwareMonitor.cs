/*
 * Stand-in for LibreHardwareMonitorLib, which is not served here and whose ring-0 driver needs
 * Windows. It holds only the members DorneVik's HardwareMonitorService calls and reads this
 * machine's real figures: CPU load from /proc/stat (over the time since the previous Update), the
 * CPU clock from /proc/cpuinfo, memory from /proc/meminfo, and temperatures from the kernel's
 * thermal zones in /sys/class/thermal where there are any (zones named for the CPU or its package
 * belong to the CPU, the rest to the board). GPU, storage, network, fans and power have no source
 * here, so they are absent.
 */
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network }

public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Data, SmallData, Throughput, TimeSpan, Energy }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        Hardware.Clear();
        var zones = Directory.Exists("/sys/class/thermal")
            ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*").Where(zone => File.Exists(Path.Combine(zone, "temp"))).ToList()
            : [];
        var cpuZones = zones.Where(IsCpuZone).ToList();
        if (IsCpuEnabled && File.Exists("/proc/stat")) Hardware.Add(new Cpu(cpuZones));
        if (IsMemoryEnabled && File.Exists("/proc/meminfo")) Hardware.Add(new Memory());
        if (IsMotherboardEnabled && zones.Count > cpuZones.Count) Hardware.Add(new Board(zones.Except(cpuZones)));
    }

    public void Close() => Hardware.Clear();

    private static bool IsCpuZone(string zone)
    {
        var type = ZoneType(zone);
        return type.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("pkg", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static string ZoneType(string zone)
    {
        try { return File.ReadAllText(Path.Combine(zone, "type")).Trim(); }
        catch (IOException) { return Path.GetFileName(zone); }
    }

    /// <summary>Degrees Celsius of a thermal zone (the kernel gives millidegrees), null when unreadable.</summary>
    internal static float? ZoneTemperature(string zone)
    {
        try { return float.Parse(File.ReadAllText(Path.Combine(zone, "temp")).Trim()) / 1000f; }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException) { return null; }
    }
}

/// <summary>A reading with the lowest and highest values it has had since the hardware was opened.</summary>
internal sealed class Sensor(string name, SensorType type) : ISensor
{
    public string Name { get; } = name;
    public SensorType SensorType { get; } = type;
    public float? Value { get; private set; }
    public float? Min { get; private set; }
    public float? Max { get; private set; }

    public void Set(float? value)
    {
        Value = value;
        if (value is not { } v) return;
        Min = Min is { } min ? Math.Min(min, v) : v;
        Max = Max is { } max ? Math.Max(max, v) : v;
    }
}

internal abstract class Hardware(string name, HardwareType type) : IHardware
{
    public string Name { get; } = name;
    public HardwareType HardwareType { get; } = type;
    public ISensor[] Sensors { get; protected set; } = [];
    public IHardware[] SubHardware { get; } = [];
    public abstract void Update();

    /// <summary>The number after "key:" on the first line of a /proc file that starts with key, or null.</summary>
    protected static float? ProcValue(string file, string key)
    {
        var line = File.ReadLines(file).FirstOrDefault(l => l.StartsWith(key, StringComparison.Ordinal));
        var text = line?.Substring(line.IndexOf(':') + 1).Trim().Split(' ')[0];
        return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}

internal sealed class Cpu : Hardware
{
    private readonly Sensor _load = new("CPU Total", SensorType.Load);
    private readonly Sensor _clock = new("Core #1", SensorType.Clock);
    private readonly (string Zone, Sensor Sensor)[] _temperatures;
    private ulong _busy, _total;

    public Cpu(IEnumerable<string> zones) : base(ModelName(), HardwareType.Cpu)
    {
        _temperatures = zones.Select(zone =>
        {
            var type = Computer.ZoneType(zone);
            return (zone, new Sensor(type.IndexOf("pkg", StringComparison.OrdinalIgnoreCase) >= 0 ? "CPU Package" : $"Core ({type})", SensorType.Temperature));
        }).ToArray();
        Sensors = [_load, _clock, .. _temperatures.Select(t => t.Sensor)];
    }

    /// <summary>The load is the share of non-idle time since the previous Update (since boot at the first).</summary>
    public override void Update()
    {
        var fields = File.ReadLines("/proc/stat").First().Split([' '], StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Take(8).Select(ulong.Parse).ToArray();
        // user nice system idle iowait irq softirq steal: idle and iowait are the idle time.
        var total = (ulong)fields.Sum(f => (decimal)f);
        var busy = total - fields[3] - fields[4];
        if (total > _total) _load.Set(100f * (busy - _busy) / (total - _total));
        (_busy, _total) = (busy, total);
        _clock.Set(ProcValue("/proc/cpuinfo", "cpu MHz"));
        foreach (var (zone, sensor) in _temperatures) sensor.Set(Computer.ZoneTemperature(zone));
    }

    private static string ModelName()
    {
        var line = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal)) : null;
        return line?.Substring(line.IndexOf(':') + 1).Trim() ?? "CPU";
    }
}

internal sealed class Memory : Hardware
{
    private const float KbPerGb = 1024f * 1024f;
    private readonly Sensor _used = new("Memory Used", SensorType.Data);
    private readonly Sensor _available = new("Memory Available", SensorType.Data);
    private readonly Sensor _load = new("Memory", SensorType.Load);

    public Memory() : base("Memory", HardwareType.Memory) => Sensors = [_used, _available, _load];

    public override void Update()
    {
        var total = ProcValue("/proc/meminfo", "MemTotal");
        var available = ProcValue("/proc/meminfo", "MemAvailable");
        if (total is not > 0 || available is null) return;
        _used.Set((total - available) / KbPerGb);
        _available.Set(available / KbPerGb);
        _load.Set(100f * (total - available) / total);
    }
}

internal sealed class Board : Hardware
{
    private readonly (string Zone, Sensor Sensor)[] _temperatures;

    public Board(IEnumerable<string> zones) : base("Motherboard", HardwareType.Motherboard)
    {
        _temperatures = zones.Select(zone => (zone, new Sensor(Computer.ZoneType(zone), SensorType.Temperature))).ToArray();
        Sensors = _temperatures.Select(t => (ISensor)t.Sensor).ToArray();
    }

    public override void Update()
    {
        foreach (var (zone, sensor) in _temperatures) sensor.Set(Computer.ZoneTemperature(zone));
    }
}
