/*
 * Carries the backend operations the web page may call as delegates, plus the replay description
 * those calls return. The creator fills every required delegate, and AppShellForm only calls them.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace DorneVik.UI.Shell;

/// <summary>
/// The small set of operations the rebuilt interface is allowed to ask of the
/// native backend.
/// </summary>
internal sealed class AppShellHost
{
    public required Func<object?> State { get; init; }
    public required Func<object?> Games { get; init; }
    public required Func<ReplayView?> Replay { get; init; }
    public required Func<object?> Performance { get; init; }
    /// <summary>
    /// Takes the owner window and the requested on/off state, and returns a message for the page.
    /// </summary>
    public required Func<IWin32Window?, bool, string> SetRecording { get; init; }
    public required Func<Task<(bool Ok, string Message)>> ExportReplay { get; init; }
    public required Action OpenClassic { get; init; }
}

/// <summary>
/// One saved local comparison, ready to hand to the page.
/// </summary>
internal sealed class ReplayView
{
    /// <summary>
    /// Folder mapped as the root of the replay host; VideoFile is a path relative to it.
    /// </summary>
    public required string Directory { get; init; }
    public required string GameName { get; init; }
    public required DateTime CapturedAtUtc { get; init; }
    public long FrameCount { get; init; }
    public bool HasAudio { get; init; }
    public bool Analyzed { get; init; }
    public string? VideoFile { get; init; }
    public bool IsHd { get; init; }
    public JsonElement? Coaching { get; init; }
    /// <summary>
    /// Fps is 60 unless the creator sets it.
    /// </summary>
    public int Fps { get; init; } = 60;
}
