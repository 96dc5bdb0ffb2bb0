/*
 * Persists game sessions to disk and renders them for people and for analysis tools. SaveReports
 * writes a JSON record, an HTML report and four CSV exports that all share one base name, so a
 * report's HTML is found from its JSON by swapping the extension. The listing, deletion and
 * recovery methods all rely on that pairing. During play, SaveCheckpoint keeps rewriting one JSON
 * file per session in a separate folder, DeleteCheckpoint removes it after a clean finish, and
 * RecoverInterruptedSessions turns any leftover checkpoints into normal reports. Loading reads
 * every report JSON back with the same serializer options used to write it. All HTML is built by
 * hand in StringBuilders, with text passed through Esc.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using DorneVik.Models;
using DorneVik.Services;

namespace DorneVik.Reports;

/// <summary>
/// Saves the same session as both a JSON record (for the program) and a
/// plain-English HTML file (for you). The goal: open the HTML, understand it.
/// </summary>
public sealed class ReportService
{
    /// <summary>
    /// Folder holding every report JSON, HTML and CSV, plus the audit and monthly files; all
    /// listing methods enumerate it without recursing into subfolders.
    /// </summary>
    public string ReportsDirectory { get; }
    /// <summary>
    /// Kept apart from ReportsDirectory, so the '*.json' scans of the reports folder never pick up
    /// a session that is still being played.
    /// </summary>
    public string CheckpointDirectory { get; }

    /// <summary>
    /// Both folders are created up front; Directory.CreateDirectory does nothing when a folder
    /// already exists, so constructing the service again over existing data changes nothing on
    /// disk.
    /// </summary>
    public ReportService(string dataDirectory)
    {
        ReportsDirectory = Path.Combine(dataDirectory, "Reports");
        Directory.CreateDirectory(ReportsDirectory);
        CheckpointDirectory = Path.Combine(dataDirectory, "session-checkpoints");
        Directory.CreateDirectory(CheckpointDirectory);
    }

    public (string JsonPath, string HtmlPath) SaveReports(GameSession session)
    {
        // Splitting on every invalid file-name character and joining with underscores turns each
        // such character into one underscore; for example, a process name "My:Game" becomes
        // "My_Game". CheckpointPath sanitizes the name the same way.
        var safeName = string.Join("_", session.ProcessName.Split(Path.GetInvalidFileNameChars()));
        var stamp = session.StartTime.ToString("yyyy-MM-dd_HH-mm-ss");
        // The base name is the sanitized process name, the start time to the second and the first
        // eight characters of SessionId, so two sessions of one game that start in the same second
        // still get distinct files. SessionId must be at least eight characters long, because the
        // range slice throws otherwise.
        var baseName = $"{safeName}_{stamp}_{session.SessionId[..8]}";
        var jsonPath = Path.Combine(ReportsDirectory, baseName + ".json");
        var htmlPath = Path.Combine(ReportsDirectory, baseName + ".html");

        // The JSON is written before the HTML and the CSVs. The listing methods find reports
        // through the JSON and then look for the .html beside it, so both files must keep the same
        // base name.
        AtomicFile.WriteAllText(jsonPath, JsonSerializer.Serialize(session, JsonOpts));
        AtomicFile.WriteAllText(htmlPath, BuildHtml(session));
        // The CSV exports reuse the base name with a suffix, which keeps them next to their
        // report; their .csv extension keeps them out of the '*.json' and '*.html' scans.
        SaveResearchExports(session, baseName);
        return (jsonPath, htmlPath);
    }

    /// <summary>
    /// Every export file is written even when its source list is empty; in that case the file holds
    /// only its header row.
    /// </summary>
    private void SaveResearchExports(GameSession session, string baseName)
    {
        SaveFrameTimes(session, Path.Combine(ReportsDirectory, baseName + "-frame-times.csv"));
        SaveBenchmarkTimeline(session, Path.Combine(ReportsDirectory, baseName + "-benchmark-timeline.csv"));
        SaveControllerTimeline(session, Path.Combine(ReportsDirectory, baseName + "-controller-input.csv"));
        SaveSensorTimeline(session, Path.Combine(ReportsDirectory, baseName + "-sensor-timeline.csv"));
    }

    /// <summary>
    /// Writes one CSV row per controller action rather than one per packet sample. A sample with
    /// the actions "A" and "B" gives two rows that differ only in the label column, while
    /// all_actions repeats the full "A; B" list on each row.
    /// </summary>
    private static void SaveControllerTimeline(GameSession session, string path)
    {
        var csv = new StringBuilder();
        csv.AppendLine("timestamp_ms,end_ms,label,track_id,timestamp_utc,controller_index,packet_number,buttons,left_trigger,right_trigger,left_stick_x,left_stick_y,right_stick_x,right_stick_y,left_stick_magnitude,right_stick_magnitude,left_stick_delta_x,left_stick_delta_y,right_stick_delta_x,right_stick_delta_y,left_trigger_delta,right_trigger_delta,all_actions");
        // Rows are sorted by session-relative milliseconds, so the file reads in time order
        // however the timeline list was filled.
        foreach (var sample in session.ControllerInputTimeline.OrderBy(item => item.SessionElapsedMs))
        {
            var allActions = string.Join("; ", sample.Actions);
            // DefaultIfEmpty gives a sample with no discrete actions one row labelled
            // "axis-update", so pure stick or trigger movement still appears. timestamp_ms and
            // end_ms both take the elapsed time, which makes each row a zero-length event.
            // track_id is fixed at 0, and controller_index is written one-based, so index 0
            // becomes 1.
            foreach (var action in sample.Actions.DefaultIfEmpty("axis-update"))
                csv.Append(sample.SessionElapsedMs.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                    .Append(sample.SessionElapsedMs.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                    .Append(Csv(action)).Append(",0,").Append(sample.TimestampUtc.ToString("O", CultureInfo.InvariantCulture)).Append(',')
                    .Append(sample.ControllerIndex + 1).Append(',').Append(sample.PacketNumber).Append(',')
                    .Append(sample.Buttons).Append(',').Append(sample.LeftTrigger).Append(',').Append(sample.RightTrigger).Append(',')
                    .Append(sample.LeftStickX).Append(',').Append(sample.LeftStickY).Append(',')
                    .Append(sample.RightStickX).Append(',').Append(sample.RightStickY).Append(',')
                    .Append(sample.LeftStickMagnitude.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                    .Append(sample.RightStickMagnitude.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                    .Append(sample.LeftStickDeltaX).Append(',').Append(sample.LeftStickDeltaY).Append(',')
                    .Append(sample.RightStickDeltaX).Append(',').Append(sample.RightStickDeltaY).Append(',')
                    .Append(sample.LeftTriggerDelta).Append(',').Append(sample.RightTriggerDelta).Append(',')
                    .Append(Csv(allActions)).AppendLine();
        }
        // The text is written only after the whole CSV has been built, so an exception while
        // formatting a sample means this method never touches the file.
        AtomicFile.WriteAllText(path, csv.ToString());
    }

    /// <summary>
    /// Exports each captured frame time together with a running start offset, so the frames can be
    /// plotted on a time axis.
    /// </summary>
    private static void SaveFrameTimes(GameSession session, string path)
    {
        var csv = new StringBuilder();
        csv.AppendLine("frame_index,frame_time_ms,estimated_elapsed_ms");
        // elapsed is updated after the row is written, so each row shows the sum of all earlier
        // frame times. Frames of 16.6 and 16.8 ms get offsets 0.000 and 16.600, and the last
        // frame's own duration never appears in any offset.
        var elapsed = 0.0;
        for (var index = 0; index < session.FrameTimesMs.Count; index++)
        {
            var frameTime = session.FrameTimesMs[index];
            // The frame time keeps six decimals and the offset keeps three. The invariant culture
            // forces a dot as decimal separator, so the commas between fields stay unambiguous in
            // every locale.
            csv
                .Append(index).Append(',')
                .Append(frameTime.ToString("0.000000", CultureInfo.InvariantCulture)).Append(',')
                .Append(elapsed.ToString("0.000", CultureInfo.InvariantCulture))
                .AppendLine();
            elapsed += frameTime;
        }

        AtomicFile.WriteAllText(path, csv.ToString());
    }

    /// <summary>
    /// Flattens each benchmark sample into one wide row. The values array below must keep exactly
    /// the order of the 46 header columns after timestamp_utc, or every later column shifts.
    /// </summary>
    private static void SaveBenchmarkTimeline(GameSession session, string path)
    {
        var csv = new StringBuilder();
        csv.AppendLine("timestamp_utc,fps,one_percent_low_fps,point_one_percent_low_fps,frame_time_ms,p95_frame_time_ms,p99_frame_time_ms,frame_time_stddev_ms,stutter_percent,severe_stutter_percent,frame_count,process_cpu_percent,process_kernel_cpu_percent,process_private_memory_mb,process_working_set_mb,process_threads,process_handles,process_read_mbps,process_write_mbps,process_io_operations_per_second,process_gpu_percent,process_dedicated_gpu_memory_mb,process_shared_gpu_memory_mb,cpu_load_percent,cpu_temp_c,cpu_clock_mhz,cpu_power_watts,gpu_load_percent,gpu_temp_c,gpu_hotspot_c,gpu_core_clock_mhz,gpu_memory_clock_mhz,gpu_power_watts,vram_used_mb,vram_total_mb,ram_used_gb,ram_total_gb,ram_load_percent,storage_activity_percent,storage_read_mbps,storage_write_mbps,storage_temp_c,network_upload_kbps,network_download_kbps,network_ping_ms,network_jitter_ms,network_packet_loss_percent");
        foreach (var sample in session.BenchmarkSamples)
        {
            // Integer fields such as FrameCount and the thread and handle counts are widened to
            // double here, so one formatting loop handles every column.
            var values = new double[]
            {
                sample.CurrentFps, sample.OnePercentLowFps, sample.PointOnePercentLowFps, sample.AverageFrameTimeMs,
                sample.P95FrameTimeMs, sample.P99FrameTimeMs, sample.FrameTimeStdDevMs,
                sample.StutterFramePercent, sample.SevereStutterFramePercent, sample.FrameCount,
                sample.ProcessCpuPercent, sample.ProcessKernelCpuPercent, sample.ProcessPrivateMemoryMb,
                sample.ProcessWorkingSetMb, sample.ProcessThreadCount, sample.ProcessHandleCount,
                sample.ProcessReadMBps, sample.ProcessWriteMBps, sample.ProcessIoOperationsPerSecond,
                sample.ProcessGpuPercent, sample.ProcessDedicatedGpuMemoryMb, sample.ProcessSharedGpuMemoryMb,
                sample.CpuLoadPercent, sample.CpuTempC, sample.CpuClockMhz, sample.CpuPowerWatts,
                sample.GpuLoadPercent, sample.GpuTempC, sample.GpuHotspotTempC, sample.GpuCoreClockMhz,
                sample.GpuMemoryClockMhz, sample.GpuPowerWatts, sample.GpuVramUsedMb, sample.GpuVramTotalMb,
                sample.RamUsedGb, sample.RamTotalGb, sample.RamLoadPercent, sample.StorageActivityPercent,
                sample.StorageReadMBps, sample.StorageWriteMBps, sample.StorageTempC,
                sample.NetworkUploadKBps, sample.NetworkDownloadKBps, sample.NetworkPingMs,
                sample.NetworkJitterMs, sample.NetworkPacketLossPercent
            };
            // Timestamps are converted to UTC and written in the round-trip "O" format, the same
            // representation the sensor export uses.
            csv.Append(sample.Timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            // The "0.######" format drops trailing zeros and keeps up to six decimals, so 60 is
            // written as "60" and 16.6666667 as "16.666667".
            foreach (var value in values) csv.Append(',').Append(value.ToString("0.######", CultureInfo.InvariantCulture));
            csv.AppendLine();
        }

        AtomicFile.WriteAllText(path, csv.ToString());
    }

    /// <summary>
    /// Writes sensor snapshots in long form, one row per sensor per snapshot, so a snapshot with 40
    /// sensors adds 40 rows that all carry its timestamp.
    /// </summary>
    private static void SaveSensorTimeline(GameSession session, string path)
    {
        var csv = new StringBuilder();
        csv.AppendLine("timestamp_utc,hardware,hardware_type,sensor,sensor_type,unit,value,min,max");
        // Min and Max are nullable; a missing value becomes an empty field rather than 0, so an
        // absent reading stays distinct from a real zero.
        foreach (var snapshot in session.HardwareSamples)
            foreach (var sensor in snapshot.Sensors)
                csv.Append(snapshot.Timestamp.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)).Append(',')
                    .Append(Csv(sensor.Hardware)).Append(',').Append(Csv(sensor.HardwareType)).Append(',')
                    .Append(Csv(sensor.Sensor)).Append(',').Append(Csv(sensor.SensorType)).Append(',')
                    .Append(Csv(sensor.Unit)).Append(',').Append(sensor.Value.ToString("0.######", CultureInfo.InvariantCulture)).Append(',')
                    .Append(sensor.Min?.ToString("0.######", CultureInfo.InvariantCulture) ?? "").Append(',')
                    .Append(sensor.Max?.ToString("0.######", CultureInfo.InvariantCulture) ?? "")
                    .AppendLine();
        AtomicFile.WriteAllText(path, csv.ToString());
    }

    /// <summary>
    /// Quotes every text field and doubles any embedded quotes, so commas, quotes and line breaks
    /// inside names stay within one CSV cell; for example, He said "hi" becomes "He said ""hi""".
    /// Text that starts with =, +, -, @, a tab or a carriage return gets a leading apostrophe, so
    /// spreadsheet programs show it as text instead of evaluating it as a formula. Numeric columns
    /// never pass through here, so negative numbers keep a plain minus sign.
    /// </summary>
    private static string Csv(string value)
    {
        // A null value is treated as empty and comes out as an empty quoted field.
        var safe = value ?? "";
        if (safe.Length > 0 && safe[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            safe = "'" + safe;
        return "\"" + safe.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Writes a crash-recovery checkpoint during an active game session.</summary>
    public void SaveCheckpoint(GameSession session)
    {
        // The path depends only on the process name and the start time, so each call overwrites
        // the same file for the running session instead of adding a new snapshot.
        var path = CheckpointPath(session);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(session, JsonOpts));
    }

    public void DeleteCheckpoint(GameSession session)
    {
        // Deleting a checkpoint that does not exist does nothing, so this can be called for a
        // session that never saved one.
        var path = CheckpointPath(session);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Returns the sessions that were turned into reports and fills failures with one "file:
    /// reason" line for each checkpoint that could not be. Each file is handled in its own try
    /// block, so one corrupt checkpoint does not stop the rest.
    /// </summary>
    public List<GameSession> RecoverInterruptedSessions(out List<string> failures)
    {
        var recovered = new List<GameSession>();
        failures = [];
        // Only names ending in "_active.json" are considered; CheckpointPath always produces that
        // suffix.
        foreach (var file in Directory.EnumerateFiles(CheckpointDirectory, "*_active.json"))
        {
            try
            {
                // The checkpoint is read with the same JsonOpts that SaveCheckpoint wrote it with.
                var session = JsonSerializer.Deserialize<GameSession>(File.ReadAllText(file), JsonOpts);
                // A JSON literal null deserializes to null without throwing. It is reported
                // separately as an empty checkpoint, and the file is left in place.
                if (session == null)
                {
                    failures.Add($"{Path.GetFileName(file)}: empty checkpoint");
                    continue;
                }
                // The checkpoint never saw the session end, so the end time falls back in steps.
                // It first takes the file's last write time, which is roughly the last checkpoint.
                // If that is still before the start, it takes the creation time. Failing that, it
                // takes the start itself, which gives a zero duration rather than a negative one.
                session.EndTime ??= File.GetLastWriteTime(file);
                if (session.EndTime < session.StartTime) session.EndTime = File.GetCreationTime(file);
                if (session.EndTime < session.StartTime) session.EndTime = session.StartTime;
                // Reports are written before the checkpoint is deleted. If SaveReports throws, the
                // catch below records the failure and the checkpoint stays for the next recovery
                // attempt.
                SaveReports(session);
                File.Delete(file);
                recovered.Add(session);
            }
            catch (Exception ex)
            {
                // Any exception, including JSON and I/O errors, becomes a message keyed by file
                // name instead of propagating to the caller.
                failures.Add($"{Path.GetFileName(file)}: {ex.Message}");
            }
        }
        return recovered;
    }

    /// <summary>
    /// The checkpoint name is the sanitized process name, the start time to the second and the
    /// "_active.json" suffix. It contains no SessionId, so two sessions of the same process that
    /// start in the same second map to one file.
    /// </summary>
    private string CheckpointPath(GameSession session)
    {
        var safeName = string.Join("_", session.ProcessName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(CheckpointDirectory, $"{safeName}_{session.StartTime:yyyy-MM-dd_HH-mm-ss}_active.json");
    }

    /// <summary>
    /// Audit files are named only by generation time to the second, so a second audit generated
    /// within the same second replaces the first. The JSON is written before the HTML.
    /// </summary>
    public (string JsonPath, string HtmlPath) SaveAudit(OptimizationAudit audit)
    {
        var stamp = audit.GeneratedAt.ToString("yyyy-MM-dd_HH-mm-ss");
        var baseName = "Expert_Audit_" + stamp;
        var json = Path.Combine(ReportsDirectory, baseName + ".json");
        var html = Path.Combine(ReportsDirectory, baseName + ".html");
        AtomicFile.WriteAllText(json, System.Text.Json.JsonSerializer.Serialize(audit, JsonOpts));
        AtomicFile.WriteAllText(html, BuildAuditHtml(audit));
        return (json, html);
    }

    /// <summary>Returns the HTML report paths, newest first.</summary>
    public List<string> ListReports() =>
        Directory.EnumerateFiles(ReportsDirectory, "*.html")
                 .OrderByDescending(File.GetCreationTime)
                 .ToList();

    /// <summary>
    /// Returns the HTML paths of every saved session whose game name or process name matches,
    /// ignoring case, ordered by newest session start first. Matching on either name is enough for
    /// a session to be included. Every JSON in the folder is parsed, so the cost grows with the
    /// number of saved reports.
    /// </summary>
    public List<string> ListGameReports(string gameName, string processName)
    {
        var matches = new List<(DateTime Date, string Path)>();
        foreach (var json in Directory.EnumerateFiles(ReportsDirectory, "*.json"))
        {
            if (Path.GetFileName(json).StartsWith("Expert_Audit_", StringComparison.Ordinal)) continue;
            try
            {
                // Unreadable or malformed files are skipped silently through the JsonException and
                // IOException catches below; other exception types still propagate to the caller.
                var session = JsonSerializer.Deserialize<GameSession>(File.ReadAllText(json), JsonOpts);
                if (session == null || (!session.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase)
                    && !session.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))) continue;
                // The HTML is found by swapping the extension, which relies on SaveReports giving
                // both files the same base name. Sessions whose HTML no longer exists are left
                // out.
                var html = Path.ChangeExtension(json, ".html");
                if (File.Exists(html)) matches.Add((session.StartTime, html));
            }
            catch (JsonException) { }
            catch (IOException) { }
        }
        // Sorting uses the session's own start time rather than file timestamps, so copying or
        // touching report files does not reorder the list.
        return [.. matches.OrderByDescending(item => item.Date).Select(item => item.Path)];
    }

    /// <summary>Loads the most recently saved session summaries for dashboards.</summary>
    public List<GameSession> LoadRecentSessions(int maximum = 12)
    {
        // The newest files are picked by last write time before any parsing. The result therefore
        // holds at most maximum sessions, and fewer once unparseable files and sessions without
        // frames are dropped.
        var sessions = new List<GameSession>();
        foreach (var json in Directory.EnumerateFiles(ReportsDirectory, "*.json").OrderByDescending(File.GetLastWriteTime).Take(maximum))
        {
            try
            {
                var session = JsonSerializer.Deserialize<GameSession>(File.ReadAllText(json), JsonOpts);
                if (session != null) sessions.Add(session);
            }
            catch (JsonException) { }
            catch (IOException) { }
        }
        // Sessions with no captured frames are excluded, so FPS averages built from this list only
        // cover sessions that have frame data. The list is returned oldest first by start time,
        // and BuildMonthlyHtml relies on that order for its first and latest thirds.
        return [.. sessions.Where(s => s.FinalFpsStats.FrameCount > 0).OrderBy(s => s.StartTime)];
    }

    /// <summary>
    /// Returns every parseable session in enumeration order, with no frame filter and no sorting;
    /// files that fail to read or parse are skipped.
    /// </summary>
    public List<GameSession> LoadAllSessions()
    {
        var sessions = new List<GameSession>();
        foreach (var json in Directory.EnumerateFiles(ReportsDirectory, "*.json"))
        {
            if (Path.GetFileName(json).StartsWith("Expert_Audit_", StringComparison.Ordinal)) continue;
            try
            {
                var session = JsonSerializer.Deserialize<GameSession>(File.ReadAllText(json), JsonOpts);
                if (session != null) sessions.Add(session);
            }
            catch (JsonException) { }
            catch (IOException) { }
        }
        return sessions;
    }

    /// <summary>
    /// Uses the same either-name match as ListGameReports and returns how many JSON records were
    /// removed. Each removal also deletes the matching HTML when it exists.
    /// </summary>
    public int DeleteGameReports(string gameName, string processName)
    {
        var deleted = 0;
        foreach (var json in Directory.EnumerateFiles(ReportsDirectory, "*.json"))
        {
            if (Path.GetFileName(json).StartsWith("Expert_Audit_", StringComparison.Ordinal)) continue;
            try
            {
                var session = JsonSerializer.Deserialize<GameSession>(File.ReadAllText(json), JsonOpts);
                if (session == null || (!session.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase)
                    && !session.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))) continue;
                var html = Path.ChangeExtension(json, ".html");
                // The JSON is deleted first. If that throws an IOException, the HTML is kept and
                // the count is not incremented.
                File.Delete(json);
                if (File.Exists(html)) File.Delete(html);
                deleted++;
            }
            catch (JsonException) { }
            catch (IOException) { }
        }
        return deleted;
    }

    /// <summary>
    /// Builds and saves one HTML page for the calendar month that contains the given date; the day
    /// and time in the argument are ignored. Regenerating the same month overwrites its file.
    /// </summary>
    public string GenerateMonthlySummary(DateTime month)
    {
        var start = new DateTime(month.Year, month.Month, 1);
        // end is exclusive. The range runs from midnight on the 1st up to, but not including,
        // midnight on the 1st of the next month, so a session started late on the last day is
        // still counted.
        var end = start.AddMonths(1);
        // LoadRecentSessions is asked for the 5000 most recently written reports, and the result
        // is then filtered to the month. That method has already dropped frameless sessions and
        // ordered the rest by start time. An older month is only covered while its files are still
        // among those 5000.
        var sessions = LoadRecentSessions(5000)
            .Where(session => session.StartTime >= start && session.StartTime < end)
            .ToList();
        // The file name holds only the year and month, which is why regenerating a month replaces
        // its earlier summary.
        var path = Path.Combine(ReportsDirectory, $"DorneVik_Monthly_{start:yyyy-MM}.html");
        AtomicFile.WriteAllText(path, BuildMonthlyHtml(start, end, sessions));
        return path;
    }

    /// <summary>
    /// Sessions must arrive sorted by start time, oldest first, because the trend rows compare the
    /// first and last thirds of the list by position.
    /// </summary>
    private static string BuildMonthlyHtml(DateTime monthStart, DateTime monthEnd, List<GameSession> sessions)
    {
        var html = new StringBuilder();
        // This is a $$ raw string, so single braces are literal CSS and only double-brace holes,
        // such as the month in the title, are interpolated.
        html.Append($$"""
<!DOCTYPE html><html lang="en"><head><meta charset="utf-8">
<title>DorneVik Monthly Pro Summary - {{monthStart:yyyy-MM}}</title>
<style>
:root{color-scheme:light}body{font-family:'Segoe UI',sans-serif;background:#f6f7fb;color:#1f2430;margin:0;padding:2rem}
h1,h2{font-family:'Segoe UI',sans-serif}h1{color:#7d2ae8}h2{color:#1f2430;border-bottom:1px solid #dee1eb;padding-bottom:.35rem}
.card{background:#fff;border:1px solid #dee1eb;border-radius:14px;padding:1rem 1.25rem;margin:1rem 0;max-width:1100px}
table{border-collapse:collapse;width:100%;max-width:1100px}th,td{text-align:left;padding:.6rem .7rem;border-bottom:1px solid #e9eaf0}
th{color:#7d2ae8}.muted{color:#646c7e}.good{color:#009382}.bad{color:#d33a50}.warn{color:#d07d14}a{color:#7d2ae8}
</style></head><body>
""");
        html.Append($"<h1>DorneVik Pro Monthly Summary — {monthStart:MMMM yyyy}</h1>");
        // monthEnd is exclusive, so one day is subtracted to print the last day of the month.
        html.Append($"<p class=\"muted\">{monthStart:yyyy-MM-dd} through {monthEnd.AddDays(-1):yyyy-MM-dd}. Generated {DateTime.Now:f}.</p>");
        // With no sessions the page ends after a notice, before any Average, Max or Sum call that
        // would throw on an empty sequence.
        if (sessions.Count == 0)
        {
            html.Append("<div class=\"card\"><p>No gameplay sessions were recorded in this month. Open DorneVik and play a detected game to begin monthly trending.</p></div>");
            return html.Append("</body></html>").ToString();
        }

        // Totals and averages cover every session in the month, each weighted equally regardless
        // of how long it ran.
        var hours = sessions.Sum(s => s.Duration.TotalHours);
        var averageFps = sessions.Average(s => s.FinalFpsStats.AverageFps);
        var onePercentLow = sessions.Average(s => s.FinalFpsStats.OnePercentLowFps);
        // first and latest are the oldest and newest thirds of the list by position, with at least
        // one session each. With 7 sessions, 7/3 is 2, which gives sessions 1-2 and 6-7. With 1 or
        // 2 sessions each third holds one session, and with a single session both are that same
        // session, so the trend is 0%.
        var first = sessions.Take(Math.Max(1, sessions.Count / 3)).ToList();
        var latest = sessions.TakeLast(Math.Max(1, sessions.Count / 3)).ToList();
        // Relative change in percent from firstValue to latestValue; for example, 80 to 100 FPS
        // gives (100/80 - 1) * 100 = +25. A zero or negative baseline returns 0 instead of
        // dividing by it.
        double PercentDelta(double latestValue, double firstValue) => firstValue <= 0
            ? 0
            : ((latestValue / firstValue) - 1) * 100;

        var fpsTrend = PercentDelta(latest.Average(s => s.FinalFpsStats.AverageFps), first.Average(s => s.FinalFpsStats.AverageFps));
        var lowTrend = PercentDelta(latest.Average(s => s.FinalFpsStats.OnePercentLowFps), first.Average(s => s.FinalFpsStats.OnePercentLowFps));
        // Positive and zero changes get an explicit plus sign, so 25 becomes "+25.0%"; negative
        // values already carry their minus sign.
        string FormatDelta(double value) => value >= 0 ? $"+{value:0.0}%" : $"{value:0.0}%";
        // Builds one table row with both the label and the value HTML-escaped.
        string Row(string label, string value) => $"<tr><td>{Esc(label)}</td><td>{Esc(value)}</td></tr>";

        html.Append("<h2>Month at a glance</h2><div class=\"card\"><table>");
        // Games are counted as distinct process names, ignoring case.
        html.Append(Row("Sessions / games", $"{sessions.Count} / {sessions.Select(s => s.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase).Count()}"));
        html.Append(Row("Time monitored", $"{hours:0.0} hours"));
        html.Append(Row("Average FPS", $"{averageFps:0.0}"));
        html.Append(Row("Average 1% low", $"{onePercentLow:0.0}"));
        html.Append(Row("Average FPS trend", FormatDelta(fpsTrend)));
        html.Append(Row("1% low trend", FormatDelta(lowTrend)));
        html.Append(Row("Worst frame time", $"{sessions.Max(s => s.FinalFpsStats.MaxFrameTimeMs):0.0} ms"));
        // Hardware rows appear only when at least one session has samples, because Max and Average
        // throw on an empty list.
        if (sessions.SelectMany(s => s.HardwareSamples).Any())
        {
            var hw = sessions.SelectMany(s => s.HardwareSamples).ToList();
            html.Append(Row("CPU temperature max / average", $"{hw.Max(h => h.CpuTempC):0} C / {hw.Average(h => h.CpuTempC):0} C"));
            html.Append(Row("GPU temperature max / average", $"{hw.Max(h => h.GpuTempC):0} C / {hw.Average(h => h.GpuTempC):0} C"));
            html.Append(Row("RAM load max", $"{hw.Max(h => h.RamLoadPercent):0}%"));
            html.Append(Row("Storage throughput max", $"{hw.Max(h => h.StorageReadMBps):0.0} MB/s read / {hw.Max(h => h.StorageWriteMBps):0.0} MB/s write"));
        }
        html.Append("</table></div>");

        html.Append("<h2>Game-by-game performance</h2><div class=\"card\"><table>");
        html.Append("<tr><th>Game</th><th>Sessions</th><th>Avg FPS first / latest</th><th>Avg 1% low</th><th>Network</th><th>Trend</th></tr>");
        // Writes one row per process name, ignoring case, ordered by total minutes monitored so
        // the most-played game comes first.
        foreach (var group in sessions.GroupBy(s => s.ProcessName, StringComparer.OrdinalIgnoreCase)
                                      .OrderByDescending(g => g.Sum(s => s.Duration.TotalMinutes)))
        {
            var ordered = group.OrderBy(s => s.StartTime).ToList();
            var earliest = ordered.First();
            var latestSession = ordered.Last();
            // The per-game trend compares the average FPS of that game's earliest and latest
            // sessions only. A game with one session compares it with itself and shows +0.0%.
            var trend = PercentDelta(latestSession.FinalFpsStats.AverageFps, earliest.FinalFpsStats.AverageFps);
            html.Append("<tr>");
            // The label uses the latest session's GameName, so a display name that changed during
            // the month shows its newest form.
            html.Append($"<td>{Esc(latestSession.GameName)}</td>");
            html.Append($"<td>{ordered.Count}</td>");
            html.Append($"<td>{earliest.FinalFpsStats.AverageFps:0.0} / {latestSession.FinalFpsStats.AverageFps:0.0}</td>");
            html.Append($"<td>{ordered.Average(s => s.FinalFpsStats.OnePercentLowFps):0.0}</td>");
            html.Append($"<td>{ordered.Average(s => s.FinalNetworkStats.AveragePingMs):0} ms / {ordered.Average(s => s.FinalNetworkStats.JitterMs):0.0} jitter</td>");
            html.Append($"<td class=\"{(trend >= 0 ? "good" : "bad")}\">{FormatDelta(trend)}</td>");
            html.Append("</tr>");
        }
        html.Append("</table></div>");

        // Bottleneck strings from all sessions are folded into broad categories by Normalize, and
        // the twelve most common are kept. Each count is the number of matching strings across all
        // sessions.
        var causes = sessions.SelectMany(s => s.BottlenecksDetected)
            .GroupBy(item => Normalize(item), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Take(12)
            .ToList();
        // Normalize is a local function declared after its use, which C# allows. Checks run in
        // order and the first hit wins. Text starting with CPU or GPU is classed by that prefix.
        // VRAM is tested before RAM because "VRAM" contains "RAM". Anything unmatched is kept but
        // cut to 44 characters plus "...".
        string Normalize(string issue)
        {
            if (issue.StartsWith("CPU", StringComparison.OrdinalIgnoreCase)) return "CPU-bound";
            if (issue.StartsWith("GPU", StringComparison.OrdinalIgnoreCase)) return "GPU-bound";
            if (issue.Contains("VRAM", StringComparison.OrdinalIgnoreCase)) return "VRAM pressure";
            if (issue.Contains("RAM", StringComparison.OrdinalIgnoreCase)) return "RAM pressure";
            if (issue.Contains("thermal", StringComparison.OrdinalIgnoreCase) || issue.Contains("thrott", StringComparison.OrdinalIgnoreCase)) return "Thermal limit";
            if (issue.Contains("storage", StringComparison.OrdinalIgnoreCase)) return "Storage activity";
            if (issue.Contains("frame", StringComparison.OrdinalIgnoreCase)) return "Frame pacing";
            return issue.Length <= 44 ? issue : issue[..44] + "...";
        }
        html.Append("<h2>Most frequent causes</h2><div class=\"card\"><table><tr><th>Cause</th><th>Sessions</th></tr>");
        foreach (var cause in causes)
            html.Append($"<tr><td>{Esc(cause.Key)}</td><td>{cause.Count()}</td></tr>");
        html.Append("</table></div>");

        html.Append("<h2>Timestamped session data</h2><div class=\"card\"><table>");
        html.Append("<tr><th>Started</th><th>Game / launcher</th><th>Duration</th><th>Average / 1% low</th><th>Frame worst</th><th>CPU/GPU max</th><th>Controller</th><th>Ping/jitter/loss</th></tr>");
        // Detail rows list sessions newest first, the reverse of the input order.
        foreach (var s in sessions.OrderByDescending(s => s.StartTime))
        {
            var hw = s.HardwareSamples;
            html.Append("<tr>");
            html.Append($"<td>{s.StartTime:yyyy-MM-dd HH:mm:ss}</td>");
            html.Append($"<td>{Esc(s.GameName)}<br><span class=\"muted\">{Esc(s.GamingStack.Launcher)}</span></td>");
            html.Append($"<td>{s.Duration:hh\\:mm\\:ss}</td>");
            html.Append($"<td>{s.FinalFpsStats.AverageFps:0.0} / {s.FinalFpsStats.OnePercentLowFps:0.0}</td>");
            html.Append($"<td>{s.FinalFpsStats.MaxFrameTimeMs:0.0} ms</td>");
            // Max throws on an empty list, so sessions without hardware samples show 0 C instead.
            html.Append($"<td>{(hw.Count > 0 ? hw.Max(h => h.CpuTempC) : 0):0} C / {(hw.Count > 0 ? hw.Max(h => h.GpuTempC) : 0):0} C</td>");
            // Controllers seen at the end of the session are searched before those seen at the
            // start, and the first connected one wins. With none connected, the input is described
            // as keyboard/mouse or non-XInput; the controller index is printed one-based.
            var controller = s.ControllersAtEnd.Concat(s.ControllersAtStart).FirstOrDefault(c => c.Connected);
            var controllerText = controller == null ? "keyboard/mouse or non-XInput" : $"XInput {controller.Index+1}, {controller.BatteryType}, {controller.DriverPollMicroseconds:0.0} us driver poll";
            html.Append($"<td>{Esc(controllerText)}</td>");
            html.Append($"<td>{s.FinalNetworkStats.AveragePingMs:0} / {s.FinalNetworkStats.JitterMs:0.0} ms / {s.FinalNetworkStats.PacketLossPercent:0.0}%</td>");
            html.Append("</tr>");
        }
        html.Append("</table></div>");
        html.Append("<p class=\"muted\">Generated by DorneVik Pro &middot; <a href=\"https://DorneVik.example/account\">Manage subscription</a></p>");
        return html.Append("</body></html>").ToString();
    }

    // ---------------------------------------------------------------- HTML

    private static string BuildHtml(GameSession session)
    {
        // Renders the full single-file session report: a plain-language hero section, metric
        // tiles, sparklines and next steps. Every technical table sits inside a collapsed details
        // block, and a closing script powers the copy button.
        var html = new StringBuilder();
        // Raw appends text unchanged. Every value that comes from session data is wrapped in Esc
        // before it reaches Raw, or goes through Row, which escapes both cells.
        void Raw(string text) => html.Append(text);

        // This interpolated raw string uses $$, so the CSS braces are literal and only {{...}}
        // holes, such as the escaped game name, are filled.
        Raw($$"""
            <!DOCTYPE html>
            <html lang="en"><head><meta charset="utf-8">
            <title>DorneVik Report - {{Esc(session.GameName)}}</title>
            <style>
              :root { color-scheme: light; }
              body { font-family: 'Segoe UI', sans-serif; background: #f6f7fb; color: #1f2430; margin: 0; padding: 2rem; line-height: 1.55; }
              h1, h2 { font-family: 'Segoe UI', sans-serif; }
              h1 { color: #7d2ae8; margin-bottom: 0; }
              h2 { color: #1f2430; border-bottom: 1px solid #dee1eb; padding-bottom: .3rem; margin-top: 2rem; }
              .sub { color: #646c7e; margin-top: .25rem; }
              table { border-collapse: collapse; width: 100%; max-width: 1050px; margin-top: .75rem; }
              td { padding: .55rem .75rem; border-bottom: 1px solid #e9eaf0; }
              td:first-child { color: #646c7e; width: 290px; }
              .good { color: #009382; } .warn { color: #d07d14; } .bad { color: #d33a50; }
              li { margin: .4rem 0; line-height: 1.45; }
              .card { position: relative; background: #fff; border: 1px solid #dee1eb; border-radius: 14px; padding: 1rem 1.25rem; margin-top: 1rem; max-width: 1050px; }
              a { color: #7d2ae8; }
              .hero { max-width: 1090px; padding: 1.5rem; border: 1px solid #d8cef5; border-radius: 18px; background: #f1edff; }
              .eyebrow { color: #7d2ae8; font-size: .8rem; font-weight: 800; letter-spacing: .12em; text-transform: uppercase; }
              .summary { font-size: 1.12rem; max-width: 900px; }
              .actions { display:flex; gap:.7rem; margin: 1rem 0 0; flex-wrap:wrap; }
              button { border: 1px solid #7d2ae8; border-radius: 9px; padding: .72rem 1rem; color: #fff; background: #7d2ae8; font-weight: 800; cursor: pointer; }
              .metric-grid, .chart-grid { display:grid; grid-template-columns: repeat(auto-fit,minmax(190px,1fr)); gap: .8rem; max-width:1090px; margin-top:1rem; }
              .metric { border:1px solid #dee1eb; border-radius:13px; background:#fff; padding:1rem; }
              .metric .label { color:#646c7e; font-size:.82rem; text-transform:uppercase; letter-spacing:.08em; }
              .metric .value { color:#7d2ae8; font-size:1.75rem; font-weight:850; margin:.25rem 0; }
              .metric .explain { color:#646c7e; font-size:.88rem; }
              .chart { border:1px solid #dee1eb; border-radius:13px; background:#fff; padding: .9rem; }
              .chart h3 { margin:0 0 .15rem; font-size:.95rem; color:#1f2430; }
              .chart small { color:#646c7e; }
              .chart svg { display:block; width:100%; height:110px; margin-top:.6rem; overflow:visible; }
              .step { display:grid; grid-template-columns: 34px 1fr; gap:.8rem; align-items:start; margin:.8rem 0; }
              .step-number { width:30px;height:30px;border-radius:50%;display:grid;place-items:center;background:#f1edff;color:#7d2ae8;font-weight:800; }
              details { margin-top:1rem; } summary { cursor:pointer; color:#7d2ae8; font-weight:750; }
            </style></head><body>
            """);

        Raw("<div class=\"hero\">");
        Raw("<div class=\"eyebrow\">DorneVik / easy session report</div>");
        Raw($"<h1>{Esc(session.GameName)}</h1>");
        Raw($"<p class=\"sub\">{session.StartTime:f} &middot; Duration {session.Duration:hh\\:mm\\:ss} &middot; {Esc(session.ProcessName)}</p>");
        Raw($"<p class=\"summary\">{Esc(BuildSimpleSummary(session))}</p>");
        // The copy button has no inline handler; the script at the end of the page attaches one by
        // its id, so the id here and in that script must match.
        Raw("<div class=\"actions\"><button type=\"button\" id=\"copy-results\">COPY MY RESULTS</button>");
        Raw("<button type=\"button\" onclick=\"window.print()\">PRINT / SAVE AS PDF</button></div>");
        // copy-status is an aria-live region that the copy script writes into, so screen readers
        // announce the result.
        Raw("<p id=\"copy-status\" class=\"sub\" aria-live=\"polite\"></p></div>");
        var copyText = BuildCopyText(session);
        // Serializing the plain string with System.Text.Json produces a quoted JavaScript string
        // literal. Quotes, line breaks and HTML-sensitive characters such as < are escaped, which
        // lets it sit directly inside the script block at the end of the page.
        var encodedCopyText = JsonSerializer.Serialize(copyText);

        var fps = session.FinalFpsStats;
        Raw("<div class=\"metric-grid\">");
        // Each tile shows "--" when there is no data. Thresholds pick the colour: average FPS of
        // 60 or more and a 1% low of 45 or more count as good, ping under 60 ms is good, and any
        // recommendation turns the last tile to warn.
        Raw(MetricHtml("Average speed", fps.FrameCount > 0 ? $"{fps.AverageFps:0}" : "--", "Higher FPS usually feels smoother.", fps.AverageFps >= 60 ? "good" : "warn"));
        Raw(MetricHtml("Lowest moments", fps.FrameCount > 0 ? $"{fps.OnePercentLowFps:0} FPS" : "--", "This shows how the game behaves during its roughest 1% of frames.", fps.OnePercentLowFps >= 45 ? "good" : "warn"));
        Raw(MetricHtml("Connection", session.FinalNetworkStats.SampleCount > 0 ? $"{session.FinalNetworkStats.AveragePingMs:0} ms" : "--", "Lower ping means less waiting between you and the game server.", session.FinalNetworkStats.AveragePingMs < 60 ? "good" : "warn"));
        Raw(MetricHtml("Action items", session.Recommendations.Count.ToString(), session.Recommendations.Count == 0 ? "Nothing needs your attention." : "Start with the first recommendation below.", session.Recommendations.Count == 0 ? "good" : "warn"));
        Raw("</div>");

        Raw("<h2>How your PC handled this game</h2><div class=\"chart-grid\">");
        // The sparklines plot the FPS samples and the per-snapshot CPU, GPU and RAM load; the load
        // values are cast to double to fit SparklineHtml's parameter type.
        Raw(SparklineHtml("Frames per second", session.FpsSamples, "#51daff", "A steadier, higher line means smoother gameplay."));
        Raw(SparklineHtml("CPU use", session.HardwareSamples.Select(h => (double)h.CpuLoadPercent), "#a479ff", "Near 100% can mean the processor is holding the game back."));
        Raw(SparklineHtml("Graphics use", session.HardwareSamples.Select(h => (double)h.GpuLoadPercent), "#36d399", "Around 80-100% is normal when graphics settings are demanding."));
        Raw(SparklineHtml("Memory use", session.HardwareSamples.Select(h => (double)h.RamLoadPercent), "#fbbf24", "A line close to 100% can cause stutters and slow loading."));
        Raw("</div>");

        Raw("<h2>What to do next</h2><div class=\"card\">");
        // Only the first six recommendations become numbered steps, counted from 1; the full list
        // appears again under Recommendations inside the technical details.
        foreach (var (item, index) in session.Recommendations.Take(6).Select((value, index) => (value, index)))
        {
            Raw($"<div class=\"step\"><span class=\"step-number\">{index + 1}</span>");
            Raw($"<div>{Esc(item)}</div></div>");
        }
        if (session.Recommendations.Count == 0) Raw("<p class=\"good\">No changes are recommended after this session.</p>");
        Raw("</div>");

        // Everything from here to the closing details tag is collapsed by default in the browser.
        Raw("<details><summary>Technical details: frame data, hardware, Windows logs and network ports</summary>");
        Raw("<h2>Game Stack Context</h2><div class=\"card\"><table>");
        // Row is declared here but used by every later table. It escapes both label and value, so
        // callers pass raw text.
        void Row(string label, string value) => Raw($"<tr><td>{Esc(label)}</td><td>{Esc(value)}</td></tr>");
        // An empty launcher string is shown as Unknown.
        Row("Launcher", session.GamingStack.Launcher.Length > 0 ? session.GamingStack.Launcher : "Unknown");
        Row("GPU / driver", session.GamingStack.GpuVendor + " / " + session.GamingStack.GpuDriver);
        Row("Display mode", $"{session.GamingStack.DisplayWidth}x{session.GamingStack.DisplayHeight} @ {session.GamingStack.DisplayRefreshHz} Hz");
        Row("Windows Game Mode", session.GamingStack.GameModeEnabled ? "Enabled" : "Disabled");
        Row("HAGS", session.GamingStack.HagsEnabled ? "Enabled" : "Disabled/unknown");
        Row("HDR", session.GamingStack.HdrActive ? "Active" : "Off");
        Raw("</table></div>");

        // The retest section exists only when the session carries a comparison with an earlier
        // run.
        var comparison = session.Comparison;
        if (comparison != null)
        {
            Raw("<h2>Optimization Retest</h2><div class=\"card\">");
            Raw($"<p class=\"{(comparison.IsImprovement ? "good" : "warn")}\">{Esc(comparison.Summary)}</p>");
            Raw("<table>");
            // The "+0.0;-0.0" format writes positives and zero with a plus sign and negatives with
            // a minus; for example, 3.46 gives "+3.5" and -2 gives "-2.0".
            Row("Average FPS", $"{comparison.AverageFpsChangePercent:+0.0;-0.0}%");
            Row("1% low FPS", $"{comparison.OnePercentLowChangePercent:+0.0;-0.0}%");
            Row("Worst frame time", $"{comparison.WorstFrameTimeChangePercent:+0.0;-0.0}%");
            Row("Average frame time", $"{comparison.AverageFrameTimeChangePercent:+0.0;-0.0}%");
            Row("P95 frame time", $"{comparison.P95FrameTimeChangePercent:+0.0;-0.0}%");
            Row("Stutter rate", $"{comparison.StutterRateChangePercent:+0.0;-0.0}%");
            Row("Average ping", $"{comparison.PingChangePercent:+0.0;-0.0}%");
            Row("Ping jitter", $"{comparison.JitterChangePercent:+0.0;-0.0}%");
            Row("Packet loss", $"{comparison.PacketLossChangePercent:+0.0;-0.0}% points");
            Row("CPU / GPU temperature", $"{comparison.CpuTemperatureChangeC:+0.0;-0.0} C / {comparison.GpuTemperatureChangeC:+0.0;-0.0} C");
            Row("Measured lag result", comparison.LagAssessment);
            Row("Reaction / visual response", comparison.ReactionAssessment);
            // The decision text is chosen by ChangesRetained alone; the summary and the action
            // lists come from the comparison itself.
            Row("Decision", comparison.ChangesRetained
                ? "Retained: measured result met the minimum safety threshold."
                : "Rolled back: the gain was not sufficiently proven or comparable.");
            Row("Changes tested", string.Join(", ", comparison.Actions));
            Row("Applied changes", string.Join(", ", comparison.AppliedActions));
            Row("Rolled back changes", string.Join(", ", comparison.RolledBackActions));
            // The rollback failure row is added only when there are failures.
            if (comparison.RollbackFailures.Count > 0)
                Row("Rollback attention required", string.Join(", ", comparison.RollbackFailures));
            Raw("</table></div>");
        }

        Raw("<h2>Controller / Input Context</h2><div class=\"card\"><table>");
        // The end-of-session list is used whenever it has any entries, even if none of them are
        // connected; only otherwise is the start list used. Only connected pads are shown.
        var controllers = (session.ControllersAtEnd.Count > 0 ? session.ControllersAtEnd : session.ControllersAtStart)
            .Where(c => c.Connected).ToList();
        if (controllers.Count == 0) Row("Controllers", "No connected XInput controller detected during the captured session.");
        foreach (var c in controllers)
            Row($"XInput slot {c.Index + 1}", $"{c.BatteryType}, battery {c.BatteryLevel}, " +
                $"local driver poll {c.DriverPollMicroseconds:0.0} µs, packet {c.PacketNumber}");
        // Every detected controller device is listed, whether or not it is connected through
        // XInput. The driver date is added in brackets only when present, and the boolean flags go
        // through YesNo and Signature.
        foreach (var controller in session.DetectedControllers)
            Row(controller.Name, $"{controller.Vendor}, {controller.ConnectionType}, driver {controller.Driver} " +
                $"{controller.DriverVersion}" + (controller.DriverDate is { } date ? $" ({date:yyyy-MM-dd})" : "") +
                $", status {controller.DeviceStatus}, signature {Signature(controller.DriverSigned)}, " +
                $"VID/PID {controller.VendorId}/{controller.ProductId}, rumble {YesNo(controller.SupportsRumble)}, " +
                $"triggers {YesNo(controller.SupportsTriggers)}, motion {YesNo(controller.SupportsMotion)}, " +
                $"touchpad {YesNo(controller.SupportsTouchpad)}; {controller.RecommendedMode}");
        // Summary rows appear only when input transitions were recorded. Actions are counted
        // case-sensitively, and the 20 most frequent are listed with their counts.
        if (session.ControllerInputTimeline.Count > 0)
        {
            var topActions = session.ControllerInputTimeline.SelectMany(sample => sample.Actions)
                .GroupBy(action => action, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count())
                .Take(20)
                .ToList();
            // The first figure counts timeline samples and the second counts every action across
            // them, so one sample with three actions adds 1 and 3.
            Row("Controller input transitions", $"{session.ControllerInputTimeline.Count:N0} local packet changes; {session.ControllerInputTimeline.SelectMany(sample => sample.Actions).Count():N0} button/stick/trigger actions");
            if (topActions.Count > 0)
                Row("Most frequent controller actions", string.Join(", ", topActions.Select(group => $"{group.Key} ({group.Count():N0})")));
            Row("Research export", "The companion controller-input.csv uses session-relative timestamps and can be aligned with an offline video using --action-offset-ms.");
        }
        Raw("</table></div>");

        Raw("<h2>Frame Performance</h2><div class=\"card\"><table>");
        // Frame statistics are shown only when frames were captured; otherwise a single
        // explanatory row replaces them.
        if (fps.FrameCount > 0)
        {
            Row("Average FPS", $"{fps.AverageFps:0.0}");
            Row("1% low FPS", $"{fps.OnePercentLowFps:0.0}");
            Row("0.1% low FPS", $"{fps.PointOnePercentLowFps:0.0}");
            Row("Average frame time", $"{fps.AverageFrameTimeMs:0.00} ms");
            Row("Median frame time", $"{fps.MedianFrameTimeMs:0.00} ms");
            Row("P95 frame time", $"{fps.P95FrameTimeMs:0.00} ms");
            Row("P99 / P99.9 frame time", $"{fps.P99FrameTimeMs:0.00} / {fps.P999FrameTimeMs:0.00} ms");
            Row("Frame-time deviation", $"{fps.FrameTimeStandardDeviationMs:0.00} ms");
            Row("Frame-time consistency", $"{fps.FrameTimeCoefficientOfVariationPercent:0.00}% coefficient of variation");
            Row("Stutter frames (>1.5x median)", $"{fps.StutterFramePercent:0.00}%");
            Row("Severe stutter frames (>2.5x median)", $"{fps.SevereStutterFramePercent:0.00}%");
            Row("Worst frame time", $"{fps.MaxFrameTimeMs:0.0} ms");
            Row("Frames captured", fps.FrameCount.ToString("N0"));
        }
        else Row("FPS capture", "No present events captured (app must run as administrator for ETW FPS capture).");
        Raw("</table></div>");

        var benchmark = session.FinalBenchmarkSummary;
        // All benchmark sections are skipped when the summary has no samples.
        if (benchmark.SampleCount > 0)
        {
            Raw("<h2>Synchronized Benchmark Timeline</h2><div class=\"card\"><table>");
            Row("Timeline samples", benchmark.SampleCount.ToString("N0"));
            Row("Coverage", $"{benchmark.CoveragePercent:0.0}% at {benchmark.AverageSampleIntervalSeconds:0.00} s average interval");
            Row("Primary measured limiter", $"{benchmark.PrimaryLimiter} ({benchmark.PrimaryLimiterConfidencePercent:0}% of classified time)");
            Row("Diagnostic health score", $"{benchmark.DiagnosticScore}/100 (frame-pacing stability {benchmark.FramePacingStabilityPercent:0.0}%)");
            Row("Stutter rate", $"{benchmark.StutterEventCount:N0} events ({benchmark.StutterEventsPerMinute:0.00}/minute), {benchmark.LongHitchCount:N0} frames above 100 ms");
            // Limiter shares are listed largest share first.
            Row("Limiter time", string.Join(", ", benchmark.LimiterTimePercent.OrderByDescending(item => item.Value).Select(item => $"{item.Key} {item.Value:0.0}%")));
            Raw("</table></div>");

            if (benchmark.ComponentMetrics.Count > 0)
            {
                Raw("<h2>Component Performance Distribution</h2><div class=\"card\"><table>");
                Raw("<tr><th>Metric</th><th>Minimum</th><th>Average</th><th>P95</th><th>Peak</th><th>Samples</th></tr>");
                foreach (var metric in benchmark.ComponentMetrics)
                {
                    // The number of decimals follows the metric's peak. A peak below 10 in
                    // absolute value gets two decimals (a peak of 3.2 uses "0.00"); anything
                    // larger gets one. These ToString calls use the current culture, unlike the
                    // invariant CSV exports.
                    var format = Math.Abs(metric.Maximum) < 10 ? "0.00" : "0.0";
                    Raw("<tr>");
                    Raw($"<td>{Esc(metric.Name)}</td>");
                    Raw($"<td>{metric.Minimum.ToString(format)} {Esc(metric.Unit)}</td>");
                    Raw($"<td>{metric.Average.ToString(format)} {Esc(metric.Unit)}</td>");
                    Raw($"<td>{metric.P95.ToString(format)} {Esc(metric.Unit)}</td>");
                    Raw($"<td>{metric.Maximum.ToString(format)} {Esc(metric.Unit)}</td>");
                    Raw($"<td>{metric.Samples:N0}</td>");
                    Raw("</tr>");
                }
                Raw("</table></div>");
            }

            if (benchmark.Findings.Count > 0)
            {
                Raw("<h2>Timeline-Correlated Findings</h2><div class=\"card\"><ul>");
                foreach (var finding in benchmark.Findings) Raw($"<li>{Esc(finding)}</li>");
                Raw("</ul></div>");
            }

            Raw("<h2>Benchmark Telemetry Coverage</h2><div class=\"card\"><table>");
            // All sources are joined with semicolons into one cell.
            Row("Sources", string.Join("; ", benchmark.TelemetrySources));
            if (benchmark.UnavailableMetrics.Count > 0)
                Row("Unavailable on this hardware/driver", string.Join("; ", benchmark.UnavailableMetrics));
            Row("Measurement boundary", "Read-only OS process, I/O and graphics presentation telemetry. No game memory, injection, hooks, kernel bypasses or protected-process modification.");
            Raw("</table></div>");
        }

        // The fleet sections appear only when a comparison with other runs is attached.
        var fleet = session.FleetComparison;
        if (fleet != null)
        {
            Raw("<h2>Anonymous Global Position</h2><div class=\"card\"><table>");
            Row("Comparable cohort", $"{fleet.Cohort} ({fleet.CohortSampleCount:N0} runs)");
            Row("Average FPS percentile", $"{fleet.AverageFpsPercentile:0.0}th percentile");
            Row("1% low percentile", $"{fleet.OnePercentLowPercentile:0.0}th percentile");
            Row("Frame consistency percentile", $"{fleet.ConsistencyPercentile:0.0}th percentile");
            Row("Peer average / 1% low", $"{fleet.PeerAverageFps:0.0} / {fleet.PeerOnePercentLowFps:0.0} FPS");
            Row("Top 5% average / 1% low", $"{fleet.EliteAverageFps:0.0} / {fleet.EliteOnePercentLowFps:0.0} FPS");
            Row("Top 5% P95 frame time", $"{fleet.EliteP95FrameTimeMs:0.00} ms");
            // The data window text is lowercased because it is printed mid-sentence.
            Row("Comparison confidence", $"{fleet.ConfidencePercent:0}% using {fleet.DataWindow.ToLowerInvariant()}");
            Raw("</table></div>");
            if (fleet.EliteSetups.Count > 0)
            {
                Raw("<h2>Top-Performing Anonymous Setup Targets</h2><div class=\"card\"><table>");
                Raw("<tr><th>CPU</th><th>GPU</th><th>RAM / speed</th><th>Storage</th><th>Driver</th><th>Average / 1% low</th><th>P95</th></tr>");
                foreach (var setup in fleet.EliteSetups)
                    Raw($"<tr><td>{Esc(setup.CpuModel)}</td><td>{Esc(setup.GpuModel)}</td><td>{setup.RamGb:0} GB / {setup.RamSpeedMhz} MHz</td><td>{Esc(setup.StorageClass)}</td><td>{Esc(setup.GpuDriverVersion)}</td><td>{setup.AverageFps:0.0} / {setup.OnePercentLowFps:0.0} FPS</td><td>{setup.P95FrameTimeMs:0.00} ms</td></tr>");
                Raw("</table></div>");
            }
            if (fleet.Recommendations.Count > 0)
            {
                Raw("<h2>Automatic Learning Recommendations</h2><div class=\"card\"><ul>");
                foreach (var recommendation in fleet.Recommendations)
                    Raw($"<li><strong>{Esc(recommendation.Title)}</strong> {Esc(recommendation.Explanation)} {Esc(recommendation.Action)} <span class=\"muted\">({recommendation.ConfidencePercent:0}% confidence, {recommendation.SupportingSamples:N0} samples, {Esc(recommendation.EvidenceWindow)})</span></li>");
                Raw("</ul></div>");
            }
        }

        // Tuning events are shown in stored order, with their UTC timestamps converted to local
        // time in the long time pattern.
        if (session.AdaptiveTuningEvents.Count > 0)
        {
            Raw("<h2>Dynamic Live Tuning Timeline</h2><div class=\"card\"><table>");
            Raw("<tr><th>Time</th><th>Condition</th><th>Network</th><th>Safe next-menu action</th></tr>");
            foreach (var tuning in session.AdaptiveTuningEvents)
            {
                Raw("<tr>");
                Raw($"<td>{tuning.TimestampUtc.ToLocalTime():T}</td>");
                Raw($"<td>{Esc(tuning.Limiter)} — {Esc(tuning.Message)}</td>");
                Raw($"<td>{tuning.AveragePingMs:0} ms, {tuning.JitterMs:0.0} jitter, {tuning.PacketLossPercent:0.0}% loss</td>");
                Raw($"<td>{Esc(string.Join("; ", tuning.RecommendedSettings))}</td>");
                Raw("</tr>");
            }
            Raw("</table></div>");
        }

        // Every Average and Max call below depends on this count check, because they throw on an
        // empty list.
        if (session.HardwareSamples.Count > 0)
        {
            Raw("<h2>Hardware During Session</h2><div class=\"card\"><table>");
            Row("CPU load avg / max", $"{session.HardwareSamples.Average(x => x.CpuLoadPercent):0}% / {session.HardwareSamples.Max(x => x.CpuLoadPercent):0}%");
            Row("CPU temp avg / max", $"{session.HardwareSamples.Average(x => x.CpuTempC):0} C / {session.HardwareSamples.Max(x => x.CpuTempC):0} C");
            Row("GPU load avg / max", $"{session.HardwareSamples.Average(x => x.GpuLoadPercent):0}% / {session.HardwareSamples.Max(x => x.GpuLoadPercent):0}%");
            Row("GPU temp avg / max", $"{session.HardwareSamples.Average(x => x.GpuTempC):0} C / {session.HardwareSamples.Max(x => x.GpuTempC):0} C");
            Row("GPU hotspot max", $"{session.HardwareSamples.Max(x => x.GpuHotspotTempC):0} C");
            Row("CPU / GPU clocks max", $"{session.HardwareSamples.Max(x => x.CpuClockMhz):0} / {session.HardwareSamples.Max(x => x.GpuCoreClockMhz):0} MHz");
            Row("GPU memory clock max", $"{session.HardwareSamples.Max(x => x.GpuMemoryClockMhz):0} MHz");
            Row("CPU power max", $"{session.HardwareSamples.Max(x => x.CpuPowerWatts):0} W");
            Row("GPU power max", $"{session.HardwareSamples.Max(x => x.GpuPowerWatts):0} W");
            Row("Fan speed max", $"CPU {session.HardwareSamples.Max(x => x.CpuFanRpm):0}, GPU {session.HardwareSamples.Max(x => x.GpuFanRpm):0}, case {session.HardwareSamples.Max(x => x.SystemFanRpm):0}, pump {session.HardwareSamples.Max(x => x.PumpRpm):0} RPM");
            Row("Motherboard / storage temp max", $"{session.HardwareSamples.Max(x => x.MotherboardTempC):0} / {session.HardwareSamples.Max(x => x.StorageTempC):0} C");
            Row("VRAM used max", $"{session.HardwareSamples.Max(x => x.GpuVramUsedMb):0} MB");
            Row("RAM used max", $"{session.HardwareSamples.Max(x => x.RamUsedGb):0.0} GB ({session.HardwareSamples.Max(x => x.RamLoadPercent):0}%)");
            Row("Storage activity max", $"{session.HardwareSamples.Max(x => x.StorageActivityPercent):0}%");
            Row("Storage throughput max", $"{session.HardwareSamples.Max(x => x.StorageReadMBps):0.0} MB/s read / {session.HardwareSamples.Max(x => x.StorageWriteMBps):0.0} MB/s write");
            Raw("</table></div>");

            // Raw sensor readings come from the last snapshot only; LastOrDefault with ?? [] gives
            // an empty list when there is no snapshot.
            var latestSensors = session.HardwareSamples.LastOrDefault()?.Sensors ?? [];
            if (latestSensors.Count > 0)
            {
                Raw("<h2>Latest Raw Sensor Readings</h2><div class=\"card\"><table>");
                Raw("<tr><td>Hardware / sensor</td><td>Current / hardware min / hardware max</td></tr>");
                // Readings are sorted by hardware type, then hardware name, then sensor name, so
                // related readings sit together.
                foreach (var sensor in latestSensors.OrderBy(x => x.HardwareType).ThenBy(x => x.Hardware).ThenBy(x => x.Sensor))
                {
                    // A missing hardware minimum or maximum shows as "-".
                    var min = sensor.Min?.ToString("0.##") ?? "-";
                    var max = sensor.Max?.ToString("0.##") ?? "-";
                    Row($"{sensor.Hardware} [{sensor.HardwareType}] - {sensor.Sensor} ({sensor.SensorType})",
                       $"{sensor.Value:0.##} / {min} / {max} {sensor.Unit}");
                }
                Raw("</table></div>");
            }
        }

        Raw("<h2>Network During Session</h2><div class=\"card\"><table>");
        if (session.FinalNetworkStats.SampleCount > 0)
        {
            // Ping colour bands are under 30 ms good, under 60 ms warn, otherwise bad, so 45 ms is
            // warn. This row is written with Raw so the class can be placed on the value cell.
            var nClass = session.FinalNetworkStats.AveragePingMs < 30 ? "good" :
                         session.FinalNetworkStats.AveragePingMs < 60 ? "warn" : "bad";
            Raw($"<tr><td>Average ping</td><td class=\"{nClass}\">{session.FinalNetworkStats.AveragePingMs:0.0} ms</td></tr>");
            Row("Min / max ping", $"{session.FinalNetworkStats.MinPingMs:0} / {session.FinalNetworkStats.MaxPingMs:0} ms");
            Row("Jitter", $"{session.FinalNetworkStats.JitterMs:0.0} ms");
            // The "0.#" format drops a trailing zero, so 3 shows as "3%" and 2.5 as "2.5%".
            Row("Packet loss", $"{session.FinalNetworkStats.PacketLossPercent:0.#}%");
            Row("Samples", session.FinalNetworkStats.SampleCount.ToString());
        }
        else Row("Network", "No probes recorded.");
        Raw("</table></div>");

        var portSamples = session.NetworkPortSamples;
        if (portSamples.Count > 0)
        {
            // The process and listening tables describe only the latest port sample; only the peak
            // throughput row looks at all samples.
            var latestPorts = portSamples[^1];
            // Entries without a process name are dropped and the rest are grouped per process,
            // ignoring case. Each group lists up to 12 distinct local addresses, and the 60
            // processes with the most endpoints are kept.
            var topProcesses = latestPorts.Ports
                .Where(port => !string.IsNullOrWhiteSpace(port.ProcessName))
                .GroupBy(port => port.ProcessName, StringComparer.OrdinalIgnoreCase)
                .Select(group => (
                    Name: group.Key,
                    PortCount: group.Count(),
                    Ports: group.Select(port => port.LocalAddress).Distinct(StringComparer.OrdinalIgnoreCase).Take(12)
                ))
                .OrderByDescending(item => item.PortCount)
                .Take(60)
                .ToList();
            // Listening ports are entries whose protocol starts with TCP and whose state is
            // LISTENING, sorted by their local address text.
            var listening = latestPorts.Ports
                .Where(port => port.Protocol.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)
                    && port.State.Equals("LISTENING", StringComparison.OrdinalIgnoreCase))
                .OrderBy(port => port.LocalAddress)
                .ToList();
            Raw("<h2>Network Throughput and Ports</h2><div class=\"card\"><table>");
            Row("Sample count", portSamples.Count.ToString());
            Row("Active TCP / listening TCP / UDP", $"{latestPorts.ActiveTcpConnections} / {latestPorts.ListeningTcpPorts} / {latestPorts.UdpEndpoints}");
            // Throughput is stored in bytes per second and divided by 1024 to give KB/s, so 51200
            // becomes 50.0.
            Row("Latest throughput", $"{latestPorts.TotalBytesReceivedPerSecond / 1024:0.0} KB/s down / {latestPorts.TotalBytesSentPerSecond / 1024:0.0} KB/s up");
            Row("Peak throughput sampled", $"{portSamples.Max(item => item.TotalBytesReceivedPerSecond) / 1024:0.0} KB/s down / {portSamples.Max(item => item.TotalBytesSentPerSecond) / 1024:0.0} KB/s up");
            Raw("</table>");
            Raw("<table><tr><td>Process</td><td>Endpoints in latest sample</td></tr>");
            foreach (var process in topProcesses)
                Row($"{process.Name} ({process.PortCount})", string.Join(", ", process.Ports));
            // When listening ports exist, the first table is closed and a second one opened;
            // either way, the final closing tags end whichever table is open.
            if (listening.Count > 0)
            {
                Raw("</table><table><tr><td>Listening port</td><td>Owner</td></tr>");
                foreach (var port in listening)
                    Row(port.LocalAddress, $"{port.ProcessName} PID {port.ProcessId}");
            }
            Raw("</table></div>");
        }

        if (session.SystemDiagnostics.Count > 0)
        {
            // Only the last diagnostic snapshot is reported.
            var diagnostic = session.SystemDiagnostics[^1];
            var resources = diagnostic.Resources;
            Raw("<h2>Deep System Diagnostics</h2><div class=\"card\"><table>");
            Row("Captured", diagnostic.CapturedAt.ToString("f"));
            Row("Event history", diagnostic.IncludesEventHistory
                ? "Last seven days, warning/error/critical, bounded for local reporting"
                : "Not included in this start snapshot");
            Row("System uptime", $"{diagnostic.SystemUptime:d\\.hh\\:mm\\:ss}");
            Row("CPU load", $"{resources.CpuLoadPercent:0.0}%");
            // Used memory is derived as total minus available, so 32 GB total with 20 GB available
            // shows 12.0 / 32.0 GB.
            Row("Physical memory", $"{resources.TotalRamGb - resources.AvailableRamGb:0.0} / {resources.TotalRamGb:0.0} GB ({resources.RamLoadPercent:0.0}%)");
            Row("Committed memory", $"{resources.CommittedMemoryGb:0.0} / {resources.CommitLimitGb:0.0} GB " +
                $"({resources.CommitUsagePercent:0.0}%)");
            Row("Page file / power", $"{resources.PageFileUsagePercent:0.0}% / {resources.PowerMode}");
            Row("Processes / threads / handles", $"{diagnostic.TotalProcessCount} / {resources.ThreadCount:N0} / {resources.HandleCount:N0}");
            Row("System resource activity", $"{resources.ContextSwitchesPerSecond:N0} context switches/s, " +
                $"{resources.ProcessorQueueLength} processor queue, {resources.SystemCallsPerSecond:N0} system calls/s, " +
                $"{resources.FileDataOperationsPerSecond:N0} file operations/s");
            Row("Memory paging and caches", $"{resources.PageFaultsPerSecond:0} faults/s, " +
                $"{resources.PagesInputPerSecond:0} pages in/s, {resources.PagesOutputPerSecond:0} pages out/s, " +
                $"{resources.CacheMb:0} MB cache, {resources.PoolPagedMb:0}/{resources.PoolNonPagedMb:0} MB pools");
            Row("Services / startup items", $"{diagnostic.TotalServiceCount} / {diagnostic.StartupPrograms.Count}");
            Row("RGB / lighting software", string.Join(", ", diagnostic.LightingSoftware));
            Row("RGB / lighting devices", diagnostic.LightingDevices.Count > 0
                ? string.Join("; ", diagnostic.LightingDevices)
                : "No vendor lighting device was exposed through Windows PnP");
            Raw("</table></div>");

            if (diagnostic.Issues.Count > 0)
            {
                Raw("<h2>Active System Issues</h2><div class=\"card\"><table>");
                // Severity is drawn as that many exclamation marks, so a severity of 3 becomes
                // [!!!].
                foreach (var issue in diagnostic.Issues)
                    Row($"[{new string('!', issue.Severity)}] {issue.Category}: {issue.Title}", $"{issue.Evidence} Action: {issue.SafeAction} " +
                        $"Method: {issue.FixType}.");
                Raw("</table></div>");
            }

            if (diagnostic.PageFiles.Count > 0)
            {
                Raw("<h2>Page Files</h2><div class=\"card\"><table>");
                foreach (var item in diagnostic.PageFiles)
                    Row(item.Name, $"{item.UsedGb:0.00} / {item.AllocatedGb:0.00} GB, {item.UsagePercent:0.0}% used, peak {item.PeakUsedGb:0.00} GB");
                Raw("</table></div>");
            }

            if (diagnostic.NetworkInterfaces.Count > 0)
            {
                Raw("<h2>Network Interfaces</h2><div class=\"card\"><table>");
                foreach (var item in diagnostic.NetworkInterfaces)
                    Row($"{item.Name} [{item.Type}]", $"{item.Status}, {item.SpeedMbps:N0} Mbps, " +
                        $"{item.BytesReceived / 1024.0 / 1024.0:0} MB in / {item.BytesSent / 1024.0 / 1024.0:0} MB out; " +
                        $"addresses: {string.Join(", ", item.IpAddresses)}");
                Raw("</table></div>");
            }

            if (diagnostic.Configuration.Count > 0)
            {
                Raw("<h2>Relevant Windows Configuration</h2><div class=\"card\"><table>");
                foreach (var item in diagnostic.Configuration)
                    Row(item.Area, item.Value + " — " + item.Interpretation);
                Raw("</table></div>");
            }

            if (diagnostic.Processes.Count > 0)
            {
                Raw("<h2>Open Processes</h2><div class=\"card\"><table>");
                foreach (var process in diagnostic.Processes)
                    Row($"{process.Name} PID {process.Id}", $"{process.WorkingSetMb:0.0} MB working set, " +
                        $"{process.PrivateMemoryMb:0.0} MB private, {process.ThreadCount} threads, " +
                        $"{process.HandleCount} handles, {process.IoReadBytes / 1024.0 / 1024.0:0} MB read / " +
                        $"{process.IoWriteBytes / 1024.0 / 1024.0:0} MB write, {process.Priority}, responding {YesNo(process.Responding)}, {process.ExecutablePath}; {process.User}");
                Raw("</table></div>");
            }

            if (diagnostic.Services.Count > 0)
            {
                Raw("<h2>Windows Services</h2><div class=\"card\"><table>");
                // Services are grouped by status, then sorted by display name within each status.
                foreach (var service in diagnostic.Services.OrderBy(service => service.Status).ThenBy(service => service.DisplayName))
                    Row($"{service.DisplayName} [{service.Name}]", $"{service.Status}, start {service.StartMode}, account {service.Account}; {service.ExecutablePath}");
                Raw("</table></div>");
            }

            if (diagnostic.StartupPrograms.Count > 0)
            {
                Raw("<h2>Startup Programs</h2><div class=\"card\"><table>");
                foreach (var program in diagnostic.StartupPrograms)
                    Row(program.Name, $"{program.Location}; {program.User}; {program.Command}");
                Raw("</table></div>");
            }

            if (diagnostic.Events.Count > 0)
            {
                Raw("<h2>Recent Windows Warning and Error Events</h2><div class=\"card\"><table>");
                // Events are listed newest first.
                foreach (var evt in diagnostic.Events.OrderByDescending(item => item.CreatedAt))
                    Row($"{evt.CreatedAt:yyyy-MM-dd HH:mm:ss} / {evt.Channel} / {evt.Provider} / event {evt.EventId} / {evt.Level}", evt.Message);
                Raw("</table></div>");
            }

            if (diagnostic.CollectionWarnings.Count > 0)
            {
                Raw("<h2>Diagnostic Collection Warnings</h2><div class=\"card\"><ul>");
                // Duplicate warning texts are collapsed with Distinct.
                foreach (var warning in diagnostic.CollectionWarnings.Distinct())
                    Raw($"<li class=\"warn\">{Esc(warning)}</li>");
                Raw("</ul></div>");
            }
        }

        // The bottleneck and recommendation lists still sit inside the collapsed details block,
        // which closes right after them.
        if (session.BottlenecksDetected.Count > 0)
        {
            Raw("<h2>Bottlenecks Detected</h2><div class=\"card\"><ul>");
            foreach (var b in session.BottlenecksDetected) Raw($"<li class=\"warn\">{Esc(b)}</li>");
            Raw("</ul></div>");
        }

        Raw("<h2>Recommendations</h2><div class=\"card\"><ul>");
        foreach (var r in session.Recommendations) Raw($"<li>{Esc(r)}</li>");
        // An empty recommendation list still gets one list item, so the card is never blank.
        if (session.Recommendations.Count == 0) Raw("<li class=\"good\">No further action needed.</li>");
        Raw("</ul></div>");
        Raw("</details>");

        Raw("<p class=\"sub\">Generated by DorneVik &middot; <a href=\"https://DorneVik.example\">DorneVik.example</a></p>");
        // The closing script stores the serialized text in copyResults. The click handler tries
        // the asynchronous clipboard API first. If that throws, it selects a temporary textarea
        // and runs the copy command instead. In both cases the button label returns to its default
        // after 2200 ms.
        Raw($$"""
<script>
  const copyResults = {{encodedCopyText}};
  document.getElementById('copy-results').addEventListener('click', async () => {
    const button = document.getElementById('copy-results');
    const status = document.getElementById('copy-status');
    try {
      await navigator.clipboard.writeText(copyResults);
      button.textContent = 'COPIED';
      status.textContent = 'Your results were copied. Paste them anywhere you want to share them.';
    } catch (error) {
      const area = document.createElement('textarea');
      area.value = copyResults;
      document.body.appendChild(area);
      area.select();
      document.execCommand('copy');
      area.remove();
      button.textContent = 'COPIED';
      status.textContent = 'Your results were copied using the compatible browser method.';
    }
    setTimeout(() => button.textContent = 'COPY MY RESULTS', 2200);
  });
</script>
</body></html>
""");
        return html.ToString();
    }

    /// <summary>
    /// Builds the plain-language paragraph used by both the hero section and the copied text, so
    /// the two always say the same thing.
    /// </summary>
    private static string BuildSimpleSummary(GameSession session)
    {
        // Without frame data, no smoothness rating is attempted.
        if (session.FinalFpsStats.FrameCount == 0)
            return "This session was recorded, but Windows did not provide enough frame data to rate gameplay smoothness. Hardware and system findings are still available below.";

        // Average FPS bands are 120 or more, 60 or more and 45 or more, otherwise low; 75 FPS
        // reads as generally smooth.
        var smoothness = session.FinalFpsStats.AverageFps >= 120 ? "very smooth"
            : session.FinalFpsStats.AverageFps >= 60 ? "generally smooth"
            : session.FinalFpsStats.AverageFps >= 45 ? "playable, with visible slowdowns possible"
            : "currently experiencing low frame speed";
        // Consistency compares the 1% low with 65% of the average. An average of 100 with a 1% low
        // of 70 passes (70 is at least 65), while a 1% low of 50 would report dips.
        var consistency = session.FinalFpsStats.OnePercentLowFps >= session.FinalFpsStats.AverageFps * .65
            ? "Frame delivery was reasonably consistent."
            : "The game had noticeable dips during its slowest moments.";
        // Optional sentences either start with a space or are empty, so the final concatenation
        // stays well spaced whether or not they apply.
        var limiter = session.FinalBenchmarkSummary.SampleCount > 0
            ? $" The strongest measured limiter was {session.FinalBenchmarkSummary.PrimaryLimiter.ToLowerInvariant()}."
            : "";
        var diagnostic = session.SystemDiagnostics.LastOrDefault();
        // The highest-severity issue of the last diagnostic snapshot is named. On ties,
        // OrderByDescending keeps list order, so the earliest listed issue wins. With no snapshot
        // or no issue, the no-issue sentence is used.
        var primaryIssue = diagnostic?.Issues.OrderByDescending(issue => issue.Severity).FirstOrDefault();
        var fleetText = session.FleetComparison is { } fleet ? $" Global benchmark position: {fleet.AverageFpsPercentile:0}th percentile for average FPS and {fleet.OnePercentLowPercentile:0}th for 1% lows." : "";
        return $"Overall, this game ran {smoothness}. {consistency}{limiter}{fleetText} " +
               (primaryIssue == null ? "No major active Windows issue was identified."
                : $"The most important computer issue to review is {primaryIssue.Title.ToLowerInvariant()}.");
    }

    /// <summary>
    /// Builds the plain-text version that the copy button puts on the clipboard. Its FPS lines are
    /// not gated on FrameCount, so they print the stored values even when no frames were captured.
    /// </summary>
    private static string BuildCopyText(GameSession session)
    {
        var lines = new List<string>
        {
            "DorneVik results — " + session.GameName,
            $"Session: {session.StartTime:g}",
            $"Duration: {session.Duration:hh\\:mm\\:ss}",
            "",
            BuildSimpleSummary(session),
            "",
            $"Average FPS: {session.FinalFpsStats.AverageFps:0.0}",
            $"1% low FPS: {session.FinalFpsStats.OnePercentLowFps:0.0}",
            $"P95 frame time: {session.FinalFpsStats.P95FrameTimeMs:0.00} ms",
            $"Worst frame time: {session.FinalFpsStats.MaxFrameTimeMs:0.0} ms",
            $"Measured limiter: {session.FinalBenchmarkSummary.PrimaryLimiter}",
            $"Average ping: {session.FinalNetworkStats.AveragePingMs:0} ms",
            $"Jitter: {session.FinalNetworkStats.JitterMs:0.0} ms",
            $"Packet loss: {session.FinalNetworkStats.PacketLossPercent:0.0}%",
            "",
            "Recommended next steps:"
        };
        // Every recommendation is listed here, unlike the six numbered steps on the page.
        if (session.Recommendations.Count == 0) lines.Add("- No changes recommended.");
        else lines.AddRange(session.Recommendations.Select(item => "- " + item));
        var diagnostic = session.SystemDiagnostics.LastOrDefault();
        // The null-conditional comparison is false when there is no diagnostic snapshot, so the
        // issue block is then skipped.
        if (diagnostic?.Issues.Count > 0)
        {
            lines.Add("");
            lines.Add("Active system issues:");
            // Severity is printed as n/3.
            lines.AddRange(diagnostic.Issues.Select(issue => $"- [{issue.Severity}/3] {issue.Title}: {issue.SafeAction}"));
        }

        // Lines are joined with the platform newline.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// cssClass is inserted unescaped; every caller in this class passes a fixed class name such as
    /// good or warn.
    /// </summary>
    private static string MetricHtml(string label, string value, string explanation, string cssClass) =>
        $"<div class=\"metric\"><div class=\"label\">{Esc(label)}</div>" +
        $"<div class=\"value {cssClass}\">{Esc(value)}</div>" +
        $"<div class=\"explain\">{Esc(explanation)}</div></div>";

    /// <summary>
    /// Draws a small SVG line chart inside a 400 by 110 viewBox.
    /// </summary>
    private static string SparklineHtml(string title, IEnumerable<double> source, string color, string explanation)
    {
        // NaN, infinite and negative values are dropped before plotting.
        var values = source.Where(value => double.IsFinite(value) && value >= 0).ToArray();
        if (values.Length > 60)
        {
            // Long series are thinned by keeping every stride-th point, with stride = ceil(n /
            // 60). For example, 150 values give stride 3 and 50 points, and 61 values give stride
            // 2 and 31 points.
            var stride = (int)Math.Ceiling(values.Length / 60.0);
            values = values.Where((_, index) => index % stride == 0).ToArray();
        }
        string plot;
        // A single point cannot form a line, so fewer than two values show a placeholder message
        // instead.
        if (values.Length < 2)
        {
            plot = "<svg viewBox=\"0 0 400 110\"><line x1=\"8\" y1=\"96\" x2=\"392\" y2=\"96\" stroke=\"#46506b\" stroke-width=\"2\"/><text x=\"200\" y=\"58\" text-anchor=\"middle\" fill=\"#9ba9c4\" font-size=\"15\">More session data needed</text></svg>";
        }
        else
        {
            // The top of the scale is the largest value but at least 1, which avoids dividing by
            // zero for an all-zero series.
            var max = Math.Max(1, values.Max());
            var points = values.Select((value, index) =>
            {
                // x spreads the points evenly from 8 to 392, so three points land at 8, 200 and
                // 392. y maps zero to the baseline at 98 and the maximum to 10, so with a maximum
                // of 120 a value of 60 lands at 98 - 44 = 54.
                var x = 8 + (index * 384.0 / (values.Length - 1));
                var y = 98 - Math.Min(92, value / max * 88);
                return $"{x:0.##},{y:0.##}";
            });
            var polyline = string.Join(" ", points);
            plot = $"<svg viewBox=\"0 0 400 110\" role=\"img\" aria-label=\"{Esc(title)} chart\">" +
                   $"<line x1=\"8\" y1=\"98\" x2=\"392\" y2=\"98\" stroke=\"#46506b\" stroke-width=\"1\"/>" +
                   $"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"3\" stroke-linecap=\"round\" stroke-linejoin=\"round\" points=\"{polyline}\"/></svg>";
        }
        return $"<div class=\"chart\"><h3>{Esc(title)}</h3>" +
               $"<small>{Esc(explanation)}</small>{plot}</div>";
    }

    /// <summary>
    /// Renders an optimization audit. Items are grouped by category in ascending order, and within
    /// a category they are sorted by priority, highest first, then by title.
    /// </summary>
    private static string BuildAuditHtml(OptimizationAudit audit)
    {
        var audit_html = new StringBuilder();
        // This is a plain raw string without $, so the CSS braces need no doubling.
        audit_html.Append("""
<!DOCTYPE html>
<html lang="en"><head><meta charset="utf-8">
<title>DorneVik Expert Optimization Audit</title>
<style>
  :root { color-scheme: light; }
  body { font-family: 'Segoe UI', sans-serif; background: #f6f7fb; color: #1f2430; margin: 0; padding: 2rem; }
  h1 { color: #7d2ae8; } h2 { color: #1f2430; border-bottom: 1px solid #dee1eb; padding-bottom: .35rem; }
  .summary, .item { background: #fff; border: 1px solid #dee1eb; border-radius: 14px; padding: 1rem 1.25rem; margin: .75rem 0; }
  .meta { color: #646c7e; } .good { color: #009382; } .warn { color: #d07d14; } .bad { color: #d33a50; }
  .action { margin-top: .55rem; line-height: 1.45; } a { color: #7d2ae8; }
</style></head><body>
<h1>DorneVik Expert Optimization Audit</h1>
""");
        audit_html.Append($"<div class=\"summary\"><p>{Esc(audit.Summary)}</p>");
        audit_html.Append($"<p class=\"meta\">Generated {audit.GeneratedAt:f}. {audit.Items.Count} checks across hardware, Windows, gameplay, input, network, storage and benchmark methodology.</p></div>");
        foreach (var group in audit.Items.GroupBy(item => item.Category).OrderBy(group => group.Key))
        {
            audit_html.Append($"<h2>{Esc(group.Key)}</h2>");
            foreach (var item in group.OrderByDescending(item => item.Priority).ThenBy(item => item.Title))
            {
                // Maps state to colour: Good is green, Action is red, Verify and DoNotChange are
                // amber, and any other state is muted.
                var cls = item.State switch { AuditState.Good => "good", AuditState.Action => "bad", AuditState.Verify => "warn", AuditState.DoNotChange => "warn", _ => "meta" };
                audit_html.Append("<div class=\"item\">");
                audit_html.Append($"<strong class=\"{cls}\">[{item.State}] {Esc(item.Title)}</strong>");
                // Priority is shown as that many exclamation marks.
                audit_html.Append($"<p class=\"meta\">Priority {new string('!', item.Priority)} &middot; {Esc(item.Remediation)}</p>");
                audit_html.Append($"<p><b>Evidence:</b> {Esc(item.Evidence)}</p>");
                audit_html.Append($"<p class=\"action\"><b>Action:</b> {Esc(item.Action)}</p>");
                audit_html.Append($"<p><b>Expected impact:</b> {Esc(item.ExpectedImpact)}</p>");
                // The guidance link and the tweak id are optional and are skipped when null.
                if (item.OfficialUrl != null) audit_html.Append($"<p><a href=\"{Esc(item.OfficialUrl)}\">Official guidance</a></p>");
                if (item.TweakId != null) audit_html.Append($"<p class=\"meta\">Verified tweak: {Esc(item.TweakId)}</p>");
                audit_html.Append("</div>");
            }
        }
        audit_html.Append("<p class=\"meta\">DorneVik never recommends silently disabling security, driver signing, Secure Boot, VBS/HVCI or anti-cheat protections.</p></body></html>");
        return audit_html.ToString();
    }

    /// <summary>
    /// Ampersands are replaced first; replacing them later would turn the &amp;lt; and &amp;gt;
    /// just produced into &amp;amp;lt; and &amp;amp;gt;. For example, a&lt;b&amp;c becomes
    /// a&amp;lt;b&amp;amp;c.
    /// </summary>
    private static string Esc(string text) =>
        text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// A false flag is rendered as "unknown/no" rather than a plain "no".
    /// </summary>
    private static string YesNo(bool value) => value ? "yes" : "unknown/no";
    /// <summary>
    /// Renders a nullable flag: true gives signed, false gives unsigned and null gives unknown.
    /// </summary>
    private static string Signature(bool? signed) => signed == true ? "signed" : signed == false ? "unsigned" : "unknown";

    /// <summary>
    /// Shared by every write and read of sessions, checkpoints and audits. Output is indented and
    /// null properties are omitted, so a null value is absent from the file and reading it back
    /// leaves that property at its default or initializer value.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
