/*
 * Hosts the bundled web interface in an embedded WebView2 control and serves as its only bridge to
 * the native backend. On Load the browser is set up, the web folder is mapped to a local host, and
 * navigation is kept on that host. Page requests arrive as JSON messages, go through Dispatch to
 * the AppShellHost delegates, and each gets a reply carrying the same id. A one-second timer
 * pushes state to the page. The replay folder mapping and its in-use lease are swapped together,
 * and concurrent export requests share one running task.
 */
using System.Diagnostics;
using System.Text.Json;
using DorneVik.Services;
using Microsoft.Web.WebView2.Core;
using WinFormsApp = System.Windows.Forms.Application;

namespace DorneVik.UI.Shell;

/// <summary>
/// The rebuilt product window: an embedded Chromium surface serving the
/// bundled web interface. The managed classic window stays available on request.
/// </summary>
internal sealed class AppShellForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Virtual host names the browser uses for the web folder and the current replay folder.
    /// </summary>
    private const string AppHost = "app.dornevik.local";
    private const string ReplayHost = "replay.dornevik.local";
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly AppShellHost _host;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill
    };
    private readonly System.Windows.Forms.Timer _statePush = new() { Interval = 1000 };
    /// <summary>
    /// Directory currently mapped to ReplayHost, or null when nothing is mapped; ReplayForPage
    /// keeps it in step with _replayLease.
    /// </summary>
    private string? _mappedReplay;
    private IDisposable? _replayLease;
    /// <summary>
    /// The export in progress, so that overlapping exportReplay requests await the same task
    /// instead of starting a second export.
    /// </summary>
    private Task<(bool Ok, string Message)>? _export;

    /// <summary>
    /// Raised with a readable reason when the browser runtime cannot start; the form closes right
    /// after.
    /// </summary>
    public event Action<string>? Unavailable;

    public AppShellForm(AppShellHost host)
    {
        _host = host;
        Text = "DorneVik";
        MinimumSize = new System.Drawing.Size(1100, 700);
        Size = new System.Drawing.Size(1360, 860);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(11, 15, 23);
        Controls.Add(_web);

        _statePush.Tick += (_, _) => Push("state", SafeCall(_host.State));
        // Setup runs from Load because the WebView2 control needs a live window before its core
        // can be created.
        Load += async (_, _) => await InitializeAsync();
        FormClosed += (_, _) =>
        {
            _statePush.Stop();
            ReleaseReplayLease();
        };
    }

    private async Task InitializeAsync()
    {
        try
        {
            string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorneVik", "WebView2");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);
            // The form can close while the await is pending; returning here leaves the timer
            // unstarted and handlers unattached.
            if (IsDisposed || Disposing || _web.IsDisposed) return;
            await _web.EnsureCoreWebView2Async(env);
            if (IsDisposed || Disposing || _web.IsDisposed) return;
        }
        catch (System.ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException
            or InvalidOperationException or System.Runtime.InteropServices.COMException or DllNotFoundException)
        {
            if (IsDisposed || Disposing || _web.IsDisposed) return;
            Unavailable?.Invoke("The new app view needs the Microsoft Edge WebView2 Runtime. " + ex.Message);
            Close();
            return;
        }

        CoreWebView2 core = _web.CoreWebView2;
        var settings = core.Settings;
        // Developer tools and the default context menu are enabled only while a debugger is
        // attached.
        settings.AreDevToolsEnabled = Debugger.IsAttached;
        settings.IsStatusBarEnabled = false;
        settings.AreDefaultContextMenusEnabled = Debugger.IsAttached;
        settings.IsZoomControlEnabled = true;

        string dist = Path.Combine(AppContext.BaseDirectory, "webui");
        core.SetVirtualHostNameToFolderMapping(AppHost, dist,
            CoreWebView2HostResourceAccessKind.DenyCors);

        core.WebMessageReceived += OnMessage;
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        };
        core.NavigationStarting += (_, e) =>
        {
            // The check includes the trailing slash, so a host that merely begins with the same
            // text does not pass and is opened externally.
            if (!e.Uri.StartsWith("https://" + AppHost + "/", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };

        core.Navigate("https://" + AppHost + "/index.html");
        _statePush.Start();
    }

    /// <summary>
    /// Event handlers are async void, so every failure is caught here and sent back as an error
    /// reply instead of escaping.
    /// </summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string id = "";
        string json;
        // The raw JSON is read before yielding, so the rest of the handler works from a string
        // rather than from the event args.
        try { json = e.WebMessageAsJson; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return; }
        await Task.Yield();
        if (IsDisposed) return;
        try
        {
            using var message = JsonDocument.Parse(json);
            var root = message.RootElement;
            // ToString echoes the id whether the page sent a number or a string; a missing id
            // replies with an empty one.
            id = root.TryGetProperty("id", out var idElement) ? idElement.ToString() : "";
            // A missing method throws, and the catch below returns that as an error for this id.
            string method = root.GetProperty("method").GetString() ?? "";
            // Clone detaches args from the document, and a missing args leaves an Undefined
            // element.
            JsonElement args = root.TryGetProperty("args", out var a) ? a.Clone() : default;
            // Export is the one asynchronous request, so it is awaited here rather than passed to
            // Dispatch.
            object? result = method == "exportReplay" ? await ExportForPageAsync() : Dispatch(method, args);
            if (IsDisposed) return;
            Reply(id, true, result);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // If parsing failed before the id was read, the error goes back with an empty id.
            Reply(id, false, ex.GetBaseException().Message);
        }
    }

    private object? Dispatch(string method, JsonElement args)
    {
        switch (method)
        {
            case "state": return _host.State();
            case "games": return _host.Games();
            case "replay": return ReplayForPage();
            case "performance": return _host.Performance();
            case "setRecording":
                // Recording turns on only for a literal true in args.on; a missing, false or
                // non-boolean value turns it off.
                return new { message = _host.SetRecording(this,
                    args.ValueKind == JsonValueKind.Object && args.TryGetProperty("on", out var on)
                        && on.ValueKind == JsonValueKind.True) };
            case "openClassic": return Do(_host.OpenClassic);
            case "openExportFolder":
                return Do(() =>
                {
                    string folder = ReviewAnalysisService.ExportDirectory();
                    Directory.CreateDirectory(folder);
                    OpenExternal(folder);
                });
            case "openExternal":
                // If args is not a JSON object, TryGetProperty throws and OnMessage replies with
                // an error.
                return Do(() => OpenExternal(args.TryGetProperty("url", out var u) ? u.GetString() ?? "" : ""));
            default: throw new InvalidOperationException("Unknown request: " + method);
        }
    }

    private void ReleaseReplayLease()
    {
        _replayLease?.Dispose();
        _replayLease = null;
    }

    /// <summary>
    /// Makes sure the replay folder served under ReplayHost is the backend's current one before
    /// describing it to the page.
    /// </summary>
    private object? ReplayForPage()
    {
        ReplayView? replay = _host.Replay();
        if (replay is null)
        {
            if (_mappedReplay is not null)
            {
                _web.CoreWebView2.ClearVirtualHostNameToFolderMapping(ReplayHost);
                _mappedReplay = null;
            }
            ReleaseReplayLease();
            return null;
        }
        // Paths are compared without case, so the same folder with different casing is not
        // remapped.
        if (!string.Equals(_mappedReplay, replay.Directory, StringComparison.OrdinalIgnoreCase))
        {
            var core = _web.CoreWebView2;
            if (_mappedReplay is not null) core.ClearVirtualHostNameToFolderMapping(ReplayHost);
            ReleaseReplayLease();
            // A lease is taken on the new folder only after the old lease is released, so at most
            // one folder is held at a time.
            _replayLease = ReviewCaptureStore.MarkInUse(replay.Directory);
            core.SetVirtualHostNameToFolderMapping(ReplayHost, replay.Directory,
                CoreWebView2HostResourceAccessKind.DenyCors);
            _mappedReplay = replay.Directory;
        }
        // The camel-case options turn these names into gameName, frameCount and so on.
        return new
        {
            replay.GameName,
            capturedAt = replay.CapturedAtUtc.ToLocalTime(),
            replay.FrameCount,
            replay.HasAudio,
            replay.Analyzed,
            replay.IsHd,
            replay.Fps,
            videoUrl = replay.VideoFile is null ? null
                : $"https://{ReplayHost}/{replay.VideoFile.Replace('\\', '/')}?v={replay.CapturedAtUtc.Ticks}",
            coaching = replay.Coaching
        };
    }

    private async Task<object?> ExportForPageAsync()
    {
        _export ??= _host.ExportReplay();
        Task<(bool Ok, string Message)> running = _export;
        try
        {
            var (ok, message) = await running;
            return new { ok, message };
        }
        finally
        {
            // The field is cleared only if it still holds this task, so a waiter does not clear an
            // export started later.
            if (ReferenceEquals(_export, running)) _export = null;
        }
    }

    private static object? Do(System.Action action)
    {
        action();
        return null;
    }
    /// <summary>
    /// Converts a failed read into an { error } object so the timer keeps pushing instead of
    /// throwing.
    /// </summary>
    private static object? SafeCall(Func<object?> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return new { error = ex.GetBaseException().Message }; }
    }

    /// <summary>
    /// A reply has result when ok and error when not, never both.
    /// </summary>
    private void Reply(string id, bool ok, object? payload)
    {
        Post(new
        {
            id,
            ok,
            result = ok ? payload : null,
            error = ok ? null : payload
        });
    }

    /// <summary>
    /// The @ prefix lets the property serialize as "event".
    /// </summary>
    private void Push(string name, object? data) => Post(new { @event = name, data });

    private void Post(object message)
    {
        // Messages are dropped before the browser core exists or after the form is disposed.
        if (_web.CoreWebView2 is null || IsDisposed) return;
        _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, Json));
    }

    private static void OpenExternal(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        // Only https addresses and directories that exist are handed to the shell; anything else
        // is ignored.
        if (!target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !Directory.Exists(target)) return;
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Releases the replay lease along with the timer and browser, covering disposal even when
    /// FormClosed did not run.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _statePush.Dispose();
            ReleaseReplayLease();
            _web.Dispose();
        }
        base.Dispose(disposing);
    }
}
