/*
 * Records gamepad changes during a session as a queue of samples that another thread drains. Start
 * resets the per-slot last-state arrays and launches CaptureLoop, which polls four XInput slots.
 * Whenever a slot's packet number changes, it builds a sample with raw values, deltas against the
 * last state and named actions from AddActions, then saves the new state. DrainTo moves queued
 * samples out, Stop ends and joins the thread, and Dispose also discards whatever is left.
 */
using System.Collections.Concurrent;
using DorneVik.Models;
using DorneVik.Native;

namespace DorneVik.Services;

/// <summary>
/// Captures standard XInput gamepad state on a lightweight background thread, polling about
/// every 8 ms. Only timestamped state transitions are retained; slots without a connected
/// pad are skipped by their XInput result.
/// </summary>
public sealed class ControllerInputCaptureService : IDisposable
{
    private const int PollIntervalMs = 8;
    private readonly ConcurrentQueue<ControllerInputSample> _samples = new();
    private readonly object _lifecycle = new();
    private Thread? _thread;
    /// <summary>
    /// Volatile so the capture thread sees the flag set by Stop on its next loop check without
    /// taking the lock.
    /// </summary>
    private volatile bool _stop;
    private DateTime _startTimeUtc;
    /// <summary>
    /// Per-slot state from the last emitted sample, indexed by XInput slot 0 to 3, used for change
    /// detection, deltas and press and release edges.
    /// </summary>
    private readonly uint[] _lastPacket = new uint[4];
    private readonly ushort[] _lastButtons = new ushort[4];
    private readonly byte[] _lastLeftTrigger = new byte[4];
    private readonly byte[] _lastRightTrigger = new byte[4];
    private readonly short[] _lastLeftX = new short[4];
    private readonly short[] _lastLeftY = new short[4];
    private readonly short[] _lastRightX = new short[4];
    private readonly short[] _lastRightY = new short[4];

    /// <summary>
    /// Written on the capture thread when an exception ends the loop; capture then stays stopped
    /// until Start is called again.
    /// </summary>
    public string? LastError { get; private set; }
    public int PendingSampleCount => _samples.Count;

    /// <summary>
    /// Masks of the wButtons field paired with the names used in action strings; a button whose bit
    /// is not listed produces no action.
    /// </summary>
    private static readonly (ushort Mask, string Name)[] ButtonNames =
    {
        (0x0001, "dpad-up"), (0x0002, "dpad-down"), (0x0004, "dpad-left"), (0x0008, "dpad-right"),
        (0x0010, "start"), (0x0020, "back"), (0x0040, "left-stick-click"), (0x0080, "right-stick-click"),
        (0x0100, "left-shoulder"), (0x0200, "right-shoulder"), (0x1000, "a"), (0x2000, "b"),
        (0x4000, "x"), (0x8000, "y")
    };

    public void Start(DateTime sessionStart)
    {
        // Stopping first ends any running capture thread before the shared arrays are cleared.
        Stop();
        lock (_lifecycle)
        {
            _stop = false;
            _startTimeUtc = sessionStart.ToUniversalTime();
            // Zeroed arrays make the first sample for each pad compute deltas and edges against an
            // all-released, centered state.
            Array.Clear(_lastPacket);
            Array.Clear(_lastButtons);
            Array.Clear(_lastLeftTrigger);
            Array.Clear(_lastRightTrigger);
            Array.Clear(_lastLeftX);
            Array.Clear(_lastLeftY);
            Array.Clear(_lastRightX);
            Array.Clear(_lastRightY);
            _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "ControllerInputTimeline", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }
    }

    /// <summary>
    /// The queue is concurrent, so this can run while capture continues; samples added during the
    /// call may also be taken.
    /// </summary>
    public void DrainTo(ICollection<ControllerInputSample> target)
    {
        while (_samples.TryDequeue(out var sample)) target.Add(sample);
    }

    public void Stop()
    {
        Thread? thread;
        lock (_lifecycle)
        {
            _stop = true;
            thread = _thread;
        }

        // Join without holding the lifecycle lock; the capture thread never takes that lock.
        if (thread is not null && thread.ManagedThreadId != Environment.CurrentManagedThreadId)
        {
            // Joining from the capture thread itself would wait on itself, hence the id check; the
            // wait is capped at one second.
            thread.Join(1000);
        }

        lock (_lifecycle)
        {
            // Clear the handle only if it is still the thread that was joined.
            if (ReferenceEquals(_thread, thread))
            {
                _thread = null;
            }
        }
    }

    private void CaptureLoop()
    {
        try
        {
            while (!_stop)
            {
                // Scan the fixed XInput slots and emit only state transitions. Packet number is part
                // of the key because it changes on stick-only motion without changing buttons.
                for (uint controllerSlot = 0; controllerSlot < 4; controllerSlot++)
                {
                    if (NativeMethods.XInputGetState(controllerSlot, out var state) != 0)
                    {
                        // A nonzero result, as for an empty slot, skips that slot for this pass.
                        continue;
                    }

                    var gamepad = state.Gamepad;
                    var index = (int)controllerSlot;
                    // Each slot is compared with its own last packet, so activity on one pad never
                    // hides a change on another.
                    if (state.dwPacketNumber != _lastPacket[index])
                    {
                        // Stick deltas are computed in int and clamped into short, e.g. a move
                        // from -30000 to 30000 gives 60000, stored as 32767; trigger deltas stay
                        // int, from -255 to 255.
                        var sample = new ControllerInputSample
                        {
                            TimestampUtc = DateTime.UtcNow,
                            SessionElapsedMs = (DateTime.UtcNow - _startTimeUtc).TotalMilliseconds,
                            ControllerIndex = index,
                            PacketNumber = state.dwPacketNumber,
                            Buttons = gamepad.wButtons,
                            LeftTrigger = gamepad.bLeftTrigger,
                            RightTrigger = gamepad.bRightTrigger,
                            LeftStickX = gamepad.sThumbLX,
                            LeftStickY = gamepad.sThumbLY,
                            RightStickX = gamepad.sThumbRX,
                            RightStickY = gamepad.sThumbRY,
                            LeftStickMagnitude = Magnitude(gamepad.sThumbLX, gamepad.sThumbLY),
                            RightStickMagnitude = Magnitude(gamepad.sThumbRX, gamepad.sThumbRY),
                            LeftStickDeltaX = (short)Math.Clamp(gamepad.sThumbLX - _lastLeftX[index], short.MinValue, short.MaxValue),
                            LeftStickDeltaY = (short)Math.Clamp(gamepad.sThumbLY - _lastLeftY[index], short.MinValue, short.MaxValue),
                            RightStickDeltaX = (short)Math.Clamp(gamepad.sThumbRX - _lastRightX[index], short.MinValue, short.MaxValue),
                            RightStickDeltaY = (short)Math.Clamp(gamepad.sThumbRY - _lastRightY[index], short.MinValue, short.MaxValue),
                            LeftTriggerDelta = gamepad.bLeftTrigger - _lastLeftTrigger[index],
                            RightTriggerDelta = gamepad.bRightTrigger - _lastRightTrigger[index]
                        };
                        // AddActions must run before the last-state arrays are updated, because it
                        // compares the new state with the previous one.
                        AddActions(sample, index, gamepad);
                        _lastPacket[index] = state.dwPacketNumber;
                        _lastButtons[index] = gamepad.wButtons;
                        _lastLeftTrigger[index] = gamepad.bLeftTrigger;
                        _lastRightTrigger[index] = gamepad.bRightTrigger;
                        _lastLeftX[index] = gamepad.sThumbLX;
                        _lastLeftY[index] = gamepad.sThumbLY;
                        _lastRightX[index] = gamepad.sThumbRX;
                        _lastRightY[index] = gamepad.sThumbRY;
                        _samples.Enqueue(sample);
                    }
                }

                // The sleep after each four-slot pass sets the poll rate, so a stop request is
                // seen within about one pass.
                Thread.Sleep(PollIntervalMs);
            }
        }
        catch (Exception exception) { LastError = exception.GetBaseException().Message; }
    }

    /// <summary>
    /// Edges come from bit masks: with old buttons 0x1000 and new 0x2000, pressed is 0x2000 and
    /// released is 0x1000, giving b-press and a-release. Action names use the slot plus one, so
    /// slot 0 appears as controller-1.
    /// </summary>
    private void AddActions(ControllerInputSample sample, int slot, NativeMethods.XINPUT_GAMEPAD gamepad)
    {
        var old = _lastButtons[slot];
        var pressed = (ushort)(gamepad.wButtons & ~old);
        var released = (ushort)(old & ~gamepad.wButtons);
        foreach (var (mask, name) in ButtonNames)
        {
            if ((pressed & mask) != 0) sample.Actions.Add($"controller-{slot + 1}:{name}-press");
            if ((released & mask) != 0) sample.Actions.Add($"controller-{slot + 1}:{name}-release");
        }

        // A trigger counts as pressed from 24 upward, and an action is added only when the value
        // crosses that line, e.g. 20 to 30 gives a press while 30 to 40 gives nothing.
        const byte triggerThreshold = 24;
        if (_lastLeftTrigger[slot] < triggerThreshold && gamepad.bLeftTrigger >= triggerThreshold) sample.Actions.Add($"controller-{slot + 1}:left-trigger-press");
        if (_lastLeftTrigger[slot] >= triggerThreshold && gamepad.bLeftTrigger < triggerThreshold) sample.Actions.Add($"controller-{slot + 1}:left-trigger-release");
        if (_lastRightTrigger[slot] < triggerThreshold && gamepad.bRightTrigger >= triggerThreshold) sample.Actions.Add($"controller-{slot + 1}:right-trigger-press");
        if (_lastRightTrigger[slot] >= triggerThreshold && gamepad.bRightTrigger < triggerThreshold) sample.Actions.Add($"controller-{slot + 1}:right-trigger-release");

        // A stick action is added only when its coarse direction changes, e.g. from neutral to
        // right, not on every small movement.
        var leftDirection = StickDirection(gamepad.sThumbLX, gamepad.sThumbLY);
        if (StickDirection(_lastLeftX[slot], _lastLeftY[slot]) != leftDirection)
        {
            sample.Actions.Add($"controller-{slot + 1}:left-stick-{leftDirection}");
        }

        var rightDirection = StickDirection(gamepad.sThumbRX, gamepad.sThumbRY);
        if (StickDirection(_lastRightX[slot], _lastRightY[slot]) != rightDirection)
        {
            sample.Actions.Add($"controller-{slot + 1}:right-stick-{rightDirection}");
        }
    }

    /// <summary>
    /// Both axes under the dead zone give neutral; otherwise the larger axis wins and ties go to Y,
    /// e.g. x 10000 and y -20000 gives down, and x 8000 and y 8000 gives up.
    /// </summary>
    private static string StickDirection(short x, short y)
    {
        const int deadZone = 7849;
        if (Math.Abs((int)x) < deadZone && Math.Abs((int)y) < deadZone) return "neutral";
        // Dominant axis keeps motion summaries stable while retaining raw X/Y samples.
        if (Math.Abs((int)x) > Math.Abs((int)y)) return x >= 0 ? "right" : "left";
        return y >= 0 ? "up" : "down";
    }

    /// <summary>
    /// Squares are taken in double because two squared full-range short values add up past the int
    /// range; the result runs from 0 to about 46341.
    /// </summary>
    private static float Magnitude(short x, short y) => (float)Math.Sqrt((double)x * x + (double)y * y);

    /// <summary>
    /// Queued samples are discarded after stopping, so callers must drain before disposing to keep
    /// them.
    /// </summary>
    public void Dispose()
    {
        Stop();
        while (_samples.TryDequeue(out _)) { }
    }
}
