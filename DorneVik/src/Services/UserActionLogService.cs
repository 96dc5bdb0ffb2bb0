/*
 * The local journal of user actions, system changes and failures: one JSON object per line
 * ({"timestamp","action","phase","details"}) in <data>\user-actions.jsonl, the same file and line
 * format that the setup program's SetupActionLog writes, so its repair and uninstall steps appear
 * in the same log. Recording never throws; a failure is kept in LastError.
 */
using System.Text.Json;
using DorneVik.Models;

namespace DorneVik.Services;

public sealed class UserActionLogService
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly string _path;
    private readonly object _sync = new();

    public UserActionLogService(string dataDirectory) => _path = Path.Combine(dataDirectory, "user-actions.jsonl");

    /// <summary>The last failure to write or read the log, cleared by the next successful write.</summary>
    public string? LastError { get; private set; }

    public void Record(string action, string phase, string? details = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var entry = new { timestamp = DateTimeOffset.Now, action, phase, details = details is null ? null : details[..Math.Min(details.Length, 2000)] };
            lock (_sync)
            {
                // Rotates at 5,000,000 bytes, as SetupActionLog does.
                if (File.Exists(_path) && new FileInfo(_path).Length >= 5_000_000)
                    File.Move(_path, _path + $".{DateTime.Now:yyyyMMdd-HHmmss}.jsonl");
                File.AppendAllText(_path, JsonSerializer.Serialize(entry) + Environment.NewLine);
            }
            LastError = null;
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    /// <summary>Up to <paramref name="maximum"/> entries, newest first. Unreadable lines are skipped.</summary>
    public IReadOnlyList<UserActionEntry> ReadRecent(int maximum)
    {
        var entries = new List<UserActionEntry>();
        try
        {
            if (!File.Exists(_path)) return entries;
            string[] lines;
            lock (_sync) lines = File.ReadAllLines(_path);
            for (var i = lines.Length - 1; i >= 0 && entries.Count < maximum; i--)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                try { if (JsonSerializer.Deserialize<UserActionEntry>(lines[i], ReadOptions) is { } entry) entries.Add(entry); }
                catch (JsonException) { /* a line cut short by a crash */ }
            }
        }
        catch (Exception ex) { LastError = ex.Message; }
        return entries;
    }
}
