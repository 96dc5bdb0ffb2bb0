/*
 * Keeps the current overlay settings in memory and in one JSON file, with named layouts in a
 * second file that is re-read on every access to Layouts. Settings are copied with Clone on the
 * way in and out. Everything written first passes Validate, which throws on out-of-range
 * coordinates instead of clamping them. Loading a layout goes through Save, and imports merge into
 * the stored list by case-insensitive name.
 */
using DorneVik.Models;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DorneVik.Services;

/// <summary>Persists the user's selected metrics, placement, and named overlay layouts.</summary>
public sealed class OverlaySettingsService
{
    private readonly string _path;
    private readonly string _layoutsPath;
    private OverlaySettings _settings;

    public OverlaySettingsService(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "overlay-settings.json");
        _layoutsPath = Path.Combine(dataDirectory, "overlay-layouts.json");
        _settings = Load();
    }

    /// <summary>
    /// A copy, so a caller's edits take effect only after Save.
    /// </summary>
    public OverlaySettings Current => Clone(_settings);
    public string? LastWarning { get; private set; }

    public void Save(OverlaySettings settings)
    {
        // Validation throws before anything is written, and _settings changes only after the write
        // returns, so a rejected or failed save leaves both unchanged.
        var sanitized = Validate(Clone(settings));
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(sanitized, new JsonSerializerOptions { WriteIndented = true }));
        _settings = sanitized;
        LastWarning = null;
    }

    public IReadOnlyList<SavedOverlayLayout> Layouts
    {
        get
        {
            try
            {
                // Here a missing or unreadable file yields an empty list, which ExportLayouts then
                // treats as the stored content. SaveLayout and ImportLayouts call ReadStoredLayouts
                // directly, so an unreadable file throws there instead of being written over.
                return ReadStoredLayouts();
            }
            catch (JsonException)
            {
                LastWarning = "Saved overlay layouts could not be read; the last valid file is preserved.";
                return [];
            }
            catch (IOException)
            {
                LastWarning = "Saved overlay layouts are temporarily unavailable.";
                return [];
            }
        }
    }

    public void SaveLayout(string name)
    {
        var cleanName = name.Trim();
        if (cleanName.Length == 0) throw new ArgumentException("Enter a layout name.", nameof(name));
        if (cleanName.Length > 60) throw new ArgumentException("Keep layout names to 60 characters.", nameof(name));
        // Names are compared case-insensitively after trimming, so saving " raid " removes a
        // stored "Raid" and appends "raid".
        var layouts = ReadStoredLayouts().Where(layout => !layout.Name.Equals(cleanName, StringComparison.OrdinalIgnoreCase)).ToList();
        layouts.Add(new SavedOverlayLayout { Name = cleanName, Settings = Current });
        WriteLayouts(layouts);
    }

    public bool LoadLayout(string name)
    {
        // Matches the name as given, without trimming.
        var layout = Layouts.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (layout is null) return false;
        Save(layout.Settings);
        return true;
    }

    public void ExportLayouts(string path)
    {
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(Layouts, new JsonSerializerOptions { WriteIndented = true }));
    }

    public int ImportLayouts(string path)
    {
        var json = File.ReadAllText(path);
        // A file holding JSON null raises InvalidDataException, while malformed JSON raises
        // JsonException from the deserializer.
        var imported = JsonSerializer.Deserialize<List<SavedOverlayLayout>>(json)
            ?? throw new InvalidDataException("The layout file is empty.");
        return ImportLayouts(imported);
    }

    public int ImportLayouts(IEnumerable<SavedOverlayLayout> importedLayouts)
    {
        var imported = importedLayouts.ToList();
        var combined = ReadStoredLayouts().ToDictionary(layout => layout.Name, StringComparer.OrdinalIgnoreCase);
        var importedCount = 0;
        foreach (var layout in imported.Where(item =>
            !string.IsNullOrWhiteSpace(item.Name) && item.Name.Trim().Length <= 60 && item.Settings is not null))
        {
            // Validate throws on the first out-of-range entry, which aborts the import before
            // WriteLayouts, so nothing is written.
            var sanitized = Validate(Clone(layout.Settings!));
            // An imported name replaces a stored one that differs only in case, and later
            // duplicates win. Importing "raid", "  PvP  " and "" over a stored "Raid" returns 2.
            combined[layout.Name.Trim()] = new SavedOverlayLayout { Name = layout.Name.Trim(), Settings = sanitized };
            importedCount++;
        }
        WriteLayouts(combined.Values.OrderBy(item => item.Name).ToList());
        return importedCount;
    }

    private List<SavedOverlayLayout> ReadStoredLayouts() => !File.Exists(_layoutsPath) ? []
        : JsonSerializer.Deserialize<List<SavedOverlayLayout>>(File.ReadAllText(_layoutsPath)) ?? [];

    private void WriteLayouts(List<SavedOverlayLayout> layouts)
    {
        AtomicFile.WriteAllText(_layoutsPath, JsonSerializer.Serialize(layouts, new JsonSerializerOptions { WriteIndented = true }));
    }

    private OverlaySettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                try
                {
                    // A null result falls back to defaults. An out-of-range stored coordinate is
                    // not caught here and propagates out of the constructor.
                    return Validate(JsonSerializer.Deserialize<OverlaySettings>(File.ReadAllText(_path))
                        ?? new OverlaySettings());
                }
                catch (JsonException)
                {
                    // If the copy fails, the IOException handler below returns defaults without
                    // setting a warning.
                    var recoveryPath = _path + ".invalid-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    File.Copy(_path, recoveryPath, overwrite: false);
                    LastWarning = $"The saved overlay settings were invalid. A recovery copy is at '{recoveryPath}'.";
                }
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        return new OverlaySettings();
    }

    /// <summary>
    /// Copies each property by hand, so a property added to OverlaySettings but not here resets to
    /// its default on every Save, Current and saved layout.
    /// </summary>
    private static OverlaySettings Clone(OverlaySettings source) => new()
    {
        Enabled = source.Enabled,
        ShowFps = source.ShowFps,
        ShowFrameTime = source.ShowFrameTime,
        ShowCpu = source.ShowCpu,
        ShowGpu = source.ShowGpu,
        ShowMemory = source.ShowMemory,
        ShowPing = source.ShowPing,
        Position = source.Position,
        HasCustomPosition = source.HasCustomPosition,
        CustomX = source.CustomX,
        CustomY = source.CustomY
    };

    private static OverlaySettings Validate(OverlaySettings source)
    {
        // Offsets are stored independently of the current display; a malformed file must not
        // create an overlay positioned far outside any monitor or overflow GDI coordinates.
        if (source.CustomX < -10000 || source.CustomX > 20000 || source.CustomY < -10000 || source.CustomY > 20000)
        {
            // Each coordinate must lie within -10000 to 20000 inclusive: 20000 passes and 20001
            // throws.
            throw new ArgumentOutOfRangeException(nameof(source), "Overlay coordinates are outside the supported range.");
        }
        return source;
    }
}
