/*
 * The Windows desktop, kernel and XInput calls the services make: the foreground window and its
 * owner, title and rectangle (user32), a process's I/O counters (kernel32), the four XInput pad
 * slots with their battery, and the dark title bar and control theme (dwmapi, uxtheme), whose
 * wrappers never throw. Off Windows, stubs/native stands in for user32, kernel32 and xinput1_4.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DorneVik.Native;

internal static class NativeMethods
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IO_COUNTERS
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger, bRightTrigger;
        public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XINPUT_BATTERY_INFORMATION
    {
        public byte BatteryType, BatteryLevel;
    }

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    // "kernel32" without ".dll": Mono's own config maps "kernel32.dll" into the runtime itself,
    // which holds no GetProcessIoCounters; Windows resolves both names alike.
    [DllImport("kernel32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetProcessIoCounters(IntPtr hProcess, out IO_COUNTERS counters);

    [DllImport("xinput1_4.dll")]
    public static extern uint XInputGetState(uint userIndex, out XINPUT_STATE state);

    [DllImport("xinput1_4.dll")]
    public static extern uint XInputGetBatteryInformation(uint userIndex, byte devType, out XINPUT_BATTERY_INFORMATION information);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string? subAppName, string? subIdList);

    public static string BatteryTypeName(byte type) => type switch
    {
        0 => "Disconnected",
        1 => "Wired",
        2 => "Alkaline",
        3 => "NiMH",
        _ => "Unknown",
    };

    public static string BatteryLevelName(byte level) => level switch
    {
        0 => "Empty",
        1 => "Low",
        2 => "Medium",
        3 => "Full",
        _ => "Unknown",
    };

    /// <summary>Asks DWM for the dark title bar; false where DWM or the attribute is missing.</summary>
    public static bool TryEnableModernWindowChrome(IntPtr hWnd)
    {
        try
        {
            var enabled = 1;
            return DwmSetWindowAttribute(hWnd, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int)) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Gives a control the dark Explorer theme (dark scrollbars); false where uxtheme is missing.</summary>
    public static bool TryApplyDarkControlTheme(IntPtr hWnd)
    {
        try
        {
            return SetWindowTheme(hWnd, "DarkMode_Explorer", null) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
