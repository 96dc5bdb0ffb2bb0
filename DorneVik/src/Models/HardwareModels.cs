/*
 * Data holders for the machine's hardware, drivers, displays, storage, game clients, Windows
 * gaming settings and game controllers. HardwareInventory gathers the non-controller types into
 * one object, and creates its nested GpuProfile and WindowsGaming objects up front so they are
 * never null by default. Apart from ControllerInfo.IsWireless there is no logic. Nullable DateTime
 * and bool properties let "not known" differ from a real value, while string properties fall back
 * to "" or "Unknown".
 */
namespace DorneVik.Models;

/// <summary>
/// Current and maximum refresh rates are stored separately, so a 144 Hz panel running at 60 Hz can
/// be described as 60 and 144.
/// </summary>
public sealed class MonitorInfo
{
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int RefreshRateHz { get; set; }
    public int MaximumRefreshRateHz { get; set; }
    public int BitsPerPixel { get; set; }
    public bool IsPrimary { get; set; }
}
/// <summary>
/// IsSsd and IsNvme are stored flags, not derived from MediaType or BusType, so the two sets of
/// fields can disagree.
/// </summary>
public sealed class StorageDeviceInfo
{
    public string Model { get; set; } = "";
    public double SizeGb { get; set; }
    public string MediaType { get; set; } = "";
    public string BusType { get; set; } = "";
    public string Connection { get; set; } = "";
    public string HealthStatus { get; set; } = "";
    public string FirmwareRevision { get; set; } = "";
    public int SpindleSpeedRpm { get; set; }
    public bool IsSsd { get; set; }
    public bool IsNvme { get; set; }
}
/// <summary>
/// FreePercent is stored, not computed. With TotalGb 500 and FreeGb 100 it should read 20, but
/// nothing here keeps the three values in step.
/// </summary>
public sealed class StorageVolumeInfo
{
    public string DriveLetter { get; set; } = "";
    public string Label { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public double TotalGb { get; set; }
    public double FreeGb { get; set; }
    public double FreePercent { get; set; }
}
public sealed class RamModuleInfo
{
    public string Slot { get; set; } = "";
    public string Bank { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public double CapacityGb { get; set; }
    public int RatedSpeedMhz { get; set; }
    public int ConfiguredSpeedMhz { get; set; }
}
/// <summary>
/// Date and IsSigned are nullable. Null means the value was not known, which differs from an
/// unsigned driver (false) or any real date.
/// </summary>
public sealed class DriverInfo
{
    public string DeviceClass { get; set; } = "";
    public string Device { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime? Date { get; set; }
    public bool? IsSigned { get; set; }
    public string Provider { get; set; } = "";
}
/// <summary>
/// LibraryPaths starts empty; Running is a stored flag, not checked live.
/// </summary>
public sealed class GameClientInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public bool Running { get; set; }
    public List<string> LibraryPaths { get; set; } = [];
    public string OptimizationNotes { get; set; } = "";
}
public sealed class GpuSoftwareInfo
{
    public string Vendor { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public bool Running { get; set; }
}
/// <summary>
/// The Supports flags default to false and the URLs to null, so a freshly created profile claims no
/// features and no links.
/// </summary>
public sealed class GpuVendorProfile
{
    public string Vendor { get; set; } = "";
    public bool SupportsReflex { get; set; }
    public bool SupportsDlss { get; set; }
    public bool SupportsXess { get; set; }
    public bool SupportsFsr { get; set; }
    public string? DriverDownloadUrl { get; set; }
    public string? OfficialSettingsUrl { get; set; }
}
/// <summary>
/// HagsMode is an int, not a bool, so it can carry more than on/off; its values are not defined
/// here.
/// </summary>
public sealed class WindowsGamingState
{
    public bool GameModeEnabled { get; set; }
    public int HagsMode { get; set; }
    public bool WindowedOptimizationsEnabled { get; set; }
    public bool VrrOptimizationEnabled { get; set; }
    public bool AutoHdrEnabled { get; set; }
    public bool HdrActive { get; set; }
}
/// <summary>
/// An inventory built with new() has empty strings, zero numbers, empty lists and fresh nested
/// objects. Code reading it therefore needs no null checks except for the nullable dates.
/// </summary>
public sealed class HardwareInventory
{
    public string OsVersion { get; set; } = "";
    public string OsBuild { get; set; } = "";
    public string OsArchitecture { get; set; } = "";
    public string BiosMode { get; set; } = "";
    public bool SecureBootEnabled { get; set; }
    public bool TpmPresent { get; set; }
    public string SystemType { get; set; } = "";
    public bool IsVirtualMachine { get; set; }
    public DateTime? LastBootTime { get; set; }
    /// <summary>
    /// Defaults to "Unknown" rather than "", unlike the other strings in this class.
    /// </summary>
    public string ActivePowerPlan { get; set; } = "Unknown";
    public bool GameModeEnabled { get; set; }
    /// <summary>
    /// An int, like WindowsGamingState.HagsMode; the class itself does not relate the two.
    /// </summary>
    public int HardwareGpuSchedulingMode { get; set; }
    public string CpuName { get; set; } = "";
    public int CpuCores { get; set; }
    public int CpuThreads { get; set; }
    public double CpuMaxClockGhz { get; set; }
    public string CpuSocket { get; set; } = "";
    public int CpuAddressWidth { get; set; }
    public int CpuL2CacheKb { get; set; }
    public int CpuL3CacheKb { get; set; }
    public bool CpuVirtualizationFirmwareEnabled { get; set; }
    public string GpuName { get; set; } = "";
    public double GpuVramGb { get; set; }
    public string GpuDacType { get; set; } = "";
    public string GpuDriverVersion { get; set; } = "";
    public DateTime? GpuDriverDate { get; set; }
    public string GpuStatus { get; set; } = "";
    public int GpuCurrentBitsPerPixel { get; set; }
    public string MotherboardManufacturer { get; set; } = "";
    public string MotherboardModel { get; set; } = "";
    public string BiosVersion { get; set; } = "";
    public DateTime? BiosDate { get; set; }
    public double RamTotalGb { get; set; }
    public int RamSticks { get; set; }
    public int RamSpeedMhz { get; set; }
    public int RamConfiguredSpeedMhz { get; set; }
    public string RamChannelConfig { get; set; } = "";
    public string NetworkAdapterName { get; set; } = "";
    public double NetworkLinkSpeedMbps { get; set; }
    public bool IsWifi { get; set; }
    public string NetworkDriverVersion { get; set; } = "";
    public DateTime? NetworkDriverDate { get; set; }
    public bool PageFileSystemManaged { get; set; }
    public List<StorageDeviceInfo> StorageDevices { get; set; } = [];
    public List<StorageVolumeInfo> StorageVolumes { get; set; } = [];
    public List<RamModuleInfo> RamModules { get; set; } = [];
    public List<MonitorInfo> Monitors { get; set; } = [];
    public List<GameClientInfo> GameClients { get; set; } = [];
    public List<GpuSoftwareInfo> GpuSoftware { get; set; } = [];
    /// <summary>
    /// Both nested objects are created when the inventory is, so GpuProfile.Vendor and
    /// WindowsGaming.GameModeEnabled can be read without a null check.
    /// </summary>
    public GpuVendorProfile GpuProfile { get; set; } = new();
    public WindowsGamingState WindowsGaming { get; set; } = new();
    public List<DriverInfo> Drivers { get; set; } = [];
    public List<SystemSettingInfo> GamingSettings { get; set; } = [];
    /// <summary>
    /// Starts empty; it is a separate list from any warnings on a SystemDiagnosticSnapshot.
    /// </summary>
    public List<string> CollectionWarnings { get; set; } = [];
}

/// <summary>
/// BatteryType and BatteryLevel default to "Unknown". That default makes IsWireless false until a
/// battery type is set.
/// </summary>
public sealed class ControllerInfo
{
    public int Index { get; set; }
    public bool Connected { get; set; }
    public uint PacketNumber { get; set; }
    public double DriverPollMicroseconds { get; set; }
    public bool SupportsRumble { get; set; }
    public bool SupportsTriggers { get; set; }
    public string BatteryType { get; set; } = "Unknown";
    public string BatteryLevel { get; set; } = "Unknown";
    /// <summary>
    /// True only when Connected and BatteryType is exactly "Alkaline" or "NiMH", compared
    /// case-sensitively. For example, a connected pad with the default "Unknown" reads as not
    /// wireless, and a disconnected pad reads false whatever its battery type.
    /// </summary>
    public bool IsWireless => Connected && BatteryType is "Alkaline" or "NiMH";
}

public sealed class ControllerDeviceInfo
{
    public string Name { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Driver { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public DateTime? DriverDate { get; set; }
    public bool? DriverSigned { get; set; }
    public string DeviceStatus { get; set; } = "";
    public string VendorId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public bool SupportsRumble { get; set; }
    public bool SupportsTriggers { get; set; }
    public bool SupportsMotion { get; set; }
    public bool SupportsTouchpad { get; set; }
    public string RecommendedMode { get; set; } = "";
    public List<string> Guidance { get; set; } = [];
}

/// <summary>
/// One input reading with raw values, stick magnitudes and per-field deltas. The delta fields are
/// stored, not computed from a previous sample.
/// </summary>
public sealed class ControllerInputSample
{
    public DateTime TimestampUtc { get; set; }
    public double SessionElapsedMs { get; set; }
    public int ControllerIndex { get; set; }
    public uint PacketNumber { get; set; }
    public ushort Buttons { get; set; }
    public byte LeftTrigger { get; set; }
    public byte RightTrigger { get; set; }
    public short LeftStickX { get; set; }
    public short LeftStickY { get; set; }
    public short RightStickX { get; set; }
    public short RightStickY { get; set; }
    public float LeftStickMagnitude { get; set; }
    public float RightStickMagnitude { get; set; }
    public short LeftStickDeltaX { get; set; }
    public short LeftStickDeltaY { get; set; }
    public short RightStickDeltaX { get; set; }
    public short RightStickDeltaY { get; set; }
    /// <summary>
    /// Trigger deltas are ints because the difference of two byte readings spans -255 to 255, which
    /// a byte cannot hold.
    /// </summary>
    public int LeftTriggerDelta { get; set; }
    public int RightTriggerDelta { get; set; }
    public List<string> Actions { get; set; } = [];
}
