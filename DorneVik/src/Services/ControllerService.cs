/*
 * Polls the four XInput player slots for connection, packet number, battery data and the time
 * taken by the state query, and turns those readings into advice strings. Device inventory passes
 * straight through to one ControllerInventoryService instance, so every ReadDevices call on this
 * object shares its two-minute cache.
 */
using System.Diagnostics;
using DorneVik.Models;
using DorneVik.Native;

namespace DorneVik.Services;

public sealed class ControllerService
{
    private readonly ControllerInventoryService _inventory = new();

    public IReadOnlyList<ControllerDeviceInfo> ReadDevices(bool force = false) => _inventory.Read(force);

    public IReadOnlyList<ControllerInfo> Poll()
    {
        var result = new List<ControllerInfo>(4);
        for (uint i = 0; i < 4; i++)
        {
            var c = new ControllerInfo { Index = (int)i };
            try
            {
                // Timing covers only the XInputGetState call; the stopwatch is stopped right after
                // a zero return, which XInput uses for success.
                var sw = Stopwatch.StartNew();
                if (NativeMethods.XInputGetState(i, out var state) == 0)
                {
                    sw.Stop();
                    c.Connected = true;
                    c.PacketNumber = state.dwPacketNumber;
                    c.DriverPollMicroseconds = sw.Elapsed.TotalMicroseconds;
                    c.SupportsRumble = true; // XInput devices support rumble in spec
                    c.SupportsTriggers = true;
                    // Battery fields are filled only when the pad is connected and the battery
                    // query also returns zero.
                    if (NativeMethods.XInputGetBatteryInformation(i, 0, out var bat) == 0)
                    {
                        c.BatteryType = NativeMethods.BatteryTypeName(bat.BatteryType);
                        c.BatteryLevel = NativeMethods.BatteryLevelName(bat.BatteryLevel);
                    }
                }
            }
            catch { }
            // A slot that throws or reports no pad is still added with Connected false, so the
            // list always holds four entries indexed 0 to 3.
            result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// Lazily yields text for connected pads only, numbered from 1; each gets a wireless or wired
    /// note, decided by IsWireless or a "Wired" battery type, plus the query time to one decimal
    /// place.
    /// </summary>
    public IEnumerable<string> GetAdvice(IReadOnlyList<ControllerInfo> controllers)
    {
        foreach (var c in controllers.Where(c => c.Connected))
        {
            if (c.IsWireless)
            {
                yield return $"Controller {c.Index + 1} is wireless ({c.BatteryType}). An official wireless dongle or USB cable usually has more consistent latency than Bluetooth; the actual end-to-end result is device and adapter dependent.";
                if (c.BatteryLevel is "Low" or "Empty")
                    yield return $"Controller {c.Index + 1} battery is {c.BatteryLevel}. Low battery on some pads increases wireless retransmissions and input lag.";
            }
            else if (c.BatteryType == "Wired")
            {
                yield return $"Controller {c.Index + 1} is wired - typically the most consistent low-latency path for that device.";
            }
            yield return $"Controller {c.Index + 1} local XInput driver query took {c.DriverPollMicroseconds:0.0} µs. This measures DorneVik-to-driver overhead, not game or radio latency.";
        }
    }
}
