/*
 * Opens one LibreHardwareMonitor Computer with every hardware group enabled, and on each Read
 * refreshes the whole hardware tree and folds its sensor values into a new HardwareSnapshot. Read
 * walks each top-level hardware item and updates it and its sub-hardware. It then hands the item
 * to a type-specific reader that picks headline figures by sensor type and name, and adds every
 * sensor that has a value to the snapshot's full list. Read calls are serialized by a lock around
 * the shared Computer. If opening fails, LastError keeps the reason and Read returns empty
 * snapshots.
 */
using LibreHardwareMonitor.Hardware;
using DorneVik.Models;
using System;

namespace DorneVik.Services;

/// <summary>
/// Reads live hardware sensors through LibreHardwareMonitorLib.
/// </summary>
public sealed class HardwareMonitorService : IDisposable
{
    /// <summary>
    /// Assigned only in the constructor, and set to null when opening failed, so every later call
    /// treats the hardware as absent.
    /// </summary>
    private readonly LibreHardwareMonitor.Hardware.Computer? _computer;
    /// <summary>
    /// True only after Open returned; Dispose clears it, so a second Dispose returns early.
    /// </summary>
    private bool _open;

    /// <summary>
    /// Set only when construction fails, to the innermost exception's message; it stays null on
    /// success.
    /// </summary>
    public string? LastError { get; private set; }
    /// <summary>
    /// Keeps two Read calls from updating and reading the hardware tree at the same time.
    /// </summary>
    private readonly object _lock = new();

    public HardwareMonitorService()
    {
        try
        {
            _computer = new LibreHardwareMonitor.Hardware.Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsStorageEnabled = true,
                IsNetworkEnabled = true,
                IsControllerEnabled = true,
                IsBatteryEnabled = true,
                IsPsuEnabled = true
            };
            _computer.Open();
            // Set after Open, so an Open that throws leaves the flag false.
            _open = true;
        }
        catch (Exception ex)
        {
            // The base exception is used so a wrapping exception's message does not hide the
            // actual cause.
            LastError = ex.GetBaseException().Message;
            _computer = null;
        }
    }

    public HardwareSnapshot Read()
    {
        lock (_lock)
        {
            var snap = new HardwareSnapshot();
            // Without an open Computer the snapshot is returned as constructed, with no sensor
            // values filled in.
            if (!_open || _computer is null) return snap;

            foreach (var hw in _computer.Hardware)
            {
                // Updated before any reader runs so values are current; sub-hardware is refreshed
                // too because the motherboard reader and ReadEverySensor descend into it.
                UpdateHardwareTree(hw);
                // Controller, battery and PSU hardware match no case, so they fill no headline
                // fields, but their sensors still reach the full list below.
                switch (hw.HardwareType)
                {
                    case HardwareType.Cpu:
                        ReadCpu(hw, snap);
                        break;
                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAmd:
                    case HardwareType.GpuIntel:
                        ReadGpu(hw, snap);
                        break;
                    case HardwareType.Memory:
                        ReadMemory(hw, snap);
                        break;
                    case HardwareType.Motherboard:
                        ReadMotherboard(hw, snap);
                        break;
                    case HardwareType.Storage:
                        ReadStorage(hw, snap);
                        break;
                    case HardwareType.Network:
                        ReadNetwork(hw, snap);
                        break;
                }

                // Every sensor exposed by every hardware.
                ReadEverySensor(hw, snap);
            }

            return snap;
        }
    }

    /// <summary>
    /// Load, clock and power use plain assignment, so when several sensors match, the last one in
    /// sensor order wins.
    /// </summary>
    private static void ReadCpu(IHardware hw, HardwareSnapshot snap)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;
            float v = s.Value.Value;
            switch (s.SensorType)
            {
                case SensorType.Load:
                    if (s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase))
                        snap.CpuLoadPercent = v;
                    break;
                case SensorType.Temperature:
                    // A Package or Tctl sensor always overwrites the value. A per-core sensor is
                    // used only while the field is still 0, so the first core wins: with Core #1
                    // at 45 and Core #2 at 50 and no package sensor, the result is 45.
                    if (s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)
                        || s.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase)
                        || s.Name.Contains("Core (Tctl/Tdie)", StringComparison.OrdinalIgnoreCase))
                        snap.CpuTempC = v;
                    else if (snap.CpuTempC == 0 && s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))
                        snap.CpuTempC = Math.Max(snap.CpuTempC, v);
                    break;
                case SensorType.Clock:
                    if (s.Name.EndsWith("Core #1", StringComparison.OrdinalIgnoreCase))
                        snap.CpuClockMhz = v;
                    break;
                case SensorType.Power:
                    if (s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase))
                        snap.CpuPowerWatts = v;
                    break;
                case SensorType.Fan:
                    // Takes the highest CPU fan speed; the motherboard reader can raise this same
                    // field later.
                    snap.CpuFanRpm = Math.Max(snap.CpuFanRpm, v);
                    break;
            }
        }
    }

    /// <summary>
    /// Several GPUs write into the same fields: the Math.Max fields keep the highest value across
    /// cards, and plain assignments keep the last card read.
    /// </summary>
    private static void ReadGpu(IHardware hw, HardwareSnapshot snap)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;
            float v = s.Value.Value;
            switch (s.SensorType)
            {
                case SensorType.Load:
                    if (s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))
                        snap.GpuLoadPercent = Math.Max(snap.GpuLoadPercent, v);
                    break;
                case SensorType.Temperature:
                    // Hot Spot is tested before Core, so a hot spot sensor is never taken as the
                    // core temperature.
                    if (s.Name.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase))
                        snap.GpuHotspotTempC = v;
                    else if (s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))
                        snap.GpuTempC = v;
                    break;
                case SensorType.Clock:
                    if (s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))
                        snap.GpuCoreClockMhz = v;
                    else if (s.Name.Contains("Memory", StringComparison.OrdinalIgnoreCase))
                        snap.GpuMemoryClockMhz = v;
                    break;
                case SensorType.Power:
                    snap.GpuPowerWatts = Math.Max(snap.GpuPowerWatts, v);
                    break;
                case SensorType.SmallData:
                    // SmallData values are in megabytes, matching the MB unit given in SensorUnit.
                    if (s.Name.Contains("Memory Used", StringComparison.OrdinalIgnoreCase))
                        snap.GpuVramUsedMb = Math.Max(snap.GpuVramUsedMb, v);
                    else if (s.Name.Contains("Memory Total", StringComparison.OrdinalIgnoreCase))
                        snap.GpuVramTotalMb = Math.Max(snap.GpuVramTotalMb, v);
                    break;
                case SensorType.Fan:
                    snap.GpuFanRpm = Math.Max(snap.GpuFanRpm, v);
                    break;
            }
        }
    }

    /// <summary>
    /// Names must match exactly. Total is derived as used plus available, so it needs Memory Used
    /// to come first: 12.5 used and 19.5 available give 32. A second Memory item overwrites all
    /// three fields.
    /// </summary>
    private static void ReadMemory(IHardware hw, HardwareSnapshot snap)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;
            float v = s.Value.Value;
            if (s.SensorType == SensorType.Data && s.Name == "Memory Used")
                snap.RamUsedGb = v;
            else if (s.SensorType == SensorType.Data && s.Name == "Memory Available")
                snap.RamTotalGb = snap.RamUsedGb + v;
            else if (s.SensorType == SensorType.Load && s.Name == "Memory")
                snap.RamLoadPercent = v;
        }
    }

    private static void ReadMotherboard(IHardware hw, HardwareSnapshot snap)
    {
        ReadMotherboardSensors(hw, snap);
    }

    /// <summary>
    /// Recurses into sub-hardware, where board fan and temperature sensors can sit under a child
    /// chip.
    /// </summary>
    private static void ReadMotherboardSensors(IHardware hw, HardwareSnapshot snap)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;
            float v = s.Value.Value;
            // The first nonzero temperature found in the tree becomes the board temperature; a
            // reading of exactly 0 leaves the slot open for the next sensor.
            if (s.SensorType == SensorType.Temperature && snap.MotherboardTempC == 0)
                snap.MotherboardTempC = v;
            if (s.SensorType == SensorType.Fan)
            {
                // Pump is tested first, then CPU, and every other fan counts as a system fan; each
                // group keeps its highest speed.
                if (s.Name.Contains("Pump", StringComparison.OrdinalIgnoreCase))
                    snap.PumpRpm = Math.Max(snap.PumpRpm, v);
                else if (s.Name.Contains("CPU", StringComparison.OrdinalIgnoreCase))
                    snap.CpuFanRpm = Math.Max(snap.CpuFanRpm, v);
                else
                    snap.SystemFanRpm = Math.Max(snap.SystemFanRpm, v);
            }
        }
        foreach (var sub in hw.SubHardware) ReadMotherboardSensors(sub, snap);
    }

    /// <summary>
    /// Temperature and activity keep the highest value across drives, while read and write rates
    /// are summed across drives.
    /// </summary>
    private static void ReadStorage(IHardware hw, HardwareSnapshot snap)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;
            float v = s.Value.Value;
            if (s.SensorType == SensorType.Temperature)
                snap.StorageTempC = Math.Max(snap.StorageTempC, v);
            else if (s.SensorType == SensorType.Load && s.Name.Contains("Activity", StringComparison.OrdinalIgnoreCase))
                snap.StorageActivityPercent = Math.Max(snap.StorageActivityPercent, v);
            else if (s.SensorType == SensorType.Throughput && s.Name.Contains("Read", StringComparison.OrdinalIgnoreCase))
                snap.StorageReadMBps += v / (1024f * 1024f);
            else if (s.SensorType == SensorType.Throughput && s.Name.Contains("Write", StringComparison.OrdinalIgnoreCase))
                snap.StorageWriteMBps += v / (1024f * 1024f);
        }
    }

    private static void ReadNetwork(IHardware hw, HardwareSnapshot snap)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;
            float v = s.Value.Value;
            if (s.SensorType == SensorType.Throughput && s.Name.Contains("Upload", StringComparison.OrdinalIgnoreCase))
                snap.NetworkUploadKBps += v / 1024f;
            else if (s.SensorType == SensorType.Throughput && s.Name.Contains("Download", StringComparison.OrdinalIgnoreCase))
                snap.NetworkDownloadKBps += v / 1024f;
        }
    }

    /// <summary>
    /// Depth-first, so a parent is updated before its children.
    /// </summary>
    private static void UpdateHardwareTree(IHardware hardware)
    {
        hardware.Update();
        foreach (var sub in hardware.SubHardware) UpdateHardwareTree(sub);
    }

    /// <summary>
    /// Adds one entry for each sensor that has a value, across the whole sub-hardware tree; Min and
    /// Max are the extremes the library has recorded for that sensor.
    /// </summary>
    private static void ReadEverySensor(IHardware hardware, HardwareSnapshot snapshot)
    {
        foreach (var sensor in hardware.Sensors)
        {
            if (sensor.Value is null) continue;
            snapshot.Sensors.Add(new HardwareSensorReading
            {
                Hardware = hardware.Name,
                HardwareType = hardware.HardwareType.ToString(),
                Sensor = sensor.Name,
                SensorType = sensor.SensorType.ToString(),
                Unit = SensorUnit(sensor),
                Value = sensor.Value.Value,
                Min = sensor.Min,
                Max = sensor.Max
            });
        }
        foreach (var sub in hardware.SubHardware) ReadEverySensor(sub, snapshot);
    }

    /// <summary>
    /// Maps by sensor type only; unmapped types get an empty unit, and Throughput stays raw bytes
    /// per second here, unlike the converted snapshot fields.
    /// </summary>
    private static string SensorUnit(ISensor sensor)
    {
        return sensor.SensorType switch
        {
            SensorType.Temperature => "C",
            SensorType.Fan => "RPM",
            SensorType.Control or SensorType.Load => "%",
            SensorType.Clock => "MHz",
            SensorType.Power => "W",
            SensorType.Voltage => "V",
            SensorType.Current => "A",
            SensorType.Flow => "L/h",
            SensorType.Throughput => "B/s",
            SensorType.Data => "GB",
            SensorType.SmallData => "MB",
            SensorType.Energy => "Wh",
            SensorType.Frequency => "Hz",
            SensorType.TimeSpan => "s",
            _ => ""
        };
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (!_open || _computer is null) return;
            try
            {
                // The finally block clears the flag even if Close throws, so later Reads return
                // empty snapshots and a repeated Dispose returns early.
                _computer.Close();
            }
            finally
            {
                _open = false;
            }
        }
    }
}
