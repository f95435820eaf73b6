/*
 * Runs a scripted police pickup of the player and a drive toward a fixed station point through one
 * blocking call, TryStart, which yields to the game with Script.Wait between steps. TryStart
 * spawns a protected police car with a new officer as driver. It then either warps the player into
 * the back seat (when indoors or far from a street) or has the car drive in, park near the player
 * and walk the player to a rear door. Once seated, the player is disarmed and locked in, and the
 * car drives toward the station until it arrives, a time limit passes or the player holds a skip
 * input. The instance keeps only the blip, the phase label and IsActive, and every return from
 * TryStart goes through Reset.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Windows.Forms;

public sealed class SurrenderTransportSystem
{
    /// <summary>
    /// Seconds the skip input must stay held, without release, before ShouldSkipTransport reports
    /// true.
    /// </summary>
    private const float TransportSkipHoldSeconds = 1.25f;
    /// <summary>
    /// Speed for the station leg, paired with the normal flags and the calmer driver settings.
    /// </summary>
    private const float TransportCruiseSpeed = 18.0f;
    /// <summary>
    /// Speed for the siren run to the pickup, paired with the urgent flags and the aggressive
    /// driver settings.
    /// </summary>
    private const float TransportApproachSpeed = 26.0f;
    /// <summary>
    /// Serves as the arrival radius of the approach loop, the stopping range given to the station
    /// drive task, and the length of the sideways offset when searching for a street beside the
    /// player.
    /// </summary>
    private const float PickupArrivalDistance = 12.0f;
    /// <summary>
    /// IsPickupParkingUsable rejects a parked car whose centre is farther than this from the pickup
    /// origin.
    /// </summary>
    private const float PickupUsableDistance = 20.0f;
    /// <summary>
    /// IsPickupParkingUsable also rejects the spot when the estimated rear-left door point is
    /// farther than this from the pickup origin.
    /// </summary>
    private const float RearDoorUsableDistance = 9.0f;
    /// <summary>
    /// Compared with the normal set, this drops stopping for pedestrians and traffic lights and
    /// adds going off-road and against traffic to get around obstacles.
    /// </summary>
    private const VehicleDrivingFlags UrgentTransportDrivingFlags = VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.SwerveAroundAllVehicles | VehicleDrivingFlags.SteerAroundObjects | VehicleDrivingFlags.GoOffRoadWhenAvoiding | VehicleDrivingFlags.AllowGoingWrongWay | VehicleDrivingFlags.UseShortCutLinks | VehicleDrivingFlags.ChangeLanesAroundObstructions;
    private const VehicleDrivingFlags NormalTransportDrivingFlags = VehicleDrivingFlags.StopForVehicles | VehicleDrivingFlags.StopForPeds | VehicleDrivingFlags.SwerveAroundAllVehicles | VehicleDrivingFlags.SteerAroundObjects | VehicleDrivingFlags.StopAtTrafficLights | VehicleDrivingFlags.UseShortCutLinks | VehicleDrivingFlags.ChangeLanesAroundObstructions;
    /// <summary>
    /// Spawn point for the warp pickup, and the last fallback spawn when no street is found near
    /// the player.
    /// </summary>
    private readonly static Vector3 MissionRowVehiclePos = new Vector3(445.60f, -1024.80f, 28.55f);
    /// <summary>
    /// Station-leg destination, centre of its 35 m arrival ring, and the spot the car is teleported
    /// to on a skip.
    /// </summary>
    private readonly static Vector3 MissionRowDrivePos = new Vector3(451.90f, -997.20f, 25.70f);
    /// <summary>
    /// CreatePoliceVehicleAt spawns from the first entry of this list.
    /// </summary>
    private readonly static Model[] PoliceVehicleModels = new Model[]
    {
        new Model("police"),
        new Model("police2"),
        new Model("police3"),
        new Model("police4"),
        new Model("sheriff")
    };
    private readonly static Model TransportOfficerModel = new Model("s_m_y_cop_01");
    /// <summary>
    /// Blip on the current transport car; owned by this instance and removed by ClearTransportBlip.
    /// </summary>
    private Blip _transportVehicleBlip;

    /// <summary>
    /// Set true at the start of TryStart and false in Reset, so it covers the whole blocking run
    /// including its waits.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Example result: "Driving to station Active=True".
    /// </summary>
    public string GetDebugStatus()
    {
        return string.Format("{0} Active={1}", _debugPhase, IsActive);
    }

    /// <summary>
    /// Returns false if the car, officer or seating fails, and true after completeTransport has
    /// run. maintainDetainingOfficers runs on each approach tick, escortDetainingOfficers once
    /// during loading and releaseDetainingOfficers after seating; these three are used only on the
    /// drive-in path and may be null.
    /// </summary>
    public bool TryStart(Ped arrestingOfficer, Action completeTransport, Action disableCombatControls, Action<Ped> forceHandsUp, Action maintainDetainingOfficers = null, Action<Vehicle> escortDetainingOfficers = null, Action releaseDetainingOfficers = null)
    {
        Ped player = Game.Player.Character;
        IsActive = true;
        _debugPhase = "Creating vehicle";
        // See NeedsTransportWarp; the warp car spawns at the fixed station point with heading 90.
        bool usedWarp = NeedsTransportWarp(player);
        Vehicle policeVehicle = usedWarp
            ? CreatePoliceVehicleAt(MissionRowVehiclePos, 90.0f)
            : CreatePoliceTransportVehicle(player.Position);
        // Each early exit calls Reset first, clearing the phase, IsActive and any blip.
        if (policeVehicle == null || !policeVehicle.Exists())
        {
            Reset();
            return false;
        }

        // Passing null makes PrepareTransportOfficer create a new officer beside the car.
        Ped transportOfficer = PrepareTransportOfficer(null, policeVehicle.Position);
        if (transportOfficer == null || !transportOfficer.Exists())
        {
            Reset();
            return false;
        }

        // Keeps the arresting officer aiming at the player while the car arrives; the approach
        // loop re-issues this aim.
        if (arrestingOfficer != null && arrestingOfficer.Exists())
            arrestingOfficer.Task.AimAt(player, -1);

        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, policeVehicle, 1);
        // Mission-entity status stops the game from cleaning up the car and officer during the
        // run.
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, policeVehicle, true, true);
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, transportOfficer, true, true);
        Function.Call(Hash.SET_PED_INTO_VEHICLE, transportOfficer, policeVehicle, -1);
        CreateTransportBlip(policeVehicle);

        // Warp path: the screen is fully black before seating, and officerAlreadyDriving is true
        // so the driver's tasks are kept.
        if (usedWarp)
        {
            _debugPhase = "Warp pickup";
            FadeOutAndWait();
            PlaceTransportOccupants(player, transportOfficer, policeVehicle, ChooseEntryDoor(policeVehicle, player), true);
            Script.Wait(400);
            FadeIn();
        }
        else
        {
            _debugPhase = "Pickup inbound";
            // DriveTransportToPickup returns false only when the car no longer exists after the
            // approach.
            if (!DriveTransportToPickup(transportOfficer, policeVehicle, player.Position, arrestingOfficer, disableCombatControls, maintainDetainingOfficers))
            {
                SetTransportSiren(policeVehicle, false);
                Reset();
                return false;
            }

            // The door is chosen after parking because the choice weighs each rear door's distance
            // from the player.
            int entryDoor = ChooseEntryDoor(policeVehicle, player);
            OpenDoor(policeVehicle, entryDoor);
            // Pose the player, then pause 900 ms before the officer and player start walking.
            StandPlayerHandsUp(player, forceHandsUp);
            Script.Wait(900);
            // The driver escorts the player when no arresting officer was given.
            StageTransportLoading(player, arrestingOfficer ?? transportOfficer, policeVehicle, entryDoor, disableCombatControls, escortDetainingOfficers);
            EnterTransportSeat(player, policeVehicle, entryDoor, disableCombatControls);
            FinalizeTransportOccupants(player, transportOfficer, policeVehicle, entryDoor);
            releaseDetainingOfficers?.Invoke();
        }
        
        SuppressWantedDuringTransport();

        // Both paths must end with player and driver inside the car; otherwise the transport is
        // abandoned.
        if (!player.IsInVehicle(policeVehicle) || !transportOfficer.IsInVehicle(policeVehicle))
        {
            Reset();
            return false;
        }

        _debugPhase = "Driving to station";
        if (!transportOfficer.IsInVehicle(policeVehicle))
            Function.Call(Hash.SET_PED_INTO_VEHICLE, transportOfficer, policeVehicle, -1);
        SetTransportSiren(policeVehicle, false);
        // false selects the calmer settings (ability 0.65, aggressiveness 0.25) for the station
        // leg.
        ConfigureTransportDriver(transportOfficer, false);
        SecureTransportPassenger(player, policeVehicle);

        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, transportOfficer, policeVehicle, MissionRowDrivePos.X, MissionRowDrivePos.Y, MissionRowDrivePos.Z, TransportCruiseSpeed, (int)NormalTransportDrivingFlags, PickupArrivalDistance);
        // The loop runs at most 45 s and stops early if the car is gone, the player is out of it,
        // or the car is within 35 m of the destination.
        DateTime endWaitAt = DateTime.UtcNow.AddSeconds(45);
        // MinValue means the skip input is not currently being held.
        DateTime skipHoldStartedAt = DateTime.MinValue;
        while (DateTime.UtcNow < endWaitAt && policeVehicle.Exists() && player.IsInVehicle(policeVehicle) && policeVehicle.Position.DistanceTo(MissionRowDrivePos) > 35f)
        {
            SuppressWantedDuringTransport();
            // A completed hold teleports the car to the destination; if the car vanishes during
            // that, the loop breaks and the normal completion below runs.
            if (ShouldSkipTransport(ref skipHoldStartedAt))
            {
                if (CompleteTransportSkip(player, transportOfficer, policeVehicle))
                {
                    Reset();
                    completeTransport();
                    return true;
                }
                break;
            }

            // Re-applied on every 250 ms tick of the loop, not once.
            disableCombatControls();
            DisableTransportControls();
            Script.Wait(250);
        }

        // Every loop exit that did not return lands here, timeout included, so completeTransport
        // also runs when the car did not reach the station. The fade out is started but not
        // awaited.
        CompanionSurrenderSystem.Instance.Dismiss();
        FadeOut();
        Reset();
        completeTransport();
        return true;
    }

    /// <summary>
    /// Can be called repeatedly, since ClearTransportBlip accepts a null blip.
    /// </summary>
    public void Reset()
    {
        IsActive = false;
        _debugPhase = "Idle";
        ClearTransportBlip();
    }

    /// <summary>
    /// Makes police and other peds ignore the player, then applies the per-tick suppression once.
    /// </summary>
    public static void StopWantedSystemForTransport()
    {
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, true);
        Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player, true);
        SuppressWantedDuringTransport();
    }

    /// <summary>
    /// Called on every wait-loop tick in this class, so the suppression is reapplied throughout the
    /// transport.
    /// </summary>
    public static void SuppressWantedDuringTransport()
    {
        BCPlusIntegration.SuppressWantedForCustody();
    }

    /// <summary>
    /// Example: a player outside with a street point 10 m away gets the drive-in; a player in an
    /// interior (nonzero id), or 90 m from the nearest street point, gets the warp.
    /// </summary>
    private static bool NeedsTransportWarp(Ped player)
    {
        int interior = Function.Call<int>(Hash.GET_INTERIOR_FROM_ENTITY, player);
        if (interior != 0) return true;
        Vector3 roadPos = World.GetNextPositionOnStreet(player.Position, true);
        return roadPos == Vector3.Zero || roadPos.DistanceTo(player.Position) > 85f;
    }

    /// <summary>
    /// Tries a street point near origin + (70, 70); if there is none or it lies within 35 m, tries
    /// near origin + (-70, 45) and accepts it at any distance; failing both, uses the station
    /// point. The heading faces the pickup origin.
    /// </summary>
    private static Vehicle CreatePoliceTransportVehicle(Vector3 pickupOrigin)
    {
        Vector3 requested = pickupOrigin + new Vector3(70f, 70f, 0f);
        Vector3 roadPos = World.GetNextPositionOnStreet(requested, true);
        if (roadPos == Vector3.Zero || roadPos.DistanceTo(pickupOrigin) < 35f)
            roadPos = World.GetNextPositionOnStreet(pickupOrigin + new Vector3(-70f, 45f, 0f), true);
        if (roadPos == Vector3.Zero)
            roadPos = MissionRowVehiclePos;

        float heading = (pickupOrigin - roadPos).ToHeading();
        return CreatePoliceVehicleAt(roadPos, heading);
    }

    /// <summary>
    /// Waits up to 1500 ms for the model and returns null if it is still not loaded; the car is
    /// made persistent and damage-proof before return.
    /// </summary>
    private static Vehicle CreatePoliceVehicleAt(Vector3 spawnPos, float heading)
    {
        Model model = PoliceVehicleModels[0];
        model.Request(1500);
        if (!model.IsLoaded) return null;

        Vehicle vehicle = World.CreateVehicle(model, spawnPos, heading);
        if (vehicle == null || !vehicle.Exists()) return null;
        vehicle.IsPersistent = true;
        ProtectTransportVehicle(vehicle);
        return vehicle;
    }

    /// <summary>
    /// A living officer is returned unchanged; otherwise one is created 2 m along world X from the
    /// car, at heading 180, in the COP group, with a stun gun and the aggressive driver settings.
    /// </summary>
    private static Ped PrepareTransportOfficer(Ped officer, Vector3 vehiclePos)
    {
        if (officer != null && officer.Exists() && officer.IsAlive) return officer;

        TransportOfficerModel.Request(1500);
        if (!TransportOfficerModel.IsLoaded) return null;

        Ped newOfficer = World.CreatePed(TransportOfficerModel, vehiclePos + new Vector3(2.0f, 0.0f, 0.0f), 180.0f);
        if (newOfficer == null || !newOfficer.Exists()) return null;

        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, newOfficer, Game.GenerateHash("COP"));
        newOfficer.Weapons.Give(WeaponHash.StunGun, 10, true, true);
        ConfigureTransportDriver(newOfficer);
        return newOfficer;
    }

    /// <summary>
    /// Drives with the siren on for up to 35 s and ends with the car near the pickup, either driven
    /// there or teleported; returns false only when the car is gone after the loop.
    /// </summary>
    private static bool DriveTransportToPickup(Ped driver, Vehicle vehicle, Vector3 pickupOrigin, Ped arrestingOfficer, Action disableCombatControls, Action maintainDetainingOfficers)
    {
        Vector3 stagingPos = GetPickupParkingPosition(pickupOrigin);
        SetTransportSiren(vehicle, true);
        ConfigureTransportDriver(driver);
        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, driver, vehicle, stagingPos.X, stagingPos.Y, stagingPos.Z, TransportApproachSpeed, (int)UrgentTransportDrivingFlags, 8.0f);

        DateTime endWaitAt = DateTime.UtcNow.AddSeconds(35);
        DateTime skipHoldStartedAt = DateTime.MinValue;
        DateTime nextAimAt = DateTime.MinValue;
        DateTime lastProgressAt = DateTime.MinValue;
        float lastDistance = float.MaxValue;
        while (DateTime.UtcNow < endWaitAt && vehicle.Exists() && vehicle.Position.DistanceTo(stagingPos) > PickupArrivalDistance)
        {
            SuppressWantedDuringTransport();
            // Holding skip teleports the car straight into its parking spot behind a fade.
            if (ShouldSkipTransport(ref skipHoldStartedAt))
            {
                FadeOutAndWait();
                ParkTransportForPickup(driver, vehicle, pickupOrigin, stagingPos);
                FadeIn();
                return true;
            }

            disableCombatControls();
            maintainDetainingOfficers?.Invoke();
            // Keeps the arresting officer from reacting to events, and re-issues a 4 s aim every
            // 2.5 s so it does not lapse.
            if (arrestingOfficer != null && arrestingOfficer.Exists())
            {
                Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, arrestingOfficer, true);
                Function.Call(Hash.SET_PED_KEEP_TASK, arrestingOfficer, true);
                if (DateTime.UtcNow >= nextAimAt)
                {
                    arrestingOfficer.Task.AimAt(Game.Player.Character, 4000);
                    nextAimAt = DateTime.UtcNow.AddMilliseconds(2500);
                }
            }

            // Progress means the distance fell more than 1 m below the best so far. Example: with
            // a best of 40 m, 39.5 m is no progress and starts the clock; unless it drops below 39
            // m within 6 s, the car is teleported into place.
            float distance = vehicle.Position.DistanceTo(stagingPos);
            if (distance + 1f < lastDistance)
            {
                lastDistance = distance;
                // Clearing the clock makes the next tick without progress start a fresh 6 s
                // window.
                lastProgressAt = DateTime.MinValue;
            }
            else if (lastProgressAt == DateTime.MinValue)
            {
                lastProgressAt = DateTime.UtcNow;
            }
            else if ((DateTime.UtcNow - lastProgressAt).TotalSeconds >= 6.0)
            {
                RecoverPickupParking(driver, vehicle, pickupOrigin, stagingPos);
                return true;
            }

            Script.Wait(250);
        }

        // After the loop, issue the temporary action for 1500 ms, silence the siren and wait 900
        // ms before judging where the car stopped.
        Function.Call(Hash.TASK_VEHICLE_TEMP_ACTION, driver, vehicle, 1, 1500);
        SetTransportSiren(vehicle, false);
        Script.Wait(900);

        if (!vehicle.Exists())
            return false;

        // A car that stopped too far away, or with its rear-left door out of reach, is teleported
        // into place instead.
        if (IsPickupParkingUsable(vehicle, pickupOrigin))
            return true;

        return RecoverPickupParking(driver, vehicle, pickupOrigin, stagingPos);
    }

    /// <summary>
    /// Takes the nearest street point if within 45 m; otherwise looks 12 m to the player's right
    /// and accepts a street point within 50 m; otherwise returns the origin itself.
    /// </summary>
    private static Vector3 GetPickupParkingPosition(Vector3 pickupOrigin)
    {
        Vector3 roadPos = World.GetNextPositionOnStreet(pickupOrigin, true);
        if (roadPos != Vector3.Zero && roadPos.DistanceTo(pickupOrigin) <= 45f)
            return roadPos;

        Vector3 sideOffset = GTA.Game.Player.Character.RightVector * PickupArrivalDistance;
        Vector3 sidePos = World.GetNextPositionOnStreet(pickupOrigin + sideOffset, true);
        if (sidePos != Vector3.Zero && sidePos.DistanceTo(pickupOrigin) <= 50f)
            return sidePos;

        return pickupOrigin;
    }

    private static bool IsPickupParkingUsable(Vehicle vehicle, Vector3 pickupOrigin)
    {
        if (vehicle == null || !vehicle.Exists()) return false;
        if (vehicle.Position.DistanceTo(pickupOrigin) > PickupUsableDistance) return false;
        // Uses the fixed-offset estimate, not the door bone.
        Vector3 rearLeftDoor = GetRearLeftDoorPosition(vehicle);
        return rearLeftDoor.DistanceTo(pickupOrigin) <= RearDoorUsableDistance;
    }

    /// <summary>
    /// Returns true whenever the car exists, after teleporting it into place behind a fade.
    /// </summary>
    private static bool RecoverPickupParking(Ped driver, Vehicle vehicle, Vector3 pickupOrigin, Vector3 pickupPos)
    {
        if (vehicle == null || !vehicle.Exists()) return false;
        FadeOutAndWait();
        ParkTransportForPickup(driver, vehicle, pickupOrigin, pickupPos);
        Script.Wait(300);
        FadeIn();
        return true;
    }

    /// <summary>
    /// A zero pickupPos falls back to the origin; the car is placed, grounded and stopped, and the
    /// driver is put back in the driver seat.
    /// </summary>
    private static void ParkTransportForPickup(Ped driver, Vehicle vehicle, Vector3 pickupOrigin, Vector3 pickupPos)
    {
        if (vehicle == null || !vehicle.Exists()) return;
        Vector3 parkingPos = pickupPos == Vector3.Zero ? pickupOrigin : pickupPos;
        float heading = GetPickupParkingHeading(pickupOrigin, parkingPos);
        SetTransportSiren(vehicle, false);
        vehicle.Position = parkingPos;
        vehicle.Heading = heading;
        Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, vehicle);
        Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, vehicle, 0f);
        if (driver != null && driver.Exists())
            Function.Call(Hash.SET_PED_INTO_VEHICLE, driver, vehicle, -1);
    }

    /// <summary>
    /// Faces the car toward the pickup origin; within 1 m that direction is degenerate, so the
    /// player's heading is used.
    /// </summary>
    private static float GetPickupParkingHeading(Vector3 pickupOrigin, Vector3 parkingPos)
    {
        Vector3 toPickup = pickupOrigin - parkingPos;
        if (toPickup.Length() < 1f) return GTA.Game.Player.Character.Heading;
        return toPickup.ToHeading();
    }

    /// <summary>
    /// The default aggressive values are for the approach; false gives the station-leg values.
    /// Event blocking is set in both cases.
    /// </summary>
    private static void ConfigureTransportDriver(Ped driver, bool aggressive = true)
    {
        if (driver == null || !driver.Exists()) return;
        Function.Call(Hash.SET_DRIVER_ABILITY, driver, aggressive ? 1.0f : 0.65f);
        Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver, aggressive ? 1.0f : 0.25f);
        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, driver, true);
    }

    /// <summary>
    /// Does nothing for cars without a siren; the silent flag is cleared each time, so an enabled
    /// siren is audible.
    /// </summary>
    private static void SetTransportSiren(Vehicle vehicle, bool enabled)
    {
        if (vehicle == null || !vehicle.Exists() || !vehicle.HasSiren) return;
        vehicle.IsSirenActive = enabled;
        vehicle.IsSirenSilent = false;
    }

    private static bool ShouldSkipTransport(ref DateTime holdStartedUtc)
    {
        // Checking both disabled and enabled states lets Context or VehicleHorn register even
        // while controls are being disabled; the E key also counts.
        bool requested = Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)GTA.Control.Context)
            || Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, (int)GTA.Control.Context)
            || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)GTA.Control.VehicleHorn)
            || Function.Call<bool>(Hash.IS_CONTROL_PRESSED, 0, (int)GTA.Control.VehicleHorn)
            || Game.IsKeyPressed(Keys.E);

        // Releasing every input resets the hold clock, so the hold must be continuous.
        if (!requested)
        {
            holdStartedUtc = DateTime.MinValue;
            return false;
        }

        if (holdStartedUtc == DateTime.MinValue)
            holdStartedUtc = DateTime.UtcNow;
        MessageHub.ShowHelp("Hold ~INPUT_CONTEXT~ to skip police transport.", 4000, true);
        // Example at 250 ms ticks: held from t = 0, this returns false up to 1.0 s and true on the
        // 1.25 s tick.
        return (DateTime.UtcNow - holdStartedUtc).TotalSeconds >= TransportSkipHoldSeconds;
    }

    /// <summary>
    /// Returns false if the car is missing at the start or after either one-frame yield; otherwise
    /// the car is teleported to the station point with heading 90 and the player and driver are
    /// reseated. The screen is left faded out.
    /// </summary>
    private static bool CompleteTransportSkip(Ped player, Ped driver, Vehicle vehicle)
    {
        if (vehicle == null || !vehicle.Exists()) return false;

        CompanionSurrenderSystem.Instance.Dismiss();
        FadeOutAndWait();
        if (driver != null && driver.Exists() && driver.IsAlive)
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, driver);

        Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, vehicle, 0f);
        // The handbrake holds the car still for one frame before the move and is released
        // afterward.
        Function.Call(Hash.SET_VEHICLE_HANDBRAKE, vehicle, true);
        Script.Wait(0);

        if (!vehicle.Exists()) return false;
        vehicle.Position = MissionRowDrivePos;
        vehicle.Heading = 90f;
        Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, vehicle);
        Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, vehicle, 0f);
        Function.Call(Hash.SET_VEHICLE_HANDBRAKE, vehicle, false);
        Script.Wait(0);

        if (!vehicle.Exists()) return false;
        if (player != null && player.Exists() && !player.IsInVehicle(vehicle))
            Function.Call(Hash.SET_PED_INTO_VEHICLE, player, vehicle, 1);
        if (driver != null && driver.Exists() && driver.IsAlive && !driver.IsInVehicle(vehicle))
            Function.Call(Hash.SET_PED_INTO_VEHICLE, driver, vehicle, -1);
        return true;
    }

    private static void StandPlayerHandsUp(Ped player, Action<Ped> forceHandsUp)
    {
        // The immediate clear stops any current task before the caller's pose is applied.
        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player);
        forceHandsUp(player);
    }

    private static void OpenDoor(Vehicle vehicle, int door)
    {
        Function.Call(Hash.SET_VEHICLE_DOOR_OPEN, vehicle, door, false, false);
    }

    private static int DoorToSeat(int door)
    {
        // Door 1 maps to seat 0 and door 3 to seat 2; every other door, including 2, maps to seat
        // 1.
        return door == 1 ? 0 : door == 3 ? 2 : 1;
    }

    /// <summary>
    /// Skips rear doors that are damaged or whose seat is taken; an open door beats a closed one,
    /// then the nearer door wins. Example: door 2 closed at 3 m and door 3 open at 5 m gives door
    /// 3; if neither is usable, door 2 is returned.
    /// </summary>
    private static int ChooseEntryDoor(Vehicle vehicle, Ped player)
    {
        int chosenDoor = -1;
        float bestDistance = float.MaxValue;
        bool chooseOpenDoorOnly = false;
        int[] rearDoors = new int[] { 2, 3 };
        foreach (int door in rearDoors)
        {
            if (Function.Call<bool>(Hash.IS_VEHICLE_DOOR_DAMAGED, vehicle, door)) continue;
            if (!Function.Call<bool>(Hash.IS_VEHICLE_SEAT_FREE, vehicle, DoorToSeat(door))) continue;

            bool openDoor = Function.Call<float>(Hash.GET_VEHICLE_DOOR_ANGLE_RATIO, vehicle, door) > 0.1f;
            float distance = GetDoorPosition(vehicle, door).DistanceTo(player.Position);
            if ((openDoor && !chooseOpenDoorOnly) || (openDoor == chooseOpenDoorOnly && distance < bestDistance))
            {
                chosenDoor = door;
                bestDistance = distance;
                chooseOpenDoorOnly = openDoor;
            }
        }

        return chosenDoor == -1 ? 2 : chosenDoor;
    }

    /// <summary>
    /// Order: the officer walks beside the door and turns to the player, the door opens, detaining
    /// officers are escorted, then the player walks to the door.
    /// </summary>
    private static void StageTransportLoading(Ped player, Ped officer, Vehicle vehicle, int door, Action disableCombatControls, Action<Vehicle> escortDetainingOfficers)
    {
        Vector3 rearDoorPos = GetDoorPosition(vehicle, door);
        Vector3 officerPos = GetOfficerDoorPosition(vehicle, rearDoorPos);
        MoveOfficerToDoor(player, officer, officerPos, disableCombatControls);
        OpenDoor(vehicle, door);
        escortDetainingOfficers?.Invoke(vehicle);
        MovePlayerToRearDoor(player, rearDoorPos, disableCombatControls);
    }

    /// <summary>
    /// Door 1 uses door_pside_f, door 3 uses door_pside_r and any other number uses door_dside_r; a
    /// missing bone falls back to the rear-left estimate. The point is then pushed 0.5 m
    /// horizontally away from the car's centre.
    /// </summary>
    private static Vector3 GetDoorPosition(Vehicle vehicle, int door)
    {
        string boneName;
        switch (door)
        {
            case 1:
                boneName = "door_pside_f";
                break;
            case 3:
                boneName = "door_pside_r";
                break;
            default:
                boneName = "door_dside_r";
                break;
        }

        EntityBone bone = vehicle.Bones[boneName];
        Vector3 doorPos = bone != null && bone.IsValid ? bone.Position : GetRearLeftDoorPosition(vehicle);
        Vector3 outward = doorPos - vehicle.Position;
        outward.Z = 0f;
        if (outward.Length() > 0.01f) doorPos += outward.Normalized * 0.5f;
        return doorPos;
    }

    private static Vector3 GetRearLeftDoorPosition(Vehicle vehicle)
    {
        // 2.35 m behind the car's origin and 1.25 m along the negative right vector.
        return vehicle.Position - vehicle.ForwardVector * 2.35f - vehicle.RightVector * 1.25f;
    }

    /// <summary>
    /// Stands 0.6 m farther out than the player's door point and 0.35 m toward the car's rear.
    /// </summary>
    private static Vector3 GetOfficerDoorPosition(Vehicle vehicle, Vector3 doorPos)
    {
        Vector3 outward = doorPos - vehicle.Position;
        outward.Z = 0f;
        if (outward.Length() > 0.01f) outward = outward.Normalized;
        return doorPos + outward * 0.6f - vehicle.ForwardVector * 0.35f;
    }

    /// <summary>
    /// Waits at most 4 s or until the officer is within 1.6 m, then turns him to the player for 1.2
    /// s; a missing or dead officer skips the step.
    /// </summary>
    private static void MoveOfficerToDoor(Ped player, Ped officer, Vector3 officerPos, Action disableCombatControls)
    {
        if (officer == null || !officer.Exists() || !officer.IsAlive) return;
        Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, officer, officerPos.X, officerPos.Y, officerPos.Z, 1.15f, 6000, 1f, 0, 0f);
        DateTime endAt = DateTime.UtcNow.AddSeconds(4);
        while (DateTime.UtcNow < endAt && officer.Position.DistanceTo(officerPos) > 1.6f)
        {
            disableCombatControls();
            SuppressWantedDuringTransport();
            Script.Wait(150);
        }
        officer.Task.TurnTo(player, 1200);
        Script.Wait(400);
    }

    /// <summary>
    /// Waits at most 8 s or until within 2.1 m; arrival is not required, because EnterTransportSeat
    /// follows with its own entry task and a forced fallback.
    /// </summary>
    private static void MovePlayerToRearDoor(Ped player, Vector3 rearDoorPos, Action disableCombatControls)
    {
        Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, player, rearDoorPos.X, rearDoorPos.Y, rearDoorPos.Z, 0.85f, 10000, 1.25f, 0, 0f);
        DateTime endAt = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < endAt && player.Position.DistanceTo(rearDoorPos) > 2.1f)
        {
            disableCombatControls();
            SuppressWantedDuringTransport();
            Script.Wait(150);
        }
    }

    /// <summary>
    /// In this class it is called only from the warp path, with officerAlreadyDriving true, so the
    /// driver's tasks are kept and he is reseated only if outside the car.
    /// </summary>
    private static void PlaceTransportOccupants(Ped player, Ped officer, Vehicle vehicle, int door, bool officerAlreadyDriving)
    {
        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player);
        if (!officerAlreadyDriving) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, officer);
        Function.Call(Hash.SET_PED_INTO_VEHICLE, player, vehicle, DoorToSeat(door));
        if (!officerAlreadyDriving || !officer.IsInVehicle(vehicle))
            Function.Call(Hash.SET_PED_INTO_VEHICLE, officer, vehicle, -1);
        Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, vehicle, door, false);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, vehicle, 1);
        SecureTransportPassenger(player, vehicle);
    }

    /// <summary>
    /// The entry task allows 15 s, but the wait stops after 12 s, and a player still outside is
    /// then placed directly into the seat.
    /// </summary>
    private static void EnterTransportSeat(Ped player, Vehicle vehicle, int door, Action disableCombatControls)
    {
        if (player == null || !player.Exists() || vehicle == null || !vehicle.Exists()) return;

        int seat = DoorToSeat(door);
        Function.Call(Hash.CLEAR_PED_TASKS, player);
        Function.Call(Hash.TASK_ENTER_VEHICLE, player, vehicle, 15000, seat, 2.0f, 1, 0);

        DateTime endAt = DateTime.UtcNow.AddSeconds(12);
        while (DateTime.UtcNow < endAt && !player.IsInVehicle(vehicle))
        {
            disableCombatControls();
            SuppressWantedDuringTransport();
            Script.Wait(150);
        }

        if (!player.IsInVehicle(vehicle))
            Function.Call(Hash.SET_PED_INTO_VEHICLE, player, vehicle, seat);
    }

    private static void FinalizeTransportOccupants(Ped player, Ped officer, Vehicle vehicle, int door)
    {
        if (officer != null && officer.Exists() && !officer.IsInVehicle(vehicle))
            Function.Call(Hash.SET_PED_INTO_VEHICLE, officer, vehicle, -1);
        Function.Call(Hash.SET_VEHICLE_DOOR_SHUT, vehicle, door, false);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, vehicle, 1);
        SecureTransportPassenger(player, vehicle);
    }

    /// <summary>
    /// Saving runs before RemoveAll, so it sees the weapons still held; weapon switching is then
    /// blocked and the doors are locked, including for the player.
    /// </summary>
    private static void SecureTransportPassenger(Ped player, Vehicle vehicle)
    {
        if (player == null || !player.Exists() || vehicle == null || !vehicle.Exists()) return;
        PlayerInventoryManager.SaveCurrentWeapons(player, false);
        player.Weapons.RemoveAll();
        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, player, false);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, vehicle, 4);
        Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER, vehicle, GTA.Game.Player, true);
    }

    /// <summary>
    /// Sets every proof flag, then restores engine and body health to 1000.
    /// </summary>
    private static void ProtectTransportVehicle(Vehicle vehicle)
    {
        if (vehicle == null || !vehicle.Exists()) return;
        vehicle.IsInvincible = true;
        vehicle.IsBulletProof = true;
        vehicle.IsExplosionProof = true;
        vehicle.IsFireProof = true;
        Function.Call(Hash.SET_ENTITY_PROOFS, vehicle, true, true, true, true, true, false, false, false);
        Function.Call(Hash.SET_VEHICLE_ENGINE_HEALTH, vehicle, 1000f);
        Function.Call(Hash.SET_VEHICLE_BODY_HEALTH, vehicle, 1000f);
    }

    /// <summary>
    /// Called on each tick of the station loop, alongside the caller's combat disabling.
    /// </summary>
    private static void DisableTransportControls()
    {
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 75, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 25, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 37, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 69, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 70, true);
    }

    private void CreateTransportBlip(Vehicle vehicle)
    {
        // Clearing first means the instance holds at most one blip; IsShortRange false keeps it
        // from being limited to short range.
        ClearTransportBlip();
        if (vehicle == null || !vehicle.Exists()) return;
        _transportVehicleBlip = vehicle.AddBlip();
        _transportVehicleBlip.Sprite = BlipSprite.PoliceCar;
        _transportVehicleBlip.Color = BlipColor.Blue;
        _transportVehicleBlip.Name = "Transport Unit";
        _transportVehicleBlip.IsShortRange = false;
        _transportVehicleBlip.Scale = 0.75f;
    }

    private void ClearTransportBlip()
    {
        if (_transportVehicleBlip != null) _transportVehicleBlip.Delete();
        _transportVehicleBlip = null;
    }

    /// <summary>
    /// Starts a 500 ms fade and returns at once; FadeIn's 1000 ms fade also does not wait.
    /// </summary>
    private static void FadeOut()
    {
        Function.Call(Hash.DO_SCREEN_FADE_OUT, 500);
    }

    private static void FadeIn()
    {
        Function.Call(Hash.DO_SCREEN_FADE_IN, 1000);
    }

    /// <summary>
    /// Yields one frame at a time until the fade completes, so the teleports that follow happen on
    /// a black screen.
    /// </summary>
    private static void FadeOutAndWait()
    {
        FadeOut();
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);
    }

    /// <summary>
    /// Set at each stage of TryStart and back to "Idle" in Reset; read only by GetDebugStatus.
    /// </summary>
    private string _debugPhase = "Idle";
}
