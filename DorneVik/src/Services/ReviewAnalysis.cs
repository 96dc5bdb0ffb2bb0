/*
 * Plain result types for review analysis: an outcome with an optional report path, a coach answer
 * with its sources and boundary, and stage progress.
 */
using NAudio.Wave;

namespace DorneVik.Services;

public sealed class ReviewAnalysisResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public string? ReportPath { get; init; }
}

public sealed record CoachQueryResult(string Answer, IReadOnlyList<string> Sources, string Boundary);

public sealed record ReviewAnalysisProgress(int Percent, string Stage, string Detail);
