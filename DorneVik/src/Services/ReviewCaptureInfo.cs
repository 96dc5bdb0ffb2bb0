/*
 * Data holders for a saved review capture and for map-verification choices. Every property is
 * init-only, and strings and lists default to empty rather than null. Only ReportPath,
 * CaptureError and CaptureWarning stay null when unset.
 */
using System.Runtime.Versioning;
using System.IO;
using System.Windows.Forms;
using DorneVik.Optimizations;
using NAudio.Wave;

namespace DorneVik.Services;

public sealed class ReviewCaptureInfo
{
    public string Directory { get; init; } = "";
    public string Name { get; init; } = "";
    public string GameName { get; init; } = "";
    public DateTime CapturedAtUtc { get; init; }
    public string? ReportPath { get; init; }
    public int FrameCount { get; init; }
    public string? CaptureError { get; init; }
    public string? CaptureWarning { get; init; }
    public bool HasAudio { get; init; }
    public bool IsMw4 { get; init; }
}

public sealed class ReviewMapVerificationOptions
{
    public string DetectedMapId { get; init; } = "";
    public string DetectedMode { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<ReviewMapOption> Maps { get; init; } = Array.Empty<ReviewMapOption>();
    public IReadOnlyList<string> Modes { get; init; } = Array.Empty<string>();
}
