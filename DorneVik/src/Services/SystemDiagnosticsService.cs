/*
 * Builds one snapshot of a Windows machine's state by running a fixed sequence of read-only
 * collectors, then derives ranked issues from what was gathered. Capture creates the snapshot and
 * passes it to each collector through TryRead, so a failing area adds a warning to
 * CollectionWarnings and the rest still run. Most collectors go through Query, which runs a WMI
 * query with a timeout, hands each result to a callback and records its own warnings into the same
 * list. Lighting detection reads the process and service lists filled earlier, and Analyze runs
 * last because it reads every other part of the snapshot.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DorneVik.Models;
using DorneVik.Native;

namespace DorneVik.Services;

/// <summary>
/// Collects bounded, read-only Windows state for diagnosis. It never changes system, service,
/// driver, firewall, registry, network, process or event-log state. Raw command lines are not
/// stored, so collection cannot accidentally retain environment-derived tokens in support reports.
/// </summary>
public sealed class SystemDiagnosticsService
{
    /// <summary>
    /// Event logs read by ReadEventHistory, in this order. All channels share one 750-record cap,
    /// so earlier channels can use it up before later ones are reached. A channel that does not
    /// exist on the machine is skipped without a warning.
    /// </summary>
    private static readonly string[] EventChannels =
    {
        "System",
        "Application",
        "Microsoft-Windows-WHEA-Logger/Operational",
        "Microsoft-Windows-Kernel-PnP/Configuration",
        "Microsoft-Windows-DiskDiagnostic/Operational",
        "Microsoft-Windows-Windows Defender/Operational"
    };

    /// <summary>
    /// Lowercase fragments matched case-insensitively as substrings against process names, service
    /// display names and Plug and Play device names. A hit adds the fragment itself, not the full
    /// matched name, to the lighting list.
    /// </summary>
    private static readonly string[] LightingNames =
    {
        "auraservice", "lightingservice", "icueservice", "razer synapse",
        "rzsdkservice", "rgbfusion", "signalrgb", "mysticlight",
        "openrgb", "steelseries gg", "logi options", "armoury crate", "asus aac"
    };

    /// <summary>
    /// Runs every collector in a fixed order and always returns a snapshot, even when some areas
    /// fail, because failures become entries in CollectionWarnings. Uptime comes from the
    /// millisecond tick count since boot.
    /// </summary>
    public SystemDiagnosticSnapshot Capture(bool includeEventHistory)
    {
        var snapshot = new SystemDiagnosticSnapshot
        {
            IncludesEventHistory = includeEventHistory,
            SystemUptime = TimeSpan.FromMilliseconds(Environment.TickCount64)
        };

        TryRead(snapshot, "system resources", () => ReadResources(snapshot));
        TryRead(snapshot, "page files", () => ReadPageFiles(snapshot));
        // Processes must be read before DetectLightingSoftware, which matches against the process
        // and service lists.
        TryRead(snapshot, "processes", () => ReadProcesses(snapshot));
        // Services and startup entries share one TryRead, so an exception escaping ReadServices
        // would skip ReadStartupPrograms too. WMI errors caught inside Query do not escape, so
        // they only cost their own query.
        TryRead(snapshot, "services and startup apps", () =>
        {
            ReadServices(snapshot);
            ReadStartupPrograms(snapshot);
        });
        TryRead(snapshot, "network state", () =>
        {
            ReadNetworkInterfaces(snapshot);
            ReadConnections(snapshot);
        });
        TryRead(snapshot, "relevant Windows configuration", () => ReadRelevantConfiguration(snapshot));
        // Event history is optional; when it is skipped, snapshot.Events stays empty and none of
        // the event-based rules in Analyze can fire.
        if (includeEventHistory) TryRead(snapshot, "Windows event history", () => ReadEventHistory(snapshot));
        TryRead(snapshot, "RGB and lighting inventory", () => DetectLightingSoftware(snapshot));
        // Analysis must stay last because it reads resources, page files, services, network
        // adapters, events and the lighting list. If it throws one of TryRead's caught types,
        // Issues is not assigned and a warning is added instead.
        TryRead(snapshot, "system issue analysis", () => snapshot.Issues = Analyze(snapshot));

        return snapshot;
    }

    /// <summary>
    /// Fills snapshot.Resources from several WMI classes and a walk over all processes. Each Query
    /// is independent, so one failing class leaves its fields at their defaults while the others
    /// still fill.
    /// </summary>
    private static void ReadResources(SystemDiagnosticSnapshot snapshot)
    {
        var resources = snapshot.Resources;
        Query("SELECT FreePhysicalMemory, TotalVisibleMemorySize, TotalVirtualMemorySize, FreeVirtualMemory, NumberOfProcesses, NumberOfLicensedUsers FROM Win32_OperatingSystem", item =>
        {
            // Win32_OperatingSystem reports these sizes in kilobytes, so dividing by 1024 twice
            // gives GB. Example: total 16,777,216 KB and free 4,194,304 KB give 16 GB total, 4 GB
            // available and a load of 75%.
            var totalKb = GetDouble(item, "TotalVisibleMemorySize");
            var freeKb = GetDouble(item, "FreePhysicalMemory");
            var commitTotalKb = GetDouble(item, "TotalVirtualMemorySize");
            var commitFreeKb = GetDouble(item, "FreeVirtualMemory");
            resources.TotalRamGb = totalKb / 1024.0 / 1024.0;
            resources.AvailableRamGb = freeKb / 1024.0 / 1024.0;
            // A zero total, as when the property is missing and GetDouble returns 0, yields 0%
            // instead of dividing by zero.
            resources.RamLoadPercent = totalKb > 0 ? (totalKb - freeKb) * 100.0 / totalKb : 0;
            resources.CommitLimitGb = commitTotalKb / 1024.0 / 1024.0;
            // Math.Max clamps committed memory to zero if free virtual memory reports more than
            // the total.
            resources.CommittedMemoryGb = Math.Max(0, commitTotalKb - commitFreeKb) / 1024.0 / 1024.0;
            resources.CommitUsagePercent = commitTotalKb > 0 ? Math.Max(0, commitTotalKb - commitFreeKb) * 100.0 / commitTotalKb : 0;
        }, snapshot.CollectionWarnings);

        // The _Total instance gives the averaged load across all logical processors.
        Query("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'", item =>
        {
            resources.CpuLoadPercent = GetDouble(item, "PercentProcessorTime");
        }, snapshot.CollectionWarnings);

        Query("SELECT ContextSwitchesPersec, ProcessorQueueLength, SystemCallsPersec, FileDataOperationsPersec FROM Win32_PerfFormattedData_PerfOS_System", item =>
        {
            // Formatted counters already arrive as per-second rates; the int cast drops any
            // fraction.
            resources.ContextSwitchesPerSecond = (int)GetDouble(item, "ContextSwitchesPersec");
            resources.ProcessorQueueLength = (int)GetDouble(item, "ProcessorQueueLength");
            resources.SystemCallsPerSecond = (int)GetDouble(item, "SystemCallsPersec");
            resources.FileDataOperationsPerSecond = (int)GetDouble(item, "FileDataOperationsPersec");
        }, snapshot.CollectionWarnings);

        // CacheBytes and the pool sizes arrive in bytes, so two divisions by 1024 give MB.
        Query("SELECT PageFaultsPersec, PagesInputPersec, PagesOutputPersec, CacheBytes, PoolPagedBytes, PoolNonpagedBytes FROM Win32_PerfFormattedData_PerfOS_Memory", item =>
        {
            resources.PageFaultsPerSecond = GetDouble(item, "PageFaultsPersec");
            resources.PagesInputPerSecond = GetDouble(item, "PagesInputPersec");
            resources.PagesOutputPerSecond = GetDouble(item, "PagesOutputPersec");
            resources.CacheMb = GetDouble(item, "CacheBytes") / 1024.0 / 1024.0;
            resources.PoolPagedMb = GetDouble(item, "PoolPagedBytes") / 1024.0 / 1024.0;
            resources.PoolNonPagedMb = GetDouble(item, "PoolNonpagedBytes") / 1024.0 / 1024.0;
        }, snapshot.CollectionWarnings);

        Query("SELECT AllocatedBaseSize, CurrentUsage, PeakUsage FROM Win32_PageFileUsage", item =>
        {
            // Keeps the highest usage percentage across all page files, since Math.Max compares
            // each row against what earlier rows stored. Example: 1,024 MB used of 4,096 MB
            // allocated gives 25%; a zero allocation gives 0.
            resources.PageFileUsagePercent = Math.Max(resources.PageFileUsagePercent,
                item["AllocatedBaseSize"] == null ? GetDouble(item, "CurrentUsage") :
                GetDouble(item, "AllocatedBaseSize") > 0 ? GetDouble(item, "CurrentUsage") * 100.0 / GetDouble(item, "AllocatedBaseSize") : 0);
        }, snapshot.CollectionWarnings);

        // Threads and handles are summed over every process. A process that exits or denies access
        // while being read is skipped, so the totals cover only readable processes.
        var processes = Process.GetProcesses();
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    resources.ThreadCount += process.Threads.Count;
                    resources.HandleCount += process.HandleCount;
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                finally { process.Dispose(); }
            }
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
        // The offset is taken at the current local time, so daylight saving is reflected; a zone
        // at UTC+1 during summer time reads 2.
        resources.UtcOffsetHours = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
        // Machines without a battery are reported as AC plus the power line status; otherwise line
        // status and battery charge status are combined.
        resources.PowerMode = System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus == System.Windows.Forms.BatteryChargeStatus.NoSystemBattery
            ? $"AC / {System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus}"
            : $"{System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus} / {System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus}";
    }

    /// <summary>
    /// Records each page file separately. Win32_PageFileUsage sizes are in MB, so one division by
    /// 1024 gives GB. Example: 8,192 MB allocated with 2,048 MB used gives 8 GB, 2 GB and 25%.
    /// </summary>
    private static void ReadPageFiles(SystemDiagnosticSnapshot snapshot)
    {
        Query("SELECT Name, AllocatedBaseSize, CurrentUsage, PeakUsage, Status FROM Win32_PageFileUsage", item =>
        {
            var allocated = GetDouble(item, "AllocatedBaseSize");
            var used = GetDouble(item, "CurrentUsage");
            snapshot.PageFiles.Add(new PageFileState
            {
                Name = GetString(item, "Name"),
                AllocatedGb = allocated / 1024.0,
                UsedGb = used / 1024.0,
                PeakUsedGb = GetDouble(item, "PeakUsage") / 1024.0,
                UsagePercent = allocated > 0 ? used * 100.0 / allocated : 0
            });
        }, snapshot.CollectionWarnings);
    }

    /// <summary>
    /// Builds the process list, keeps the 300 largest by working set, then attaches owner names. A
    /// process that throws one of the caught types while its row is built is left out entirely,
    /// while the Safe helpers turn failures of single fields into defaults.
    /// </summary>
    private static void ReadProcesses(SystemDiagnosticSnapshot snapshot)
    {
        var processes = new List<ProcessState>();
        var allProcesses = Process.GetProcesses();
        // The total counts every process returned, including ones later skipped by exceptions, so
        // it can exceed the stored list for that reason as well as because of the cap.
        snapshot.TotalProcessCount = allProcesses.Length;
        foreach (var process in allProcesses)
        {
            try
            {
                // IO counters fall back to zeros when the native call fails or the handle cannot
                // be opened.
                var io = SafeIoCounters(process);
                // Processes without a main window are counted as responding, because only windowed
                // processes have a message loop to test. The unsigned IO transfer counts are cast
                // to long.
                processes.Add(new ProcessState
                {
                    Id = process.Id,
                    Name = process.ProcessName,
                    ExecutablePath = SafeProcessPath(process),
                    StartedAt = SafeStartTime(process),
                    WorkingSetMb = process.WorkingSet64 / 1024.0 / 1024.0,
                    PrivateMemoryMb = process.PrivateMemorySize64 / 1024.0 / 1024.0,
                    VirtualMemoryMb = process.VirtualMemorySize64 / 1024.0 / 1024.0,
                    UserProcessorSeconds = SafeProcessorTime(process, false),
                    PrivilegedProcessorSeconds = SafeProcessorTime(process, true),
                    IoReadBytes = (long)io.ReadTransferCount,
                    IoWriteBytes = (long)io.WriteTransferCount,
                    HandleCount = process.HandleCount,
                    ThreadCount = process.Threads.Count,
                    Priority = SafePriority(process),
                    Responding = process.MainWindowHandle == IntPtr.Zero || process.Responding
                });
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            catch (UnauthorizedAccessException) { }
            catch (NotSupportedException) { }
            finally { process.Dispose(); }
        }

        // Sorting happens after all rows are built, so the cap keeps the 300 largest working sets,
        // not the first 300 enumerated.
        snapshot.Processes.AddRange(processes.OrderByDescending(row => row.WorkingSetMb).Take(300));
        if (snapshot.TotalProcessCount > snapshot.Processes.Count)
        {
            snapshot.CollectionWarnings.Add($"Process inventory was bounded to the {snapshot.Processes.Count} highest-memory processes out of {snapshot.TotalProcessCount}.");
        }

        // Owners are looked up after the cap, so only kept rows receive a User value.
        FillProcessOwners(snapshot);
    }

    /// <summary>
    /// Service executable paths go through SanitizeCommand, so arguments after the executable are
    /// not kept.
    /// </summary>
    private static void ReadServices(SystemDiagnosticSnapshot snapshot)
    {
        Query("SELECT Name, DisplayName, State, StartMode, StartName, PathName FROM Win32_Service", item =>
        {
            snapshot.Services.Add(new ServiceState
            {
                Name = GetString(item, "Name"),
                DisplayName = GetString(item, "DisplayName"),
                Status = GetString(item, "State"),
                StartMode = GetString(item, "StartMode"),
                Account = GetString(item, "StartName"),
                ExecutablePath = SanitizeCommand(GetString(item, "PathName"))
            });
        }, snapshot.CollectionWarnings);
        // TotalServiceCount equals the number of rows added, which covers only rows read before
        // any query failure.
        snapshot.TotalServiceCount = snapshot.Services.Count;
    }

    /// <summary>
    /// Startup entries come from WMI's Win32_StartupCommand class; each command is reduced to its
    /// executable part, as service paths are.
    /// </summary>
    private static void ReadStartupPrograms(SystemDiagnosticSnapshot snapshot)
    {
        Query("SELECT Name, Location, Command, User FROM Win32_StartupCommand", item =>
        {
            snapshot.StartupPrograms.Add(new StartupProgramState
            {
                Name = GetString(item, "Name"),
                Location = GetString(item, "Location"),
                Command = SanitizeCommand(GetString(item, "Command")),
                User = GetString(item, "User")
            });
        }, snapshot.CollectionWarnings);
    }

    /// <summary>
    /// Adds one row per adapter. An adapter whose statistics or properties throw is skipped rather
    /// than recorded with blanks.
    /// </summary>
    private static void ReadNetworkInterfaces(SystemDiagnosticSnapshot snapshot)
    {
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                var statistics = network.GetIPStatistics();
                var properties = network.GetIPProperties();
                // Speed is reported in bits per second, so dividing by 1,000,000 gives Mbps; a 1
                // Gbit adapter reports 1,000,000,000 and is stored as 1000. Zero or negative speed
                // is stored as 0, and at most 12 unicast addresses are kept.
                snapshot.NetworkInterfaces.Add(new NetworkInterfaceState
                {
                    Name = network.Name,
                    Description = network.Description,
                    Type = network.NetworkInterfaceType.ToString(),
                    Status = network.OperationalStatus.ToString(),
                    SpeedMbps = network.Speed > 0 ? network.Speed / 1_000_000 : 0,
                    IpAddresses = properties.UnicastAddresses.Select(address => address.Address.ToString()).Take(12).ToList(),
                    BytesSent = statistics.BytesSent,
                    BytesReceived = statistics.BytesReceived
                });
            }
            catch (NetworkInformationException) { } // Some virtual/VPN providers do not expose every counter.
            catch (System.ComponentModel.Win32Exception) { }
            catch (NotImplementedException) { }
        }
    }

    /// <summary>
    /// Stores at most 300 active TCP connections plus up to 100 TCP and 100 UDP listeners, taken in
    /// enumeration order. Listeners have no remote endpoint, so RemoteAddress is left unset for
    /// them.
    /// </summary>
    private static void ReadConnections(SystemDiagnosticSnapshot snapshot)
    {
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        foreach (var tcp in properties.GetActiveTcpConnections().Take(300))
        {
            snapshot.NetworkConnections.Add(new NetworkConnectionState
            {
                Protocol = "TCP",
                LocalAddress = tcp.LocalEndPoint.ToString(),
                RemoteAddress = tcp.RemoteEndPoint.ToString(),
                State = tcp.State.ToString()
            });
        }
        foreach (var listener in properties.GetActiveTcpListeners().Take(100))
        {
            snapshot.NetworkConnections.Add(new NetworkConnectionState { Protocol = "TCP listener", LocalAddress = listener.ToString(), State = "Listening" });
        }
        foreach (var listener in properties.GetActiveUdpListeners().Take(100))
        {
            snapshot.NetworkConnections.Add(new NetworkConnectionState { Protocol = "UDP", LocalAddress = listener.ToString(), State = "Listening" });
        }
    }

    /// <summary>
    /// Reads six named registry values. AddRegistry records only values that exist, so absent keys
    /// produce neither an entry nor a warning.
    /// </summary>
    private static void ReadRelevantConfiguration(SystemDiagnosticSnapshot snapshot)
    {
        AddRegistry(snapshot, Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", "Fast Startup");
        AddRegistry(snapshot, Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagingFiles", "Page file configuration");
        AddRegistry(snapshot, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options", "MitigationOptions", "Global image mitigations");
        AddRegistry(snapshot, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "Windows display version");
        AddRegistry(snapshot, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", "Windows update build revision");
        AddRegistry(snapshot, Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "TdrLevel", "Display driver timeout policy");
    }

    /// <summary>
    /// Collects critical, error and warning events from the last seven days across EventChannels,
    /// newest first within each channel.
    /// </summary>
    private static void ReadEventHistory(SystemDiagnosticSnapshot snapshot)
    {
        // The cutoff is in UTC and each timestamp is converted to UTC before comparing, so the
        // local time zone does not shift the window.
        var cutoff = DateTime.UtcNow.AddDays(-7);
        foreach (var channel in EventChannels)
        {
            var added = 0;
            try
            {
                // The XPath filter keeps levels 1 to 3, which LevelName maps to Critical, Error
                // and Warning. Reverse direction returns the newest records first, which is what
                // lets the loop stop at the first record older than the cutoff.
                var query = new EventLogQuery(channel, PathType.LogName, "*[System[(Level=1 or Level=2 or Level=3)]]")
                {
                    ReverseDirection = true,
                    TolerateQueryErrors = true
                };
                using var reader = new EventLogReader(query);
                // The 750 cap counts all channels together, not per channel.
                while (snapshot.Events.Count < 750)
                {
                    using var record = reader.ReadEvent();
                    if (record is null) break;
                    // Records without a creation time cannot be placed in the window, so they are
                    // skipped without stopping the loop.
                    if (record.TimeCreated is not { } timestamp) continue;
                    // Because records arrive newest first, the first one older than seven days
                    // ends this channel.
                    if (timestamp.ToUniversalTime() < cutoff) break;
                    // Messages are cut to 1800 characters plus an ellipsis, and the level falls
                    // back to LevelName when no display name is available.
                    snapshot.Events.Add(new WindowsEventRecord
                    {
                        Channel = channel,
                        Provider = record.ProviderName ?? "",
                        EventId = record.Id,
                        ProcessId = record.ProcessId,
                        Level = record.LevelDisplayName ?? LevelName(record.Level),
                        CreatedAt = timestamp.ToLocalTime(),
                        Message = Limit(SafeEventDescription(record), 1800)
                    });
                    added++;
                }
            }
            catch (EventLogNotFoundException) { }
            catch (UnauthorizedAccessException)
            {
                snapshot.CollectionWarnings.Add($"Windows denied access to the {channel} event log.");
            }
            catch (EventLogException ex)
            {
                snapshot.CollectionWarnings.Add($"{channel} events: {ex.Message}");
            }

            // Only the two main channels warn when empty. The warning also appears when earlier
            // channels already reached the 750 cap or when reading threw, since added stays 0 in
            // both cases.
            if (added == 0 && (channel == "System" || channel == "Application"))
            {
                snapshot.CollectionWarnings.Add($"No critical, error, or warning events were read from {channel} in the last seven days.");
            }
        }
    }

    /// <summary>
    /// Relies on Processes and Services being filled first; with empty lists nothing can match.
    /// </summary>
    private static void DetectLightingSoftware(SystemDiagnosticSnapshot snapshot)
    {
        // Process names and service display names are pooled, so a fragment found in either source
        // is listed once.
        var names = snapshot.Processes.Select(item => item.Name).Concat(snapshot.Services.Select(item => item.DisplayName)).ToList();
        snapshot.LightingSoftware.AddRange(LightingNames
            .Where(known => names.Any(actual => actual.Contains(known, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        // The placeholder is excluded again in Analyze by its "No common" prefix, so changing this
        // text requires changing that filter.
        if (snapshot.LightingSoftware.Count == 0)
        {
            snapshot.LightingSoftware.Add("No common RGB/lighting controller was detected");
        }

        // Devices match the same fragments plus the generic words below, and each hit stores name,
        // status and device ID. Example: a device whose name contains "RGB" with status OK is
        // stored as "name [OK] id".
        Query("SELECT Name, DeviceID, Status FROM Win32_PnPEntity", item =>
        {
            var name = GetString(item, "Name");
            if (LightingNames.Any(known => name.Contains(known, StringComparison.OrdinalIgnoreCase)) ||
                name.Contains("RGB", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("lighting", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("aura", StringComparison.OrdinalIgnoreCase) ||
                name.Contains("chroma", StringComparison.OrdinalIgnoreCase))
            {
                snapshot.LightingDevices.Add($"{name} [{GetString(item, "Status")}] {GetString(item, "DeviceID")}");
            }
        }, snapshot.CollectionWarnings);
    }

    /// <summary>
    /// Turns the snapshot into issues. Event rules go through AddEventIssue, which adds at most one
    /// issue per rule, and one event can satisfy several rules. The remaining checks read resource
    /// figures, page files, services, adapters, the lighting list and two registry keys, each
    /// adding fixed advice with evidence from the numbers.
    /// </summary>
    private static List<SystemIssue> Analyze(SystemDiagnosticSnapshot snapshot)
    {
        var issues = new List<SystemIssue>();
        AddEventIssue(issues, snapshot.Events, e => e.Provider.Contains("WHEA", StringComparison.OrdinalIgnoreCase), 3,
            "Hardware", "Hardware errors were recorded by Windows",
            "Back up important data, inspect cooling and power, run vendor CPU/RAM/storage diagnostics, and review the newest WHEA report before changing firmware.");
        AddEventIssue(issues, snapshot.Events, e => e.Provider.Contains("EventLog", StringComparison.OrdinalIgnoreCase) && e.EventId == 6008, 2,
            "Reliability", "Windows shut down unexpectedly",
            "Check Kernel-Power, dump, driver and storage events around the same timestamp before changing settings.");
        AddEventIssue(issues, snapshot.Events, e => e.EventId == 41 && e.Provider.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase), 3,
            "Power", "Unexpected loss of power or hang",
            "Check cooling, power cabling, PSU load, sleep/hibernate behavior and the vendor BIOS/power profile. Do not disable bug checks or watchdogs.");
        // Matches any event with ID 1001 from any provider, or any message containing "bugcheck".
        AddEventIssue(issues, snapshot.Events, e => e.EventId == 1001 || e.Message.Contains("bugcheck", StringComparison.OrdinalIgnoreCase), 3,
            "Reliability", "A bug check or system crash was recorded",
            "Preserve the minidump, identify the faulting module, update the affected signed driver, and retest. Do not delete dump files before analysis.");
        AddEventIssue(issues, snapshot.Events, e => e.EventId is 7 or 51 or 55 or 129 or 153 or 154, 3,
            "Storage", "Storage, filesystem, or device I/O errors were recorded",
            "Back up data now, inspect drive SMART/health and cabling, run the storage vendor diagnostic, and avoid stress tests until the device is healthy.");
        // The or-pattern binds to EventId, so the provider must contain Display and the ID must be
        // 14, 4101 or 4107.
        AddEventIssue(issues, snapshot.Events, e => e.Provider.Contains("Display", StringComparison.OrdinalIgnoreCase) && e.EventId is 14 or 4101 or 4107, 3,
            "GPU", "The display driver stopped or reset",
            "Update or clean-install the supported GPU driver, verify temperatures and power connections, and remove overclocking while reproducing.");
        AddEventIssue(issues, snapshot.Events, e => e.EventId == 1000 && e.Provider.Contains("Application", StringComparison.OrdinalIgnoreCase), 2,
            "Application", "Applications crashed repeatedly",
            "Review the repeated application/faulting-module pair, repair or update that signed application, and inspect its WER reports before system-wide changes.");
        // Covers the whole 7000 to 7099 event ID range from any provider.
        AddEventIssue(issues, snapshot.Events, e => e.EventId is >= 7000 and <= 7099, 2,
            "Services", "A Windows service failed to start or control",
            "Repair or update the owning application, confirm the service account and dependency, and leave security services enabled.");
        AddEventIssue(issues, snapshot.Events, e => e.EventId == 1014 && e.Provider.Contains("DNS", StringComparison.OrdinalIgnoreCase), 1,
            "Network", "DNS resolution timeouts were recorded",
            "Test the configured DNS server and compare Ethernet versus Wi-Fi before changing adapters or DNS policy.");

        // Requiring available RAM above zero keeps a failed memory query, where every field stays
        // 0, from raising this issue. Example: 15.2 of 16 GB used is 95% and fires.
        if (snapshot.Resources.AvailableRamGb > 0 && snapshot.Resources.RamLoadPercent > 90)
        {
            issues.Add(new SystemIssue
            {
                Severity = 3,
                Category = "Memory",
                Title = "Physical memory is near saturation",
                Evidence = $"{snapshot.Resources.RamLoadPercent:0}% RAM used; {snapshot.Resources.AvailableRamGb:0.0} GB available",
                SafeAction = "Close unnecessary background applications, reduce texture/VRAM-heavy settings, and check the top memory processes before considering more RAM.",
                FixType = "Guided"
            });
        }

        // Fires on either overall commit above 90% or any single page file above 90%.
        if (snapshot.Resources.CommitUsagePercent > 90 || snapshot.PageFiles.Any(page => page.UsagePercent > 90))
        {
            // DefaultIfEmpty yields one null element when no page files were read, and the
            // null-conditional turns it into 0%, so Max never runs on an empty sequence.
            issues.Add(new SystemIssue
            {
                Severity = 2,
                Category = "Memory",
                Title = "Commit charge or page-file usage is high",
                Evidence = $"Commit {snapshot.Resources.CommitUsagePercent:0}%; pagefile max {snapshot.PageFiles.DefaultIfEmpty().Max(p => p?.UsagePercent ?? 0):0}%",
                SafeAction = "Leave the page file managed by Windows unless a supported game explicitly requires otherwise; close memory-heavy applications and verify available drive space.",
                FixType = "Guided"
            });
        }

        // Counts services set to Auto that are not Running; state text comes straight from WMI, so
        // stopped and every other non-running state count alike.
        var stoppedAutomaticServices = snapshot.Services.Count(service => service.StartMode.Equals("Auto", StringComparison.OrdinalIgnoreCase) &&
                                                                 !service.Status.Equals("Running", StringComparison.OrdinalIgnoreCase));
        if (stoppedAutomaticServices >= 5)
        {
            issues.Add(new SystemIssue
            {
                Severity = 1,
                Category = "Services",
                Title = "Several automatic services are not running",
                Evidence = $"{stoppedAutomaticServices} automatic services are stopped or failed",
                SafeAction = "Review only the owner/service-specific errors. Trigger-start and deferred services can be stopped normally; do not bulk-enable, delete, or disable security services.",
                FixType = "Guided"
            });
        }

        // An empty adapter list, as after a failed network read, also has no Up adapter and raises
        // this issue.
        if (!snapshot.NetworkInterfaces.Any(network => network.Status.Equals("Up", StringComparison.OrdinalIgnoreCase)))
        {
            issues.Add(new SystemIssue
            {
                Severity = 2,
                Category = "Network",
                Title = "No active network interface was detected",
                Evidence = "Every enumerated adapter was down or unavailable.",
                SafeAction = "Check physical/network hardware and Windows network status, then run the built-in Network troubleshooter or reconnect through the supported Wi-Fi/Ethernet control.",
                FixType = "Guided"
            });
        }

        // The queue threshold scales with logical processors but never drops below 4. Example: 8
        // logical processors give a limit of 16, so a queue of 17 fires.
        if (snapshot.Resources.ContextSwitchesPerSecond > 120_000 || snapshot.Resources.ProcessorQueueLength > Math.Max(4, Environment.ProcessorCount * 2))
        {
            issues.Add(new SystemIssue
            {
                Severity = 2,
                Category = "CPU",
                Title = "High CPU scheduler contention or context-switch rate",
                Evidence = $"{snapshot.Resources.ContextSwitchesPerSecond:N0} context switches/sec; processor queue length {snapshot.Resources.ProcessorQueueLength}.",
                SafeAction = "Close background polling tools, overlays, browsers, and virtual machines before launching games to reduce scheduling latency.",
                FixType = "Guided"
            });
        }

        // Both conditions are needed: more than 50 page reads per second fire only when RAM load
        // is also above 80%.
        if (snapshot.Resources.PagesInputPerSecond > 50.0 && snapshot.Resources.RamLoadPercent > 80.0)
        {
            issues.Add(new SystemIssue
            {
                Severity = 2,
                Category = "Memory",
                Title = "Active memory paging (hard page faults) detected",
                Evidence = $"{snapshot.Resources.PagesInputPerSecond:0.0} pages read/sec at {snapshot.Resources.RamLoadPercent:0}% RAM utilization.",
                SafeAction = "Free physical RAM by closing memory-heavy background apps before gaming to prevent disk-backed traversal hitches.",
                FixType = "Guided"
            });
        }

        // Drops the placeholder added by DetectLightingSoftware so only detected fragment names
        // count; two or more raise the issue.
        var activeMacros = snapshot.LightingSoftware.Where(s => !s.StartsWith("No common", StringComparison.OrdinalIgnoreCase)).ToList();
        if (activeMacros.Count >= 2)
        {
            issues.Add(new SystemIssue
            {
                Severity = 1,
                Category = "Background",
                Title = "Multiple RGB/peripheral lighting suites running",
                Evidence = $"Detected {activeMacros.Count} suites: {string.Join(", ", activeMacros)}.",
                SafeAction = "Consolidate or exit unused lighting/peripheral background services during competitive sessions; multiple polling daemons can add micro-stutter.",
                FixType = "Guided"
            });
        }

        // Reads two registry keys at analysis time rather than from data stored in the snapshot.
        if (IsRebootPending())
        {
            issues.Add(new SystemIssue
            {
                Severity = 2,
                Category = "Windows",
                Title = "A Windows or driver restart is pending",
                Evidence = "Windows Update or Component Based Servicing flagged RebootPending/RebootRequired.",
                SafeAction = "Restart Windows before benchmarking or troubleshooting anti-cheat/driver issues so pending updates take effect.",
                FixType = "Guided"
            });
        }

        // Highest severity first, then alphabetical by category within equal severity. Example: a
        // severity-3 Storage issue precedes a severity-2 Memory issue, which precedes a severity-2
        // Network issue.
        return issues.OrderByDescending(issue => issue.Severity).ThenBy(issue => issue.Category).ToList();
    }

    /// <summary>
    /// The existence of either key means a restart is pending; no value is read. Any exception,
    /// including denied access, reports false.
    /// </summary>
    private static bool IsRebootPending()
    {
        try
        {
            using var wu = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (wu != null) return true;
            using var cbs = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            return cbs != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds one summary issue from all events matching predicate, or nothing when none match.
    /// Evidence gives the count, the earliest and latest timestamps in general date format, and the
    /// first match's message cut to 300 characters.
    /// </summary>
    private static void AddEventIssue(List<SystemIssue> issues, IEnumerable<WindowsEventRecord> events,
        Func<WindowsEventRecord, bool> predicate, int severity, string category, string title, string action)
    {
        // The first match is the newest record from the earliest channel that had one, because
        // events were stored channel by channel, newest first.
        var matches = events.Where(predicate).ToList();
        if (matches.Count == 0) return;
        // EventIds lists each matched ID once in ascending order, and these issues are never
        // marked as fixable.
        issues.Add(new SystemIssue
        {
            Severity = severity,
            Category = category,
            Title = title,
            Evidence = $"{matches.Count} matching event(s) from {matches.Min(e => e.CreatedAt):g} to {matches.Max(e => e.CreatedAt):g}. {Limit(matches[0].Message, 300)}",
            SafeAction = action,
            EventIds = matches.Select(item => item.EventId).Distinct().OrderBy(item => item).ToList(),
            CanAttemptFix = false,
            FixType = "Guided"
        });
    }

    /// <summary>
    /// Maps process IDs to owners with the WMI GetOwner method, then copies names onto the stored
    /// rows by ID.
    /// </summary>
    private static void FillProcessOwners(SystemDiagnosticSnapshot snapshot)
    {
        var owners = new Dictionary<int, string>();
        Query("SELECT ProcessId FROM Win32_Process", item =>
        {
            try
            {
                // A missing ProcessId becomes 0.
                var id = Convert.ToInt32(item["ProcessId"] ?? 0);
                using var args = item.InvokeMethod("GetOwner", null, new InvokeMethodOptions());
                var user = args?["User"]?.ToString() ?? "";
                var domain = args?["Domain"]?.ToString() ?? "";
                owners[id] = string.IsNullOrWhiteSpace(domain) ? user : domain + "\\" + user;
            }
            catch (ManagementException) { }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { }
        }, snapshot.CollectionWarnings);
        foreach (var process in snapshot.Processes)
        {
            // Processes that exited between the two enumerations, or whose owner could not be
            // read, keep User unset.
            if (owners.TryGetValue(process.Id, out var user)) process.User = user;
        }
    }

    /// <summary>
    /// Opens the key read-only and records the value under a readable area label; a missing key or
    /// value returns without a record. Only denied access becomes a warning here, and other
    /// exceptions reach the caller's TryRead.
    /// </summary>
    private static void AddRegistry(SystemDiagnosticSnapshot snapshot, RegistryKey root, string path, string name, string area)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            var value = key?.GetValue(name);
            if (value is null) return;
            snapshot.Configuration.Add(new SystemSettingInfo
            {
                Area = area,
                Value = FormatRegistryValue(value),
                Interpretation = "Read-only configuration state; no registry value was changed."
            });
        }
        catch (UnauthorizedAccessException ex)
        {
            snapshot.CollectionWarnings.Add($"{area}: {ex.Message}");
        }
    }

    private static string FormatRegistryValue(object value)
    {
        // Multi-string values, such as a page file list, are joined with commas after dropping
        // blank entries; other types go through Convert.ToString.
        return value is string[] strings ? string.Join(", ", strings.Where(item => !string.IsNullOrWhiteSpace(item))) :
            Convert.ToString(value) ?? "";
    }

    /// <summary>
    /// Runs one collection area and turns the listed exception types into a warning prefixed with
    /// the area name, using the innermost exception's message. Any other exception type propagates
    /// out of Capture.
    /// </summary>
    private static void TryRead(SystemDiagnosticSnapshot snapshot, string area, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ManagementException or
                                   UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Security.SecurityException or
                                   PlatformNotSupportedException or NotImplementedException or TypeLoadException or
                                   TimeoutException or FormatException or OverflowException)
        {
            snapshot.CollectionWarnings.Add($"{area}: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Runs one WMI query with a 10-second timeout and passes each result to read, disposing each
    /// object after its callback. A caught failure, from the query or from a callback, stops the
    /// remaining rows but keeps those already read, and adds one warning named after the queried
    /// class.
    /// </summary>
    private static void Query(string query, Action<ManagementObject> read, List<string> warnings)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            searcher.Options.Timeout = TimeSpan.FromSeconds(10);
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
            {
                using (item) read(item);
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or TimeoutException or
                                   System.ComponentModel.Win32Exception or InvalidOperationException or NotImplementedException)
        {
            warnings.Add($"{QueryArea(query)}: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Extracts the class name after FROM for warning prefixes, without the Win32_ prefix. Example:
    /// "SELECT Name FROM Win32_Service" gives "Service"; a query with no FROM gives "WMI".
    /// </summary>
    private static string QueryArea(string query)
    {
        var index = query.IndexOf("FROM ", StringComparison.OrdinalIgnoreCase);
        if (index < 0) return "WMI";
        var start = index + "FROM ".Length;
        var end = start;
        while (end < query.Length && (char.IsLetterOrDigit(query[end]) || query[end] == '_')) end++;
        return query[start..end].Replace("Win32_", "", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reading the main module fails for processes the current user cannot open, so any failure
    /// yields an empty path.
    /// </summary>
    private static string SafeProcessPath(Process process)
    {
        try { return process.MainModule?.FileName ?? ""; }
        catch { return ""; } // restricted operating-system processes are normal.
    }

    /// <summary>
    /// The start time can be unreadable for the same reason; null marks it as unknown.
    /// </summary>
    private static DateTime? SafeStartTime(Process process)
    {
        try { return process.StartTime; }
        catch { return null; }
    }

    /// <summary>
    /// Returns seconds of user or kernel CPU time, or 0 when it cannot be read, which looks the
    /// same as a process that has used no time.
    /// </summary>
    private static double SafeProcessorTime(Process process, bool privileged)
    {
        try { return privileged ? process.PrivilegedProcessorTime.TotalSeconds : process.UserProcessorTime.TotalSeconds; }
        catch { return 0; }
    }

    /// <summary>
    /// Returns the priority class name, or "Unavailable" when it cannot be read.
    /// </summary>
    private static string SafePriority(Process process)
    {
        try { return process.PriorityClass.ToString(); }
        catch { return "Unavailable"; }
    }

    /// <summary>
    /// Opening the process handle can throw and the native call can return false; both give a
    /// zeroed counter struct.
    /// </summary>
    private static NativeMethods.IO_COUNTERS SafeIoCounters(Process process)
    {
        try { return NativeMethods.GetProcessIoCounters(process.Handle, out var counters) ? counters : default; }
        catch { return default; }
    }

    /// <summary>
    /// FormatDescription can return null or throw when provider message resources are missing; the
    /// raw event XML is used then.
    /// </summary>
    private static string SafeEventDescription(EventRecord record)
    {
        try { return record.FormatDescription() ?? record.ToXml(); }
        catch (EventLogException) { return record.ToXml(); }
    }

    /// <summary>
    /// Maps standard event levels to names for records without a display name; anything outside 1
    /// to 5, or null, gives Unknown.
    /// </summary>
    private static string LevelName(byte? level) => level switch
    {
        1 => "Critical",
        2 => "Error",
        3 => "Warning",
        4 => "Information",
        5 => "Verbose",
        _ => "Unknown"
    };

    /// <summary>
    /// Keeps only the executable part of a command so arguments are not stored. A quoted command
    /// keeps text through the closing quote, so "\"C:\Apps\tool.exe\" --key x" becomes
    /// "\"C:\Apps\tool.exe\"". Without a closing quote the whole trimmed text is returned. An
    /// unquoted command is cut at the first space or tab.
    /// </summary>
    private static string SanitizeCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return "";
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var closing = command.IndexOf('"', 1);
            return closing > 1 ? command[..(closing + 1)] : command;
        }
        var whitespace = command.IndexOfAny(new[] { ' ', '\t' });
        return whitespace > 0 ? command[..whitespace] : command;
    }

    /// <summary>
    /// Null properties become an empty string, and values are trimmed.
    /// </summary>
    private static string GetString(ManagementBaseObject item, string name) => item[name]?.ToString()?.Trim() ?? "";
    /// <summary>
    /// Null properties count as 0 and values that cannot convert also give 0, so a missing counter
    /// reads as a zero measurement.
    /// </summary>
    private static double GetDouble(ManagementBaseObject item, string name)
    {
        try { return Convert.ToDouble(item[name] ?? 0); }
        catch { return 0; }
    }
    /// <summary>
    /// Cuts to length characters and appends an ellipsis, so the result can be three characters
    /// longer; a 2,000-character message limited to 1,800 becomes 1,803 characters.
    /// </summary>
    private static string Limit(string value, int length) => value.Length <= length ? value : value[..length] + "...";
}
