/*
 * Builds a list of connected game controllers from WMI plug-and-play data and tags each one with
 * vendor, connection type, driver details, feature flags and advice text. Read first loads driver
 * version, date and signing state into a map keyed by device ID. It then walks every PnP entity,
 * keeps those whose name or ID matches controller keywords, and passes each to BuildDevice for
 * classification. The vendor and connection labels from the two classifiers decide both the
 * feature flags and which guidance lines are added. The sorted result is cached on the instance
 * and reused for two minutes unless the caller forces a refresh.
 */
using System.Management;
using DorneVik.Models;
using DorneVik.Native;

namespace DorneVik.Services;

public sealed class ControllerInventoryService
{
    /// <summary>
    /// The last result handed out by Read; each refresh replaces it with a new list rather than
    /// editing it.
    /// </summary>
    private IReadOnlyList<ControllerDeviceInfo> _cache = Array.Empty<ControllerDeviceInfo>();
    /// <summary>
    /// Starts at MinValue so the first call always misses the cache.
    /// </summary>
    private DateTime _lastRead = DateTime.MinValue;

    public IReadOnlyList<ControllerDeviceInfo> Read(bool force = false)
    {
        // A read within two minutes returns the same list even if devices were plugged in since;
        // pass force to bypass this.
        if (!force && DateTime.UtcNow - _lastRead < TimeSpan.FromMinutes(2)) return _cache;
        var devices = new List<ControllerDeviceInfo>();
        // Loaded before the PnP loop so each controller's driver data is one dictionary lookup
        // instead of a query per device.
        var driverDetails = ReadDriverDetails();
        try
        {
            const string query = "SELECT Name, DeviceID, Manufacturer, Service, Status FROM Win32_PnPEntity";
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    string name = mo["Name"]?.ToString() ?? "";
                    string deviceId = mo["DeviceID"]?.ToString() ?? "";
                    // Name and ID are joined so a keyword in either qualifies; for example, a
                    // plain name with XINPUT in its ID still passes.
                    if (!IsController(name + " " + deviceId)) continue;
                    var device = BuildDevice(name, mo["Manufacturer"]?.ToString() ?? "", deviceId, mo["Service"]?.ToString() ?? "");
                    device.DeviceStatus = mo["Status"]?.ToString() ?? "Unknown";
                    // Devices without a signed-driver row are left with whatever driver fields the
                    // model starts with.
                    if (driverDetails.TryGetValue(deviceId, out var details))
                    {
                        device.DriverVersion = details.Version;
                        device.DriverDate = details.Date;
                        device.DriverSigned = details.Signed;
                    }
                    // If WMI returns the same DeviceId twice, only the first is kept.
                    if (devices.All(d => d.DeviceId != device.DeviceId)) devices.Add(device);
                }
            }
        }
        catch { }
        // Sorts by the connection label text, which gives the group order "2.4 GHz wireless
        // receiver", "Bluetooth", "Unknown", "Wired USB", with names sorted inside each group.
        _cache = devices.OrderBy(d => d.ConnectionType).ThenBy(d => d.Name).ToList();
        _lastRead = DateTime.UtcNow;
        return _cache;
    }

    /// <summary>
    /// Plain case-insensitive substring test, so any device whose text contains one of these words
    /// counts, for example any name containing CONTROLLER.
    /// </summary>
    private static bool IsController(string text)
    {
        return text.Contains("XBOX", StringComparison.OrdinalIgnoreCase)
            || text.Contains("CONTROLLER", StringComparison.OrdinalIgnoreCase)
            || text.Contains("GAMEPAD", StringComparison.OrdinalIgnoreCase)
            || text.Contains("DUALSHOCK", StringComparison.OrdinalIgnoreCase)
            || text.Contains("DUALSENSE", StringComparison.OrdinalIgnoreCase)
            || text.Contains("JOYSTICK", StringComparison.OrdinalIgnoreCase)
            || text.Contains("NINTENDO", StringComparison.OrdinalIgnoreCase)
            || text.Contains("WIRELESS RECEIVER", StringComparison.OrdinalIgnoreCase)
            || text.Contains("XINPUT", StringComparison.OrdinalIgnoreCase);
    }

    private static ControllerDeviceInfo BuildDevice(string name, string manufacturer, string id, string driver)
    {
        string vendor = ClassifyVendor(name + " " + manufacturer + " " + id);
        string connection = ClassifyConnection(name, id);
        bool isPlayStation = vendor == "Sony";
        bool isNintendo = vendor == "Nintendo";
        bool isMicrosoft = vendor == "Microsoft";
        // SupportsRumble is true for the three known vendors, and otherwise whenever the name
        // alone passes IsController; because && binds tighter than ||, SupportsTriggers means
        // (Sony with DualSense in the name) or Microsoft or "adaptive" in the name.
        var device = new ControllerDeviceInfo
        {
            Name = name,
            Vendor = vendor,
            ConnectionType = connection,
            DeviceId = id,
            Driver = driver,
            SupportsRumble = isPlayStation || isNintendo || isMicrosoft || IsController(name),
            SupportsTriggers = isPlayStation && name.Contains("DualSense", StringComparison.OrdinalIgnoreCase) || isMicrosoft || name.Contains("adaptive", StringComparison.OrdinalIgnoreCase),
            SupportsMotion = isPlayStation || isNintendo,
            SupportsTouchpad = isPlayStation
        };
        // Takes the four hex digits after VID_ and PID_; for example, an ID containing
        // VID_abcd&PID_1234 gives VendorId ABCD and ProductId 1234, and a missing match leaves the
        // property unassigned.
        var ids = System.Text.RegularExpressions.Regex.Match(id, "VID_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var pid = System.Text.RegularExpressions.Regex.Match(id, "PID_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (ids.Success) device.VendorId = ids.Groups[1].Value.ToUpperInvariant();
        if (pid.Success) device.ProductId = pid.Groups[1].Value.ToUpperInvariant();
        if (isPlayStation)
        {
            // This checks only for exact "Wired USB", so receiver, Bluetooth and Unknown
            // connections all get the Bluetooth wording.
            device.RecommendedMode = connection == "Wired USB"
                ? "USB for lowest variability; Bluetooth/Steam Input only when cable-free play is more important."
                : "Use a nearby Bluetooth adapter with current drivers, or USB for lower input variability.";
            device.Guidance.Add("Steam Input, game support, DS4Windows, and native PlayStation support expose different mappings. Use one input layer only.");
            device.Guidance.Add("Gyro, touchpad, adaptive triggers and light-bar settings are game/vendor-specific; DorneVik does not inject or overwrite protected game input.");
        }
        else if (isMicrosoft)
        {
            device.RecommendedMode = connection.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)
                ? "Official Xbox Wireless Adapter or USB for the most consistent XInput path."
                : "Current wired USB/Xbox Wireless path is appropriate for low-latency play.";
            device.Guidance.Add("Keep Xbox controller firmware current through Xbox Accessories; remap/share profiles in that supported app.");
            device.Guidance.Add("Impulse triggers and vibration are per-game settings. Test reduced rumble when battery life or distraction matters.");
        }
        else if (isNintendo)
        {
            device.RecommendedMode = "Use USB or a stable Steam Input mapping for broad PC-game compatibility.";
            device.Guidance.Add("Native game support, Steam Input, and DirectInput can treat the button layout differently. Confirm prompts match the selected profile.");
            device.Guidance.Add("Motion aiming is game-specific; never infer gyro support from PnP connection state alone.");
        }
        else
        {
            device.RecommendedMode = "Prefer the manufacturer's USB/dongle mode and current signed driver.";
            device.Guidance.Add("A generic HID listing does not prove XInput, trigger, gyro, rumble, polling-rate, or low-latency capability.");
        }
        // Exact match on "Bluetooth", so Unknown connections get the wired and receiver sentence;
        // this line and the two after it are added for every vendor.
        device.Guidance.Add(connection == "Bluetooth"
            ? "Bluetooth can be affected by Wi-Fi 2.4 GHz interference, adapter quality, power saving and battery state. A wired or official 2.4 GHz dongle path is generally more deterministic."
            : "Wired and official 2.4 GHz receiver paths avoid common Bluetooth scheduling and coexistence variability.");
        device.Guidance.Add("Do not push 4-8 kHz polling unless the device explicitly supports it and the game/CPU gains are measured; extra polling can consume CPU.");
        device.Guidance.Add("The measured driver-poll time in DorneVik is local software overhead, not radio, controller, game-engine, display, or end-to-end latency.");
        return device;
    }

    /// <summary>
    /// Keys compare case-insensitively, so Read's lookup matches PnP IDs that differ from the
    /// driver rows only in letter case.
    /// </summary>
    private static Dictionary<string, (string Version, DateTime? Date, bool? Signed)> ReadDriverDetails()
    {
        var result = new Dictionary<string, (string Version, DateTime? Date, bool? Signed)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            const string query = "SELECT DeviceID, DriverVersion, DriverDate, IsSigned FROM Win32_PnPSignedDriver";
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                using (mo)
                {
                    string id = mo["DeviceID"]?.ToString() ?? "";
                    // A row with no device ID cannot be matched to a PnP entity, so it is skipped.
                    if (id.Length == 0) continue;
                    DateTime? driverDate = null;
                    // WMI datetimes begin with year, month and day digits, so only the first eight
                    // characters are parsed; shorter or unparsable text leaves the date null.
                    if (mo["DriverDate"] is string driverDateText && driverDateText.Length >= 8 &&
                        DateTime.TryParseExact(driverDateText[..8], "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var parsedDate))
                        driverDate = parsedDate;
                    // A later row for the same ID overwrites an earlier one; an IsSigned value
                    // that is not a bool is stored as null, meaning unknown.
                    result[id] = (
                        mo["DriverVersion"]?.ToString() ?? "",
                        driverDate,
                        mo["IsSigned"] is bool signed ? signed : null);
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Checks run Microsoft, then Sony, then Nintendo, each accepting an ID substring or a brand
    /// word; text that matches several, such as a name with both XBOX and SONY, is labelled
    /// Microsoft.
    /// </summary>
    private static string ClassifyVendor(string text)
    {
        if (text.Contains("045E", StringComparison.OrdinalIgnoreCase) || text.Contains("MICROSOFT", StringComparison.OrdinalIgnoreCase) || text.Contains("XBOX", StringComparison.OrdinalIgnoreCase)) return "Microsoft";
        if (text.Contains("054C", StringComparison.OrdinalIgnoreCase) || text.Contains("SONY", StringComparison.OrdinalIgnoreCase) || text.Contains("DUALSENSE", StringComparison.OrdinalIgnoreCase) || text.Contains("DUALSHOCK", StringComparison.OrdinalIgnoreCase)) return "Sony";
        if (text.Contains("057E", StringComparison.OrdinalIgnoreCase) || text.Contains("NINTENDO", StringComparison.OrdinalIgnoreCase)) return "Nintendo";
        return "Generic";
    }

    private static string ClassifyConnection(string name, string id)
    {
        // Bluetooth is tested first, so a Bluetooth-enumerated ID wins even if the name says
        // receiver.
        if (id.Contains("BTHENUM", StringComparison.OrdinalIgnoreCase) || id.Contains("BTHLEDEVICE", StringComparison.OrdinalIgnoreCase) || name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)) return "Bluetooth";
        // Only USB or HID IDs reach the name check: a wireless, receiver or dongle word in the
        // name marks a receiver, otherwise the device counts as wired, and any other bus gives
        // Unknown.
        if (id.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || id.StartsWith("HID", StringComparison.OrdinalIgnoreCase))
            return name.Contains("WIRELESS", StringComparison.OrdinalIgnoreCase) || name.Contains("RECEIVER", StringComparison.OrdinalIgnoreCase) || name.Contains("DONGLE", StringComparison.OrdinalIgnoreCase) ? "2.4 GHz wireless receiver" : "Wired USB";
        return "Unknown";
    }
}
