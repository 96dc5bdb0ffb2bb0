/*
 * Raises this process's timer resolution to 1 ms while a game session runs, through the winmm
 * multimedia timer calls, and gives it back when the session ends or the app shuts down. Begin
 * and End pair up, so the request is made at most once. A failed call is kept in LastError and
 * never throws, because a game session must not fail over its timer.
 */
using System.Runtime.InteropServices;

namespace DorneVik.Services;

public sealed class TimerResolutionService : IDisposable
{
    private const uint PeriodMs = 1;
    private const uint TimerNoError = 0;
    private readonly object _lock = new();

    /// <summary>True while this process holds a 1 ms timer request.</summary>
    public bool IsActive { get; private set; }
    /// <summary>Reason the last request or release failed; cleared by the next success.</summary>
    public string? LastError { get; private set; }

    public void Begin()
    {
        lock (_lock)
        {
            if (IsActive) return;
            try
            {
                uint result = timeBeginPeriod(PeriodMs);
                IsActive = result == TimerNoError;
                LastError = IsActive ? null : $"timeBeginPeriod({PeriodMs}) returned {result}.";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                LastError = "Timer resolution unavailable: " + ex.Message;
            }
        }
    }

    public void End()
    {
        lock (_lock)
        {
            if (!IsActive) return;
            try
            {
                uint result = timeEndPeriod(PeriodMs);
                LastError = result == TimerNoError ? null : $"timeEndPeriod({PeriodMs}) returned {result}.";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                LastError = "Timer resolution unavailable: " + ex.Message;
            }
            IsActive = false;
        }
    }

    public void Dispose() => End();

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint uPeriod);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint uPeriod);
}
