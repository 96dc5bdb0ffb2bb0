/*
 * Turns "HIVE\sub\path" strings into HKLM or HKCU keys and reads, writes or deletes single values
 * there. GetValue and GetSubKeyNames swallow exceptions and return null or an empty list. The
 * writers and DeleteValue let exceptions propagate so callers see the failure.
 */
using Microsoft.Win32;

namespace DorneVik.Optimizations;

/// <summary>Uniform access to HKLM/HKCU registry values.</summary>
internal static class RegistryHelper
{
    public static object? GetValue(string keyPath, string valueName)
    {
        try
        {
            var (hive, sub) = Split(keyPath);
            using var key = hive.OpenSubKey(sub);
            // Returns null when either the key or the value is missing.
            return key?.GetValue(valueName);
        }
        catch { return null; }
    }

    public static void SetDword(string keyPath, string valueName, int value)
    {
        var (hive, sub) = Split(keyPath);
        // CreateSubKey creates any missing keys along the path and opens the last one writable.
        using var key = hive.CreateSubKey(sub, true);
        key!.SetValue(valueName, value, RegistryValueKind.DWord);
    }

    public static void SetString(string keyPath, string valueName, string value)
    {
        var (hive, sub) = Split(keyPath);
        using var key = hive.CreateSubKey(sub, true);
        key!.SetValue(valueName, value, RegistryValueKind.String);
    }

    public static void DeleteValue(string keyPath, string valueName)
    {
        var (hive, sub) = Split(keyPath);
        using var key = hive.OpenSubKey(sub, true);
        // A missing key or value is not treated as an error.
        key?.DeleteValue(valueName, false);
    }

    public static IEnumerable<string> GetSubKeyNames(string keyPath)
    {
        try
        {
            var (hive, sub) = Split(keyPath);
            using var key = hive.OpenSubKey(sub);
            return key?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// The text before the first backslash names the hive, so "HKCU\Software\X" gives CurrentUser
    /// and "Software\X". A path without a backslash makes IndexOf return -1, and the range then
    /// throws. Any other hive name throws ArgumentException.
    /// </summary>
    private static (RegistryKey hive, string sub) Split(string keyPath)
    {
        var i = keyPath.IndexOf('\\');
        var root = keyPath[..i];
        var sub = keyPath[(i + 1)..];
        RegistryKey hive = root switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser,
            _ => throw new ArgumentException("Unsupported hive: " + root),
        };
        return (hive, sub);
    }
}
