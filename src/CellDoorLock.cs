using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Holds one pending door state and reapplies it every tick until TryApply reports success, so
/// callers can queue a lock or unlock from any script.
/// </summary>
public class CellDoorLock : Script
{
    public static readonly Vector3 DoorPos =
        new Vector3(461.8065f, -994.4086f, 25.06443f);

    public const int DoorHash = 631614199;

    private static bool? _desiredState;
    private static float _cachedHeading;
    private const int ProbeTimeoutMs = 1500;
    private int _waitedMs;

    public CellDoorLock()
    {
        Tick += OnTick;
        Interval = 0;
    }

    // Active API (called by arrest / escape):
    public static void Lock() => _desiredState = true;
    public static void Unlock() => _desiredState = false;

    /// <summary>Queues a lock OR unlock. The Tick handler enforces it.</summary>
    public static void Set(bool locked) => _desiredState = locked;

    /// <summary>Queues LOCKED and applies it immediately.</summary>
    public static void ForceLock()
    {
        _desiredState = true;
        TryApply(true);
    }

    /// <summary>
    /// A null desired state means nothing is queued; after a successful apply the request is
    /// dropped, and until then the wait counter only resets, so retries never stop.
    /// </summary>
    private void OnTick(object sender, System.EventArgs e)
    {
        if (_desiredState == null) return;

        if (TryApply(_desiredState.Value))
        {
            _desiredState = null;
            _waitedMs = 0;
        }
        else
        {
            _waitedMs += (int)(Game.LastFrameTime * 1000f);
            if (_waitedMs > ProbeTimeoutMs)
                _waitedMs = 0; // keep retrying, do not give up
        }
    }

    /// <summary>
    /// Reads the current door state near DoorPos, then writes the requested lock state back with
    /// the heading it just read. Returns true only when the door then reads back in that state, so
    /// a request for a door that is not loaded stays queued.
    /// </summary>
    private static bool TryApply(bool lockIt)
    {
        var wasLocked = new OutputArgument();
        var heading = new OutputArgument();

        Function.Call(Hash.GET_STATE_OF_CLOSEST_DOOR_OF_TYPE,
            DoorHash, DoorPos.X, DoorPos.Y, DoorPos.Z, wasLocked, heading);

        _cachedHeading = heading.GetResult<float>();
        Function.Call(Hash.SET_STATE_OF_CLOSEST_DOOR_OF_TYPE,
            DoorHash, DoorPos.X, DoorPos.Y, DoorPos.Z,
            lockIt,
            _cachedHeading, 0);
        var locked = new OutputArgument();
        Function.Call(Hash.GET_STATE_OF_CLOSEST_DOOR_OF_TYPE,
            DoorHash, DoorPos.X, DoorPos.Y, DoorPos.Z, locked, heading);
        return locked.GetResult<bool>() == lockIt;
    }
}
