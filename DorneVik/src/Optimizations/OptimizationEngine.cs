/*
 * Applies, disables and reverts catalog tweaks under one lock. Each change is checked by polling
 * the tweak's own detection, and it is undone when Windows does not reach the expected state or
 * the journal cannot be written. The ids of tweaks this engine applied are kept in memory and
 * written as a JSON list to the data directory after every change. The constructor loads that list
 * once, so RestoreDefaults can still revert exactly those tweaks after a restart. Presets are
 * fixed id lists picked by catalog risk level, and ApplyPreset sends each id through Apply, so the
 * license and safety gates still hold.
 */
using System.Text.Json;
using DorneVik.Licensing;
using DorneVik.Models;

namespace DorneVik.Optimizations;

/// <summary>
/// Applies and reverts optimizations with a persisted journal, so "Restore defaults" can undo
/// exactly what this app changed — including across reboots.
/// </summary>
public sealed class OptimizationEngine
{
    private readonly string _journalPath;
    /// <summary>
    /// Ids this engine applied and verified. A HashSet collapses duplicates, and each change to it
    /// is followed by SaveJournal so the file matches it.
    /// </summary>
    private readonly HashSet<string> _appliedByUs = new();
    /// <summary>
    /// One lock guards every change and every read of _appliedByUs. C# locks are reentrant, so
    /// ApplyPreset and RestoreDefaults can call Apply and Revert while already holding it.
    /// </summary>
    private readonly object _mutationLock = new();

    /// <summary>
    /// Set by a failed journal load or save and cleared by the next successful save.
    /// </summary>
    public string? LastPersistenceError { get; private set; }

    public OptimizationEngine(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _journalPath = Path.Combine(dataDirectory, "applied-tweaks.json");
        // A missing file leaves the set empty. A read or parse error only sets
        // LastPersistenceError, so construction still succeeds.
        LoadJournal();
    }

    public LicenseTier LicenseTier { get; set; }

    public IReadOnlyList<Tweak> Tweaks => TweakCatalog.All;
    public IReadOnlyList<Preset> Presets => PresetCatalog.All;

    public TweakState GetState(Tweak tweak)
    {
        // Any exception thrown by detection becomes Unknown, so callers never see it.
        try { return tweak.Detect(); }
        catch { return TweakState.Unknown; }
    }

    public string? Apply(Tweak tweak)
    {
        lock (_mutationLock)
        {
            // The license check runs before the safety check. Both return before anything on the
            // system is touched.
            if (tweak.RequiresPro && !LicenseTier.IsPaid())
                return "This change requires DorneVik Pro. The Free license can monitor, diagnose, and apply only simple reversible fixes.";

            // Hard safety gate: never weaken security controls, whatever the catalog says.
            if (IsForbidden(tweak.Id))
                return "Blocked by DorneVik safety policy: this change can weaken Windows security or conflict with anti-cheat.";

            try
            {
                tweak.Apply();
                // Checks the state up to five times over about one second.
                var observed = WaitForState(tweak, TweakState.Applied);
                if (observed != TweakState.Applied)
                {
                    // On a mismatch the tweak is reverted and nothing is added to the journal.
                    TryRollback(tweak);
                    return "Windows did not enter the requested state. " +
                           $"Detected {observed}; the change was rolled back. No success was recorded.";
                }

                // The id is added before saving because SaveJournal writes out the current set. If
                // the save fails, the id is removed again, so memory matches the unchanged file.
                _appliedByUs.Add(tweak.Id);
                if (!SaveJournal())
                {
                    TryRollback(tweak);
                    _appliedByUs.Remove(tweak.Id);
                    return "The change was rolled back because DorneVik could not persist its rollback journal.";
                }
                return null;
            }
            catch (Exception ex)
            {
                // An exception from Apply or WaitForState is returned as the error text, and no
                // journal entry is made.
                return ex.Message;
            }
        }
    }

    public string? Revert(Tweak tweak)
    {
        lock (_mutationLock)
        {
            try
            {
                // Revert is not verified by detection. The id is removed from the set even if this
                // engine never applied the tweak.
                tweak.Revert();
                _appliedByUs.Remove(tweak.Id);
                // If the save fails, the file still lists the id until a later save succeeds.
                if (!SaveJournal())
                    return "The change was reverted, but DorneVik could not update its rollback journal.";
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>Disable an opt-in posture/placebo control without touching Windows defaults.</summary>
    public string? Disable(Tweak tweak)
    {
        lock (_mutationLock)
        {
            if (!tweak.SupportsDisable)
                return "This recommendation is the Windows default and does not have a separate off state.";
            try
            {
                (tweak.Disable ?? tweak.Revert)();
                var observed = WaitForState(tweak, TweakState.NotApplied);
                if (observed != TweakState.NotApplied)
                {
                    // If the off state is not reached, the tweak is applied again to restore the
                    // previous setting.
                    TryReapply(tweak);
                    return "Windows did not leave the requested state. " +
                           $"Detected {observed}; the previous setting was restored. No success was recorded.";
                }

                _appliedByUs.Remove(tweak.Id);
                if (!SaveJournal())
                    return "The change was disabled, but DorneVik could not update its rollback journal.";
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>Apply a whole preset. Returns (applied, errors, anyNeedsRestart).</summary>
    public (int applied, List<string> errors, bool needsRestart) ApplyPreset(Preset preset)
    {
        lock (_mutationLock)
        {
        int applied = 0;
        var errors = new List<string>();
        bool needsRestart = false;
        foreach (var id in preset.TweakIds)
        {
            // Ids that are not in the catalog are skipped silently and not counted as errors.
            var tweak = Tweaks.FirstOrDefault(t => t.Id == id);
            if (tweak is null) continue;
            // This check repeats the one in Apply so the error message can carry the tweak's name.
            if (tweak.RequiresPro && !LicenseTier.IsPaid())
            {
                errors.Add(tweak.Name + ": DorneVik Pro required");
                continue;
            }
            var error = Apply(tweak);
            // needsRestart becomes true as soon as any successfully applied tweak requires a
            // restart.
            if (error is null) { applied++; needsRestart |= tweak.RequiresRestart; }
            else errors.Add(tweak.Name + ": " + error);
        }
        return (applied, errors, needsRestart);
        }
    }

    /// <summary>Revert everything DorneVik changed. Returns (reverted, errors).</summary>
    public (int reverted, List<string> errors) RestoreDefaults()
    {
        lock (_mutationLock)
        {
        int reverted = 0;
        var errors = new List<string>();
        // The loop works on a copy because Revert removes ids from the set, and changing a HashSet
        // while enumerating it throws.
        foreach (var id in _appliedByUs.ToList())
        {
            var tweak = Tweaks.FirstOrDefault(t => t.Id == id);
            // Ids the catalog no longer contains are dropped without counting. Only the final save
            // writes this removal to the file.
            if (tweak is null) { _appliedByUs.Remove(id); continue; }
            var error = Revert(tweak);
            if (error is null) reverted++; else errors.Add(tweak.Name + ": " + error);
        }
        // Saves once more so the dropped ids are persisted even if no Revert ran.
        if (!SaveJournal())
            errors.Add("Rollback journal update: " + LastPersistenceError);
        return (reverted, errors);
        }
    }

    public bool WasAppliedByUs(string tweakId) { lock (_mutationLock) return _appliedByUs.Contains(tweakId); }

    /// <summary>
    /// An exact, case-sensitive id match, checked no matter what the catalog says about the tweak.
    /// </summary>
    private static bool IsForbidden(string id) => id == "vbs-hvci-off";

    private static TweakState WaitForState(Tweak tweak, TweakState expected)
    {
        // Some Windows changes, notably Memory Integrity, become visible only after the
        // settings owner refreshes. Bounded polling verifies actual state instead of guessing.
        var observed = TweakState.Unknown;
        // With five attempts and no sleep after the last one, Detect runs at roughly 0, 250, 500,
        // 750 and 1000 ms, and the method returns as soon as the state matches.
        for (var i = 0; i < 5; i++)
        {
            try { observed = tweak.Detect(); }
            catch { observed = TweakState.Unknown; }
            if (observed == expected) return observed;
            if (i < 4) Thread.Sleep(250);
        }
        return observed;
    }

    /// <summary>
    /// Errors are swallowed so that the caller's message stays the reported outcome.
    /// </summary>
    private static void TryRollback(Tweak tweak)
    {
        try { tweak.Revert(); } catch { /* earlier outcome remains authoritative */ }
    }

    private static void TryReapply(Tweak tweak)
    {
        try { tweak.Apply(); } catch { /* earlier outcome remains authoritative */ }
    }

    private void LoadJournal()
    {
        try
        {
            if (File.Exists(_journalPath))
            {
                var ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_journalPath));
                // Ids are added to the existing set. A JSON null deserializes to null and adds
                // nothing.
                if (ids != null) foreach (var id in ids) _appliedByUs.Add(id);
            }
        }
        catch (Exception ex)
        {
            LastPersistenceError = ex.Message;
        }
    }

    private bool SaveJournal()
    {
        try
        {
            // Overwrites the whole file with an indented JSON array of ids.
            File.WriteAllText(_journalPath,
                JsonSerializer.Serialize(_appliedByUs.ToList(),
                    new JsonSerializerOptions { WriteIndented = true }));
            LastPersistenceError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastPersistenceError = ex.Message;
            return false;
        }
    }
}

public static class PresetCatalog
{
    /// <summary>
    /// Each list is built once, in catalog order, when the class is first used. The second and
    /// third presets select the same Safe and Moderate tweaks and differ only in name and
    /// description.
    /// </summary>
    public static IReadOnlyList<Preset> All { get; } = new List<Preset>
    {
        new()
        {
            Name = "Safe Essentials",
            Description = "Only vendor-recommended, zero-risk settings. A good start for every PC: Game Mode, HAGS, GameDVR off, mouse acceleration off, high-performance power, windowed-game optimizations.",
            TweakIds = TweakCatalog.All.Where(t => t.Risk == RiskLevel.Safe).Select(t => t.Id).ToList(),
        },
        new()
        {
            Name = "Competitive (Recommended)",
            Description = "Everything in Safe Essentials plus measured-benefit system tweaks: network throttling off, Nagle off, MMCSS priorities, core parking off, foreground scheduler boost, SysMain off. Keeps security features intact.",
            TweakIds = TweakCatalog.All.Where(t => t.Risk == RiskLevel.Safe || t.Risk == RiskLevel.Moderate).Select(t => t.Id).ToList(),
        },
        new()
        {
            Name = "Measured Competitive",
            Description = "Safe and moderate changes only. Secure Boot, TPM, HVCI/VBS, driver signing, anti-cheat services and kernel behavior are never changed. Retest before keeping a preset.",
            TweakIds = TweakCatalog.All.Where(t => t.Risk == RiskLevel.Safe || t.Risk == RiskLevel.Moderate).Select(t => t.Id).ToList(),
        },
    };
}
