/*
 * Gates tweaks and explains the safety rules to the user. Validate returns a refusal message, or
 * null to allow the tweak, and Explain builds the list of notes shown for a profile. Both use
 * IsKernelProtected, a substring test on the profile's anti-cheat text.
 */
using DorneVik.Models;

namespace DorneVik.Services;

/// <summary>Central gate preventing changes that violate the game's anti-cheat, Windows, or security model.</summary>
public sealed class GameSafetyPolicyService {
    /// <summary>
    /// Ids are matched case-insensitively, and these tweaks are refused for every profile,
    /// including a null one.
    /// </summary>
    private static readonly HashSet<string> SecuritySensitiveTweaks = new(StringComparer.OrdinalIgnoreCase) { "vbs-hvci-off", "dynamic-tick-off", "global-timer-resolution", "memory-compression-off" };

    /// <summary>
    /// The blocklist is checked first. For kernel-protected profiles only restart-required tweaks
    /// get a message; every other case returns null.
    /// </summary>
    public string? Validate(Tweak tweak, GameProfile? profile = null) {
        if (SecuritySensitiveTweaks.Contains(tweak.Id)) return "DorneVik blocks this security or kernel-sensitive change to preserve anti-cheat and Windows integrity.";
        if (profile is not null && IsKernelProtected(profile)) {
            return tweak.RequiresRestart ? "This protected game requires a clean, non-tampered Windows and driver state. Restart-required system changes must be tested outside the session and kept only with explicit user approval." : null;
        }
        return null;
    }

    /// <summary>
    /// Order of notes: the three fixed notes, then the profile's anti-cheat text, the kernel note
    /// if it applies, the verification note, and each NeverDo entry prefixed with "FORBIDDEN". A
    /// null profile yields only the three fixed notes.
    /// </summary>
    public List<string> Explain(GameProfile? profile) {
        var notes = new List<string> {
            "DorneVik never injects into, patches, attaches debugging tools to, or modifies a running game process.",
            "DorneVik never disables Secure Boot, TPM, Memory Integrity/VBS, driver signing, Defender, or anti-cheat services.",
            "System changes are made only after the game closes. Moderate and aggressive changes require a restore point; per-game changes are measured with a next-session retest."
        };
        if (profile is null) return notes;
        notes.Add(profile.AntiCheat);
        if (IsKernelProtected(profile)) notes.Add("Kernel anti-cheat policy: keep the game, launcher, security components and firmware protections unmodified.");
        notes.Add("The user must still verify that overlays, macro tools, driver utilities and mods are permitted; third-party anti-cheat policies can change.");
        notes.AddRange(profile.NeverDo.Select(item => $"FORBIDDEN: {item}"));
        return notes;
    }

    /// <summary>
    /// Any anti-cheat text containing "kernel" in any case returns true, for example "kernel-mode
    /// driver", while "user-mode only" returns false.
    /// </summary>
    public static bool IsKernelProtected(GameProfile profile) => profile.AntiCheat.Contains("Vanguard", StringComparison.OrdinalIgnoreCase)
        || profile.AntiCheat.Contains("RICOCHET", StringComparison.OrdinalIgnoreCase)
        || profile.AntiCheat.Contains("BattlEye", StringComparison.OrdinalIgnoreCase)
        || profile.AntiCheat.Contains("kernel", StringComparison.OrdinalIgnoreCase);
}
