/*
 * Runs a scripted escape from a prison transport. StartRide disarms the player and seats them in a
 * locked transport that a guard drives along a looping highway route. Each frame, the tick keeps
 * police ignoring the player, keeps the doors locked and watches for the context key. Pressing it
 * spawns an armed crew in a getaway car behind the transport, which chases it until it comes close
 * or a timeout teleports it in. Interception stops and unlocks the transport, raises a wanted
 * level and places the crew around it. Once the player is out and police are gone, the crew drive
 * off and the prison system is told the run finished; death or surrender instead sends the player
 * back with a longer sentence.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class PrisonTransportEscapeController : Script
{
    /// <summary>
    /// Read by IsKeyDown so the breakout key is seen even when the game's own input checks miss it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKeyCode);

    /// <summary>
    /// Drives OnTick's branching: Idle ticks do nothing, TransportRide keeps the player contained,
    /// and BreakoutActive runs the intercept and escape logic.
    /// </summary>
    private enum EscapePhase
    {
        Idle,
        TransportRide,
        BreakoutActive
    }

    /// <summary>
    /// Set once by the constructor, which throws if it is already set, so at most one controller
    /// exists per script host.
    /// </summary>
    public static PrisonTransportEscapeController Instance { get; private set; }
    public bool IsActive { get; private set; }

    private Vehicle _transport;
    private Ped _driver;
    private Vehicle _getawayVehicle;
    private readonly List<Ped> _heisters = new List<Ped>();
    private Blip _transportBlip;
    private Blip _getawayBlip;
    private EscapePhase _phase = EscapePhase.Idle;
    /// <summary>
    /// Guards BeginBreakout against running twice; GetDebugStatus reports it under the InputMsg
    /// label.
    /// </summary>
    private bool _breakoutBegun = false;
    /// <summary>
    /// Splits BreakoutActive into a chase stage (false) and an on-foot stage (true) in
    /// MaintainActiveEscape.
    /// </summary>
    private bool _interceptComplete = false;
    private bool _interceptFallbackUsed = false;
    private bool _heistersTakingInterceptPositions = false;
    /// <summary>
    /// Set by MaintainActiveEscape on the first tick after the intercept on which the player is no
    /// longer in the transport.
    /// </summary>
    private bool _playerExitedTransportAfterIntercept = false;
    /// <summary>
    /// Once true, MaintainGetawayCrew sends living crew members to board the getaway car instead of
    /// following the player on foot.
    /// </summary>
    private bool _playerEnteredGetawayAfterIntercept = false;
    /// <summary>
    /// Stays true only while FailEscape runs, because the Cleanup call inside it resets the flag.
    /// </summary>
    private bool _failureHandling = false;
    /// <summary>
    /// Holds the previous tick's combined key state so IsBreakoutControlJustPressed reports a press
    /// only on the tick it goes from up to down.
    /// </summary>
    private bool _eWasDown = false;
    /// <summary>
    /// Index into HighwayRoute of the point the driver is heading to; it wraps to 0 after the last
    /// point.
    /// </summary>
    private int _routeIndex = 0;
    /// <summary>
    /// DateTime.MinValue means no breakout has started, and GetBreakoutSeconds returns 0 for it.
    /// </summary>
    private DateTime _breakoutStartedUtc = DateTime.MinValue;
    /// <summary>
    /// These timestamps throttle periodic re-tasking; resetting one to DateTime.MinValue makes the
    /// next check act at once.
    /// </summary>
    private DateTime _nextHeisterTaskRefreshUtc = DateTime.MinValue;
    private DateTime _nextGetawayPursuitRefreshUtc = DateTime.MinValue;
    private DateTime _interceptPositioningUntilUtc = DateTime.MinValue;
    private DateTime _nextInterceptPositionRefreshUtc = DateTime.MinValue;

    private static readonly Vector3 PrisonTransportSpawnPos = new Vector3(2564.4f, 2604.1f, 37.2f);
    private static readonly Model[] PrisonTransportModels = new Model[]
    {
        new Model("policet"),
        new Model("pbus"),
        new Model("riot")
    };
    private static readonly Model DriverModel = new Model("s_m_m_prisguard_01");
    private static readonly Model[] GetawayVehicleModels = new Model[]
    {
        new Model("sultan"),
        new Model("buffalo"),
        new Model("oracle")
    };
    private static readonly Model[] HeisterModels = new Model[]
    {
        new Model("s_m_y_blackops_01"),
        new Model("s_m_y_blackops_02"),
        new Model("s_m_y_blackops_03")
    };
    /// <summary>
    /// Passed to BCPlusIntegration.ApplyWantedLevel when interception succeeds.
    /// </summary>
    private const int EscapeWantedLevel = 3;
    /// <summary>
    /// 24 * 60 = 1440 minutes, added to the sentence on a failed escape.
    /// </summary>
    private const int FailedEscapeSentenceIncreaseMinutes = 24 * 60;
    /// <summary>
    /// The first point equals PrisonTransportSpawnPos, so the transport starts on the route and
    /// advances past point 0 on its first tick.
    /// </summary>
    private static readonly Vector3[] HighwayRoute = new Vector3[]
    {
        new Vector3(2564.4f, 2604.1f, 37.2f),
        new Vector3(2532.8f, 2304.7f, 32.6f),
        new Vector3(2464.1f, 1958.5f, 37.8f),
        new Vector3(2388.5f, 1577.1f, 48.0f),
        new Vector3(2230.2f, 1220.4f, 76.2f)
    };
    private const int HeisterCount = 3;
    /// <summary>
    /// Getaway-to-transport distance in metres at which the chase counts as a successful intercept.
    /// </summary>
    private const float GetawayInterceptDistance = 22.0f;
    /// <summary>
    /// Seconds after the breakout starts after which the intercept is forced, teleporting the car
    /// if it is still too far away.
    /// </summary>
    private const double GetawayInterceptTimeoutSeconds = 25.0;

    public PrisonTransportEscapeController()
    {
        if (Instance != null)
            throw new Exception("PrisonTransportEscapeController already exists");
        Instance = this;
        Tick += OnTick;
        // Interval 0 makes OnTick run every frame, which the per-frame control disabling in
        // DisableTransportControls depends on.
        Interval = 0;
    }

    public bool StartRide()
    {
        // Clears any previous run first, so calling StartRide twice never leaves a second
        // transport or crew behind.
        Cleanup();

        Ped player = Game.Player.Character;
        // Snaps the fixed spawn point to the nearest street; a zero vector means no street was
        // found, so the raw point is used.
        Vector3 spawn = World.GetNextPositionOnStreet(PrisonTransportSpawnPos, true);
        if (spawn == Vector3.Zero)
            spawn = PrisonTransportSpawnPos;

        float heading = GetHeadingToNextRoutePoint(spawn);

        _transport = CreateFirstAvailableVehicle(PrisonTransportModels, spawn, heading);
        // The driver spawns 2 m along the world X axis and is warped into the driver seat further
        // down.
        _driver = CreatePed(DriverModel, spawn + new Vector3(2.0f, 0, 0), heading);

        // These checks run before the player's weapons are saved and removed, so a failed spawn
        // returns false without touching the player.
        if (_transport == null || !_transport.Exists() || _driver == null || !_driver.Exists())
        {
            Cleanup();
            return false;
        }

        // Flags and the route index are set only after both entities exist, so a failed StartRide
        // leaves the controller Idle.
        IsActive = true;
        _phase = EscapePhase.TransportRide;
        _breakoutBegun = false;
        _eWasDown = false;
        _routeIndex = 0;
        _breakoutStartedUtc = DateTime.MinValue;

        _transport.IsPersistent = true;
        _driver.IsPersistent = true;
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, _transport, true, true);
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, _driver, true, true);
        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, _driver, Game.GenerateHash("SECURITY_GUARD"));
        _driver.Weapons.Give(WeaponHash.Nightstick, 1, true, true);

        // Weapons are saved through PlayerInventoryManager before RemoveAll, so the player rides
        // unarmed.
        PlayerInventoryManager.SaveCurrentWeapons(player, true);
        player.Weapons.RemoveAll();
        player.IsInvincible = false;
        player.IsPositionFrozen = false;
        Function.Call(Hash.SET_PED_INTO_VEHICLE, _driver, _transport, (int)VehicleSeat.Driver);
        Function.Call(Hash.SET_PED_INTO_VEHICLE, player, _transport, (int)VehicleSeat.LeftRear);
        // Doors are locked both generally and for this player, and OnTick reapplies the player
        // lock every ride tick.
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, _transport, 4);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, _transport, Game.Player, true);
        SuppressWanted();

        _transportBlip = _transport.AddBlip();
        _transportBlip.Sprite = BlipSprite.PoliceCar;
        _transportBlip.Color = BlipColor.Blue;
        _transportBlip.Name = "Prison Transport";

        // Starts driving towards HighwayRoute[0]; MaintainHighwayRoute then moves the index on as
        // each point is reached.
        DriveToNextHighwayPoint();
        return true;
    }

    public string GetDebugStatus()
    {
        // Every entity is checked for existence before use, so this can be called in any phase,
        // including Idle.
        bool transportExists = _transport != null && _transport.Exists();
        bool driverExists = _driver != null && _driver.Exists();
        bool playerInTransport = transportExists && Game.Player.Character.IsInVehicle(_transport);
        bool driverInTransport = transportExists && driverExists && _driver.IsInVehicle(_transport);
        bool getawayExists = _getawayVehicle != null && _getawayVehicle.Exists();

        // Dist shows -1.0 when either vehicle is missing; Crew counts only living members.
        return string.Format(
            "Active={0} Phase={1} Veh={2} Driver={3} PInVeh={4} DInVeh={5} Getaway={6} Crew={7} Intercept={8} Positions={9} Fallback={10} Dist={11:0.0} ExitedVan={12} InGetaway={13} InputMsg={14} Route={15} BreakoutSec={16:0.0}",
            IsActive,
            _phase,
            transportExists,
            driverExists,
            playerInTransport,
            driverInTransport,
            getawayExists,
            GetLivingHeisterCount(),
            _interceptComplete,
            _heistersTakingInterceptPositions,
            _interceptFallbackUsed,
            GetGetawayDistanceToTransport(),
            _playerExitedTransportAfterIntercept,
            _playerEnteredGetawayAfterIntercept,
            _breakoutBegun,
            _routeIndex,
            GetBreakoutSeconds());
    }

    /// <summary>
    /// Deletes every entity this run spawned and resets all state to Idle. It is safe to call when
    /// nothing is active, and StartRide relies on that.
    /// </summary>
    public void Cleanup()
    {
        if (_transportBlip != null && _transportBlip.Exists())
            _transportBlip.Delete();
        _transportBlip = null;

        CleanupGetawayCrew(true);

        if (_driver != null && _driver.Exists())
            _driver.Delete();
        if (_transport != null && _transport.Exists())
            _transport.Delete();

        _driver = null;
        _transport = null;
        IsActive = false;
        _phase = EscapePhase.Idle;
        _breakoutBegun = false;
        _interceptComplete = false;
        _interceptFallbackUsed = false;
        _heistersTakingInterceptPositions = false;
        _playerExitedTransportAfterIntercept = false;
        _playerEnteredGetawayAfterIntercept = false;
        _failureHandling = false;
        _eWasDown = false;
        _routeIndex = 0;
        _breakoutStartedUtc = DateTime.MinValue;
        _nextHeisterTaskRefreshUtc = DateTime.MinValue;
        _nextGetawayPursuitRefreshUtc = DateTime.MinValue;
        _interceptPositioningUntilUtc = DateTime.MinValue;
        _nextInterceptPositionRefreshUtc = DateTime.MinValue;
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Inactive controllers return at once, so the script costs nothing between runs.
        if (!IsActive)
            return;

        // If the transport disappears for any reason, the whole run is torn down rather than
        // continued without it.
        if (_transport == null || !_transport.Exists())
        {
            Cleanup();
            return;
        }

        // Ride ticks reapply police suppression, control disabling and the door lock every frame,
        // because the disabling only holds for the frame it is issued in.
        if (_phase == EscapePhase.TransportRide)
        {
            SuppressWanted();
            DisableTransportControls();
            Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, _transport, Game.Player, true);
            MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to begin prison escape.", 4000, false);
            MaintainHighwayRoute();
        }
        else if (_phase == EscapePhase.BreakoutActive)
        {
            MaintainActiveEscape();
        }

        // Runs in both phases: a driver who has left the transport is warped back into the driver
        // seat and given the current route point again.
        if (_driver != null && _driver.Exists() && !_driver.IsInVehicle(_transport))
        {
            Function.Call(Hash.SET_PED_INTO_VEHICLE, _driver, _transport, (int)VehicleSeat.Driver);
            DriveToNextHighwayPoint();
        }

        // IsBreakoutControlJustPressed is evaluated on every ride tick before the in-transport
        // check, so its edge state stays current even when the player is outside.
        if (_phase == EscapePhase.TransportRide && IsBreakoutControlJustPressed() && IsPlayerInTransport())
            BeginBreakout();
    }

    /// <summary>
    /// Switches to BreakoutActive, starts the breakout clock that the intercept timeout and
    /// completion use, and spawns the crew.
    /// </summary>
    private void BeginBreakout()
    {
        if (_breakoutBegun)
            return;

        _breakoutBegun = true;
        _interceptComplete = false;
        _interceptFallbackUsed = false;
        _heistersTakingInterceptPositions = false;
        _playerExitedTransportAfterIntercept = false;
        _playerEnteredGetawayAfterIntercept = false;
        _phase = EscapePhase.BreakoutActive;
        // Clock read by TryCompleteInterception for the 25 s timeout and by MaintainActiveEscape
        // for the 5 s minimum.
        _breakoutStartedUtc = DateTime.UtcNow;

        if (_transport != null && _transport.Exists())
            Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, _transport, Game.Player, true);

        SpawnGetawayCrew();
    }

    private void MaintainActiveEscape()
    {
        Ped player = Game.Player.Character;
        // Death and surrender are checked before anything else, so either ends the run on the same
        // tick it happens.
        if (player.IsDead || !player.IsAlive)
        {
            FailEscape("You died during the escape.", true);
            return;
        }
        if (SurrenderMechanic.Instance != null && SurrenderMechanic.Instance.IsSurrendered)
        {
            FailEscape("You surrendered during the escape.", false);
            return;
        }

        // Before the intercept the player stays locked in with controls disabled while the crew
        // chases, and each tick tests whether the intercept is reached.
        if (!_interceptComplete)
        {
            DisableTransportControls();
            Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, _transport, Game.Player, true);
            MaintainGetawayPursuit();
            TryCompleteInterception();
            return;
        }

        // After the intercept the lock is lifted every tick, undoing the per-tick locking of the
        // chase stage.
        if (_transport != null && _transport.Exists())
            Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, _transport, Game.Player, false);

        // While the player is still inside, the transport is held stopped and the crew keep their
        // formation around it.
        if (IsPlayerInTransport())
        {
            DisableTransportCombatControls();
            StopTransportForBreakout();
            MaintainHeisterInterceptPositions();
            return;
        }

        _playerExitedTransportAfterIntercept = true;
        MaintainGetawayVehicleAccess();
        MaintainGetawayCrew();

        // Measured from the breakout start, not from the intercept, so after a 25 s fallback
        // intercept this is already true.
        bool breakoutLongEnough = GetBreakoutSeconds() >= 5.0;
        // Police count as gone only when both the wanted level is zero and the native confirms it
        // is not above zero.
        bool noPolice = Game.Player.WantedLevel <= 0 && !Function.Call<bool>(Hash.IS_PLAYER_WANTED_LEVEL_GREATER, Game.Player, 0);
        if (_playerExitedTransportAfterIntercept && breakoutLongEnough && noPolice)
            CompleteEscape();
    }

    /// <summary>
    /// SendGetawayCrewAway runs before Cleanup because it clears _heisters and nulls
    /// _getawayVehicle, so Cleanup then has no crew or car to delete and they stay in the world.
    /// </summary>
    private void CompleteEscape()
    {
        SendGetawayCrewAway();
        Cleanup();
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
        MessageHub.ShowMissionPassed(
            "Prison Break",
            7000,
            "You escaped custody.",
            Color.Gold);
        MessageHub.ShowNotification("~g~You escaped from prison.");
        // Null-conditional calls skip the bounty and the prison notification when those systems
        // have no instance.
        BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.PrisonEscape, 4);
        PrisonSystem.Instance?.FinishEscapeRun();
    }

    private void SendGetawayCrewAway()
    {
        if (_getawayBlip != null && _getawayBlip.Exists())
            _getawayBlip.Delete();
        _getawayBlip = null;

        // With no getaway car left, the crew are just released where they stand.
        if (_getawayVehicle == null || !_getawayVehicle.Exists())
        {
            ReleaseHeisters();
            return;
        }

        SetGetawayVehicleNormalDurability();
        // If the player is driving off in the getaway car, it is released as is and nulled so the
        // later Cleanup cannot delete it from under the player.
        if (Game.Player.Character.IsInVehicle(_getawayVehicle))
        {
            ReleaseHeisters();
            _getawayVehicle.MarkAsNoLongerNeeded();
            _getawayVehicle = null;
            return;
        }

        _getawayVehicle.IsPersistent = false;
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, _getawayVehicle, 1);
        Function.Call(Hash.SET_VEHICLE_ENGINE_ON, _getawayVehicle, true, true, false);

        // The first living crew member in list order drives; it is warped into the driver seat if
        // needed and sent to a point away from the player.
        Ped driver = GetBestGetawayDriver();
        if (driver != null && driver.Exists() && driver.IsAlive)
        {
            if (!driver.IsInVehicle(_getawayVehicle))
                Function.Call(Hash.SET_PED_INTO_VEHICLE, driver, _getawayVehicle, (int)VehicleSeat.Driver);

            Vector3 fleeTarget = GetGetawayFleeTarget();
            Function.Call(
                Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                driver,
                _getawayVehicle,
                fleeTarget.X,
                fleeTarget.Y,
                fleeTarget.Z,
                28.0f,
                786599,
                20.0f);
        }

        // The remaining living crew outside the car are told to board it, with SET_PED_KEEP_TASK
        // set so the task can run after they are marked no longer needed.
        for (int i = 0; i < _heisters.Count; i++)
        {
            Ped heister = _heisters[i];
            if (heister == null || !heister.Exists())
                continue;

            heister.IsPersistent = false;
            Function.Call(Hash.SET_PED_KEEP_TASK, heister, true);
            if (heister != driver && heister.IsAlive && !heister.IsInVehicle(_getawayVehicle))
                BoardGetawayVehicle(heister, i);

            heister.MarkAsNoLongerNeeded();
        }

        _getawayVehicle.MarkAsNoLongerNeeded();
        _heisters.Clear();
        _getawayVehicle = null;
    }

    /// <summary>
    /// Returns the first living crew member in list order, or null when none are alive.
    /// </summary>
    private Ped GetBestGetawayDriver()
    {
        foreach (Ped heister in _heisters)
        {
            if (heister != null && heister.Exists() && heister.IsAlive)
                return heister;
        }

        return null;
    }

    /// <summary>
    /// Aims 420 m from the player in the player-to-car direction, then snaps to a street. When the
    /// car is within 1 m of the player or missing, the player's facing is used, which avoids
    /// normalizing a zero-length vector.
    /// </summary>
    private Vector3 GetGetawayFleeTarget()
    {
        Ped player = Game.Player.Character;
        Vector3 away = _getawayVehicle != null && _getawayVehicle.Exists()
            ? _getawayVehicle.Position - player.Position
            : player.ForwardVector;
        if (away.Length() < 1.0f)
            away = player.ForwardVector;
        away.Normalize();

        Vector3 target = player.Position + (away * 420.0f);
        Vector3 road = World.GetNextPositionOnStreet(target, true);
        // A zero vector from GetNextPositionOnStreet means no street was found, so the unsnapped
        // target is kept.
        return road == Vector3.Zero ? target : road;
    }

    /// <summary>
    /// Hands every existing crew member back to the game and empties the list, without deleting
    /// anyone.
    /// </summary>
    private void ReleaseHeisters()
    {
        foreach (Ped heister in _heisters)
        {
            if (heister == null || !heister.Exists())
                continue;
            heister.IsPersistent = false;
            heister.MarkAsNoLongerNeeded();
        }

        _heisters.Clear();
    }

    /// <summary>
    /// Order matters: the player is revived and made invincible, the busted message shows, a 1.4 s
    /// pause follows for a live player, the screen fades, the run is cleaned up, and the prison
    /// system takes over with 1440 extra minutes.
    /// </summary>
    private void FailEscape(string reason, bool playerDied)
    {
        if (_failureHandling)
            return;

        _failureHandling = true;
        PreparePlayerForFailureReturn(playerDied);
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Bed", "WastedSounds");
        MessageHub.ShowBusted(
            "Escape Failed",
            reason + " Sentence extended.",
            3500,
            Color.LightBlue);
        // The pause only happens when the player did not die; a dead player already had the screen
        // faded in PreparePlayerForFailureReturn.
        if (!playerDied)
            Script.Wait(1400);
        FadeOutForFailureReturn();
        Cleanup();

        PrisonSystem.Instance?.ReturnToPrisonAfterFailedEscape(
            FailedEscapeSentenceIncreaseMinutes);
    }

    /// <summary>
    /// For a dead player it fades out first, waiting at most 600 ms, so the resurrection is hidden.
    /// Either way it leaves the player invincible, at full health and with no tasks, then resets
    /// surrender and suppresses the wanted level.
    /// </summary>
    private static void PreparePlayerForFailureReturn(bool playerDied)
    {
        Ped player = Game.Player.Character;
        if (playerDied)
        {
            Function.Call(Hash.DO_SCREEN_FADE_OUT, 250);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(600);
            while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT) && DateTime.UtcNow < deadline)
                Script.Wait(0);

            if (player.IsDead || !player.IsAlive)
                player.Resurrect();
        }

        player.IsInvincible = true;
        // Math.Max keeps health at or above MaxHealth, so a health value above the maximum is not
        // lowered.
        player.Health = Math.Max(player.Health, player.MaxHealth);
        player.ClearBloodDamage();
        player.Task.ClearAllImmediately();
        SurrenderMechanic.Instance?.ResetForExternalCustodyFlow();
        BCPlusIntegration.SuppressWantedForCustody();
    }

    private void FadeOutForFailureReturn()
    {
        // Skips starting a second fade when one is already finished or under way, for example
        // after a death.
        if (Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT) || Function.Call<bool>(Hash.IS_SCREEN_FADING_OUT))
            return;

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 450);
        // Script.Wait(0) yields one frame per loop; the 900 ms deadline ends the wait even if the
        // fade never reports finished.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(900);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT) && DateTime.UtcNow < deadline)
            Script.Wait(0);
    }

    private void SpawnGetawayCrew()
    {
        // Does nothing if a getaway car already exists, so the crew cannot be doubled.
        if (_getawayVehicle != null && _getawayVehicle.Exists())
            return;

        Ped player = Game.Player.Character;
        // Uses the transport's position and axes, falling back to the player's when the transport
        // is gone.
        Vector3 transportForward = _transport != null && _transport.Exists()
            ? _transport.ForwardVector
            : player.ForwardVector;
        Vector3 transportRight = _transport != null && _transport.Exists()
            ? _transport.RightVector
            : player.RightVector;
        Vector3 transportPos = _transport != null && _transport.Exists()
            ? _transport.Position
            : player.Position;

        // Places the car 85 m behind and 12 m to the right of the transport before snapping to a
        // street, so it has to drive up to reach the 22 m intercept distance.
        Vector3 spawn = transportPos - (transportForward * 85.0f) + (transportRight * 12.0f);
        Vector3 road = World.GetNextPositionOnStreet(spawn, true);
        if (road == Vector3.Zero)
            road = spawn;

        // The car is spawned facing the transport.
        float heading = (transportPos - road).ToHeading();

        _getawayVehicle = CreateFirstAvailableVehicle(GetawayVehicleModels, road, heading);
        if (_getawayVehicle != null && _getawayVehicle.Exists())
        {
            _getawayVehicle.IsPersistent = true;
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, _getawayVehicle, true, true);
            Function.Call(Hash.SET_VEHICLE_ENGINE_ON, _getawayVehicle, true, true, false);
            SetGetawayVehicleNormalDurability();

            _getawayBlip = _getawayVehicle.AddBlip();
            _getawayBlip.Sprite = (BlipSprite)426;
            _getawayBlip.Color = (BlipColor)66;
            _getawayBlip.Name = "Getaway Crew";
        }

        // HeisterCount and HeisterModels both hold 3, so i % Length uses each model once.
        for (int i = 0; i < HeisterCount; i++)
        {
            Model model = HeisterModels[i % HeisterModels.Length];
            // Offsets are along world axes, not the car's: i = 0 gives (-2.2, -3.5), i = 1 gives
            // (0, -4.5) and i = 2 gives (2.2, -5.5).
            Vector3 offset = new Vector3((i - 1) * 2.2f, -3.5f - i, 0);
            Ped heister = CreatePed(model, road + offset, heading);
            if (heister == null || !heister.Exists())
                continue;

            SetupHeister(heister);
            _heisters.Add(heister);

            if (_getawayVehicle != null && _getawayVehicle.Exists())
                Function.Call(Hash.SET_PED_INTO_VEHICLE, heister, _getawayVehicle, i - 1);
        }

        // Resetting both timers makes the first crew and pursuit checks act at once, and
        // MaintainGetawayPursuit issues the chase task straight away.
        _nextHeisterTaskRefreshUtc = DateTime.MinValue;
        _nextGetawayPursuitRefreshUtc = DateTime.MinValue;
        MaintainGetawayPursuit();
    }

    private void SetupHeister(Ped heister)
    {
        heister.IsPersistent = true;
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, heister, true, true);
        // The crew join the player's relationship group and ped group and never leave the group.
        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, heister, Game.Player.Character.RelationshipGroup);
        Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, heister, Function.Call<int>(Hash.GET_PED_GROUP_INDEX, Game.Player.Character));
        Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, heister, true);
        heister.Weapons.Give(WeaponHash.MicroSMG, 180, true, true);
        heister.Weapons.Give(WeaponHash.Pistol, 72, false, true);
        heister.CanSwitchWeapons = true;
    }

    private void MaintainGetawayCrew()
    {
        // Runs at most every 2 s, because each pass re-issues tasks.
        if (DateTime.UtcNow < _nextHeisterTaskRefreshUtc)
            return;

        _nextHeisterTaskRefreshUtc = DateTime.UtcNow.AddSeconds(2.0);
        // Iterates backwards so RemoveAt does not skip entries; removing dead members shifts
        // indices, which changes who is treated as driver and seat choice.
        for (int i = _heisters.Count - 1; i >= 0; i--)
        {
            Ped heister = _heisters[i];
            if (heister == null || !heister.Exists() || !heister.IsAlive)
            {
                _heisters.RemoveAt(i);
                continue;
            }

            // Fighting takes priority over boarding or following. The transport driver is in the
            // SECURITY_GUARD group, so the crew attack it when it is within 80 m.
            Ped enemy = FindNearestEnemyForHeister(heister);
            if (enemy != null && enemy.Exists())
            {
                heister.Task.FightAgainst(enemy);
                continue;
            }

            if (_playerEnteredGetawayAfterIntercept && _getawayVehicle != null && _getawayVehicle.Exists() && !heister.IsInVehicle(_getawayVehicle))
            {
                BoardGetawayVehicle(heister, i);
                continue;
            }

            // Members farther than 10 m from the player are re-tasked to follow; closer ones keep
            // their current task.
            if (_interceptComplete && heister.Position.DistanceTo(Game.Player.Character.Position) > 10.0f)
                FollowPlayer(heister, i);
        }
    }

    private void MaintainGetawayVehicleAccess()
    {
        if (_getawayVehicle == null || !_getawayVehicle.Exists())
            return;

        SetGetawayVehicleNormalDurability();
        // Reapplied each tick after the intercept so the player can always enter the car.
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, _getawayVehicle, 1);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, _getawayVehicle, Game.Player, false);

        if (Game.Player.Character.IsInVehicle(_getawayVehicle))
        {
            _playerEnteredGetawayAfterIntercept = true;
        }
    }

    /// <summary>
    /// Resets the car to normal damage: not invincible, visibly damageable and not strong.
    /// </summary>
    private void SetGetawayVehicleNormalDurability()
    {
        if (_getawayVehicle == null || !_getawayVehicle.Exists())
            return;

        _getawayVehicle.IsInvincible = false;
        Function.Call(Hash.SET_ENTITY_INVINCIBLE, _getawayVehicle, false);
        Function.Call(Hash.SET_VEHICLE_CAN_BE_VISIBLY_DAMAGED, _getawayVehicle, true);
        Function.Call(Hash.SET_VEHICLE_STRONG, _getawayVehicle, false);
    }

    private void BoardGetawayVehicle(Ped heister, int index)
    {
        // Math.Min caps the seat at 2: index 0 asks for seat 0, 1 for seat 1, and 2 or more for
        // seat 2.
        int seat = Math.Min(index, 2);
        Function.Call(Hash.TASK_ENTER_VEHICLE, heister, _getawayVehicle, 5000, seat, 2.0f, 1, 0);
    }

    private void FollowPlayer(Ped heister, int index)
    {
        Ped player = Game.Player.Character;
        // Side offset is (index - 1) * 1.8 m, so indices 0, 1 and 2 follow at -1.8, 0 and 1.8 m to
        // the side, 3 m behind the player.
        float side = (index - 1) * 1.8f;
        Function.Call(
            Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY,
            heister,
            player,
            side,
            -3.0f,
            0.0f,
            2.2f,
            -1,
            3.0f,
            true);
    }

    private void MaintainGetawayPursuit()
    {
        // Needs both vehicles and at least one crew member; with an empty list there is no driver
        // to task.
        if (_transport == null || !_transport.Exists() || _getawayVehicle == null || !_getawayVehicle.Exists() || _heisters.Count == 0)
            return;

        Ped driver = _heisters[0];
        if (driver == null || !driver.Exists() || !driver.IsAlive)
            return;

        // The driver is warped back into the car on every call, unthrottled, while only the chase
        // task below is throttled.
        if (!driver.IsInVehicle(_getawayVehicle))
            Function.Call(Hash.SET_PED_INTO_VEHICLE, driver, _getawayVehicle, (int)VehicleSeat.Driver);

        if (DateTime.UtcNow < _nextGetawayPursuitRefreshUtc)
            return;

        // The chase task is re-issued every 2.5 s against the player, who is still in the
        // transport at this stage.
        _nextGetawayPursuitRefreshUtc = DateTime.UtcNow.AddSeconds(2.5);
        Function.Call(Hash.TASK_VEHICLE_CHASE, driver, Game.Player.Character);
        Function.Call(Hash.SET_DRIVER_ABILITY, driver, 1.0f);
        Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver, 0.8f);
    }

    /// <summary>
    /// The intercept completes when the car is within 22 m of the transport, or once the 25 s
    /// timeout passes, in which case the car is teleported near the transport first. Either way the
    /// transport stops and unlocks, the wanted level starts, and the crew take up positions. With no
    /// getaway car, only the timeout completes it.
    /// </summary>
    private void TryCompleteInterception()
    {
        if (_interceptComplete || _transport == null || !_transport.Exists())
            return;

        // A missing car gives float.MaxValue, which never falls within the intercept distance.
        float gap = _getawayVehicle != null && _getawayVehicle.Exists() ? _getawayVehicle.Position.DistanceTo(_transport.Position) : float.MaxValue;
        if (gap > GetawayInterceptDistance && GetBreakoutSeconds() < GetawayInterceptTimeoutSeconds)
            return;

        // Reaching this line with the gap still too large means the timeout fired, so the car is
        // moved in before the transport is stopped.
        if (gap > GetawayInterceptDistance)
        {
            _interceptFallbackUsed = true;
            MoveGetawayCrewNearTransport();
        }

        _interceptComplete = true;
        StopTransportForBreakout();
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, _transport, 1);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, _transport, Game.Player, false);
        StartEscapeWantedLevel();
        BeginHeisterInterceptFormation();
        // Forces the next MaintainGetawayCrew pass to re-task the crew at once.
        _nextHeisterTaskRefreshUtc = DateTime.MinValue;
    }

    private void BeginHeisterInterceptFormation()
    {
        _heistersTakingInterceptPositions = true;
        // The formation is kept for 8 s after the intercept, with the first refresh immediate.
        _interceptPositioningUntilUtc = DateTime.UtcNow.AddSeconds(8.0);
        _nextInterceptPositionRefreshUtc = DateTime.MinValue;
        MaintainHeisterInterceptPositions();
    }

    private void MaintainHeisterInterceptPositions()
    {
        if (!_heistersTakingInterceptPositions)
            return;

        // Once the 8 s window has passed, the flag is cleared and later calls return at the first
        // check.
        if (DateTime.UtcNow >= _interceptPositioningUntilUtc)
        {
            _heistersTakingInterceptPositions = false;
            return;
        }

        if (DateTime.UtcNow < _nextInterceptPositionRefreshUtc)
            return;

        // Refreshes every 1.4 s. A member still in a vehicle is only told to leave this pass; it
        // is sent to its spot on a later pass.
        _nextInterceptPositionRefreshUtc = DateTime.UtcNow.AddSeconds(1.4);
        for (int i = 0; i < _heisters.Count; i++)
        {
            Ped heister = _heisters[i];
            if (heister == null || !heister.Exists() || !heister.IsAlive)
                continue;

            if (heister.IsInVehicle())
            {
                heister.Task.LeaveVehicle(LeaveVehicleFlags.None);
                continue;
            }

            Vector3 position = GetHeisterInterceptPosition(i);
            // Members within 2 m of their spot are left alone so their task is not restarted.
            if (heister.Position.DistanceTo(position) > 2.0f)
                MoveHeisterToInterceptPosition(heister, position);
        }
    }

    private Vector3 GetHeisterInterceptPosition(int index)
    {
        if (_transport == null || !_transport.Exists())
            return Game.Player.Character.Position;

        Vector3 forward = _transport.ForwardVector;
        Vector3 right = _transport.RightVector;

        // Index 0 stands 4.5 m right and 2.5 m back of the transport, index 1 mirrors it on the
        // left, and any other index stands 7 m behind; index 3 would reuse index 0's spot.
        switch (index % 3)
        {
            case 0:
                return _transport.Position + (right * 4.5f) - (forward * 2.5f);
            case 1:
                return _transport.Position - (right * 4.5f) - (forward * 2.5f);
            default:
                return _transport.Position - (forward * 7.0f);
        }
    }

    private void MoveHeisterToInterceptPosition(Ped heister, Vector3 position)
    {
        // Crew aim at the transport driver while moving, or at the player once the driver is gone.
        Entity target = _driver != null && _driver.Exists()
            ? _driver
            : Game.Player.Character;

        Function.Call(
            Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY,
            heister,
            position.X,
            position.Y,
            position.Z,
            target,
            1.25f,
            false,
            1.0f,
            0.0f,
            true,
            0,
            false,
            0,
            false);
    }

    private void MoveGetawayCrewNearTransport()
    {
        if (_transport == null || !_transport.Exists() || _getawayVehicle == null || !_getawayVehicle.Exists())
            return;

        // The screen fades out before the teleport so the jump is hidden, and fades back in over
        // 400 ms at the end.
        FadeOutForFallbackReposition();

        // The target is 10 m behind and 3.5 m right of the transport, snapped to a street when one
        // is found.
        Vector3 behindTransport = _transport.Position - (_transport.ForwardVector * 10.0f) + (_transport.RightVector * 3.5f);
        Vector3 road = World.GetNextPositionOnStreet(behindTransport, true);
        if (road != Vector3.Zero)
            behindTransport = road;

        _getawayVehicle.Position = behindTransport;
        // The car faces the transport and is set on the ground at zero speed.
        _getawayVehicle.Heading = (_transport.Position - behindTransport).ToHeading();
        Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, _getawayVehicle);
        Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, _getawayVehicle, 0.0f);
        Function.Call(Hash.DO_SCREEN_FADE_IN, 400);
    }

    private void FadeOutForFallbackReposition()
    {
        if (Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT) || Function.Call<bool>(Hash.IS_SCREEN_FADING_OUT))
            return;

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 250);
        // Waits at most 700 ms, yielding a frame per loop, so a fade that never completes cannot
        // stall the script.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(700);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT) && DateTime.UtcNow < deadline)
            Script.Wait(0);
    }

    /// <summary>
    /// Called every tick while the player stays inside after the intercept, so the transport keeps
    /// being cleared of driving tasks, braked and held still.
    /// </summary>
    private void StopTransportForBreakout()
    {
        if (_transport == null || !_transport.Exists())
            return;

        if (_driver != null && _driver.Exists())
        {
            _driver.Task.ClearAll();
            Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, _driver, _transport, 1, 2000);
        }

        Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, _transport, 0.0f);
        Function.Call(Hash.SET_VEHICLE_HANDBRAKE, _transport, true);
    }

    private static void StartEscapeWantedLevel()
    {
        // Undoes the ignore flags that SuppressWanted set during the ride before the wanted level
        // is applied.
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Character.Handle, false);
        Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player.Character.Handle, false);
        BCPlusIntegration.ApplyWantedLevel(
            EscapeWantedLevel,
            5,
            true);
    }

    private Ped FindNearestEnemyForHeister(Ped heister)
    {
        Ped nearest = null;
        float best = float.MaxValue;
        // Only living human peds in the COP or SECURITY_GUARD relationship groups count, excluding
        // the player and the crew.
        int copGroup = Game.GenerateHash("COP");
        int securityGroup = Game.GenerateHash("SECURITY_GUARD");

        foreach (Ped ped in World.GetNearbyPeds(heister, 80.0f))
        {
            if (ped == null || !ped.Exists() || !ped.IsHuman || !ped.IsAlive)
                continue;
            if (ped == Game.Player.Character || _heisters.Contains(ped))
                continue;
            if (ped.RelationshipGroup != copGroup && ped.RelationshipGroup != securityGroup)
                continue;

            float distance = heister.Position.DistanceTo(ped.Position);
            // Strict comparison keeps the first ped found when two are at the same distance; null
            // means no enemy within 80 m.
            if (distance >= best)
                continue;

            nearest = ped;
            best = distance;
        }

        return nearest;
    }

    /// <summary>
    /// Used only for GetDebugStatus; members still in the list may be dead until
    /// MaintainGetawayCrew prunes them.
    /// </summary>
    private int GetLivingHeisterCount()
    {
        int count = 0;
        foreach (Ped heister in _heisters)
        {
            if (heister != null && heister.Exists() && heister.IsAlive)
                count++;
        }
        return count;
    }

    /// <summary>
    /// With deleteCrew true the crew and car are deleted, otherwise they are handed back to the
    /// game. Cleanup passes true.
    /// </summary>
    private void CleanupGetawayCrew(bool deleteCrew)
    {
        if (_getawayBlip != null && _getawayBlip.Exists())
            _getawayBlip.Delete();
        _getawayBlip = null;

        foreach (Ped heister in _heisters)
        {
            if (heister == null || !heister.Exists())
                continue;

            if (deleteCrew)
                heister.Delete();
            else
                heister.MarkAsNoLongerNeeded();
        }
        _heisters.Clear();

        if (_getawayVehicle != null && _getawayVehicle.Exists())
        {
            if (deleteCrew)
                _getawayVehicle.Delete();
            else
                _getawayVehicle.MarkAsNoLongerNeeded();
        }
        _getawayVehicle = null;
        _nextHeisterTaskRefreshUtc = DateTime.MinValue;
    }

    private double GetBreakoutSeconds()
    {
        if (_breakoutStartedUtc == DateTime.MinValue)
            return 0;
        return (DateTime.UtcNow - _breakoutStartedUtc).TotalSeconds;
    }

    private float GetGetawayDistanceToTransport()
    {
        // Returns -1 when either vehicle is missing, which GetDebugStatus prints as the distance.
        if (_transport == null || !_transport.Exists() || _getawayVehicle == null || !_getawayVehicle.Exists())
            return -1.0f;
        return _getawayVehicle.Position.DistanceTo(_transport.Position);
    }

    private void MaintainHighwayRoute()
    {
        if (_transport == null || !_transport.Exists() || _driver == null || !_driver.Exists())
            return;

        // Keeps the index in range before it is used to read HighwayRoute.
        if (_routeIndex < 0 || _routeIndex >= HighwayRoute.Length)
            _routeIndex = 0;

        Vector3 target = HighwayRoute[_routeIndex];
        // Within 45 m of the current point, the index advances and wraps. With 5 points, reaching
        // index 4 sends the transport back to point 0, so the ride loops.
        if (_transport.Position.DistanceTo(target) <= 45.0f)
        {
            _routeIndex = (_routeIndex + 1) % HighwayRoute.Length;
            DriveToNextHighwayPoint();
        }
    }

    private void DriveToNextHighwayPoint()
    {
        if (_transport == null || !_transport.Exists() || _driver == null || !_driver.Exists())
            return;

        // Drives at speed 19 towards the current route point; MaintainHighwayRoute and OnTick
        // re-issue this as the index changes or the driver is re-seated.
        Vector3 target = HighwayRoute[_routeIndex];
        Function.Call(
            Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
            _driver,
            _transport,
            target.X,
            target.Y,
            target.Z,
            19.0f,
            786599,
            12.0f);
    }

    private static float GetHeadingToNextRoutePoint(Vector3 spawnPos)
    {
        // Faces the transport towards route point 1. A spawn within 1 m of that point would give
        // no usable direction, so 180 degrees is used.
        Vector3 next = HighwayRoute.Length > 1 ? HighwayRoute[1] : spawnPos + new Vector3(-1.0f, 0, 0);
        Vector3 direction = next - spawnPos;
        return direction.Length() < 1.0f ? 180.0f : direction.ToHeading();
    }

    private bool IsPlayerInTransport()
    {
        return _transport != null && _transport.Exists() && Game.Player.Character.IsInVehicle(_transport);
    }

    private bool IsBreakoutControlJustPressed()
    {
        // Combines the raw E key, the game's key check and the context and horn controls in both
        // disabled and enabled forms, so the press is seen however input is routed.
        bool down = IsKeyDown(Keys.E)
            || Game.IsKeyPressed(Keys.E)
            || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)GTA.Control.Context)
            || Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, (int)GTA.Control.Context)
            || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)GTA.Control.VehicleHorn)
            || Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, (int)GTA.Control.VehicleHorn);
        // Example: E held over two ticks gives true on the first (down, was up) and false on the
        // second (down, was down), unless a native just-pressed check also fires.
        bool pressed = down && !_eWasDown;
        _eWasDown = down;
        return pressed
            || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)GTA.Control.Context)
            || Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, (int)GTA.Control.Context)
            || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_JUST_PRESSED, 0, (int)GTA.Control.VehicleHorn)
            || Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 0, (int)GTA.Control.VehicleHorn);
    }

    private static bool IsKeyDown(Keys key)
    {
        // The high bit 0x8000 of GetAsyncKeyState is set while the key is physically held down.
        return (GetAsyncKeyState((int)key) & 0x8000) != 0;
    }

    private static Vehicle CreateFirstAvailableVehicle(Model[] models, Vector3 position, float heading)
    {
        foreach (Model model in models)
        {
            // Each model gets up to 1500 ms to load; models that fail are skipped and the next is
            // tried in array order, and null means every model failed.
            model.Request(1500);
            if (!model.IsLoaded)
                continue;

            Vehicle vehicle = World.CreateVehicle(model, position, heading);
            if (vehicle != null && vehicle.Exists())
                return vehicle;
        }

        return null;
    }

    private static Ped CreatePed(Model model, Vector3 position, float heading)
    {
        model.Request(1500);
        // Returns null when the model does not load within 1500 ms.
        return model.IsLoaded ? World.CreatePed(model, position, heading) : null;
    }

    private static void DisableTransportControls()
    {
        // Blocks exiting the vehicle, plus the combat controls below; this must be repeated every
        // frame to stay in effect.
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)GTA.Control.VehicleExit, true);
        DisableTransportCombatControls();
    }

    private static void DisableTransportCombatControls()
    {
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)GTA.Control.Attack, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)GTA.Control.Aim, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)GTA.Control.SelectWeapon, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)GTA.Control.VehicleAttack, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, (int)GTA.Control.VehicleAttack2, true);
    }

    private static void SuppressWanted()
    {
        // Makes police and everyone else ignore the player and suppresses the wanted level for
        // custody; StartEscapeWantedLevel reverses the ignore flags.
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Character.Handle, true);
        Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player.Character.Handle, true);
        BCPlusIntegration.SuppressWantedForCustody();
    }
}
