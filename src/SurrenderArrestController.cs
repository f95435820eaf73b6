/*
 * Runs a blocking surrender-and-arrest sequence for the player in GTA V through ScriptHookVDotNet.
 * It picks an arresting officer, gathers nearby peds of the arresting relationship group and gives
 * each one a role. Those officers keep aiming at the player, or at an assigned companion, through
 * the approach, hands-up and kneel phases. Start drives every step in order, yielding with
 * Script.Wait, then hands off either to SurrenderTransportSystem or to the supplied direct-booking
 * callback, and calls Reset on both paths. Roles, companion pairings and stuck-officer tracking
 * live in dictionaries keyed by ped handle. These are shared by the waiting loops, the
 * hold-position builder and the callbacks passed to the transport system.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

public sealed class SurrenderArrestController
{
    /// <summary>
    /// Role decides an officer's ring radius, its angular offset on that ring, its escort order
    /// around the vehicle, and whether it may be paired with a companion.
    /// </summary>
    private enum OfficerRole
    {
        Primary,
        CloseCover,
        PerimeterCover
    }

    /// <summary>
    /// Start moves through these states in order; only Idle counts as inactive for IsActive, and
    /// the others otherwise show up only in GetDebugStatus.
    /// </summary>
    private enum ArrestState
    {
        Idle,
        OfficerApproaching,
        Detaining,
        AwaitingTransport,
        Transporting,
        DirectBooking
    }

    private Ped _arrestingOfficer;
    private int _profileWantedLevel;
    private float _profilePerimeterRadius;
    private ArrestState _state = ArrestState.Idle;
    /// <summary>
    /// Group hash that IsUsableCop matches; Start replaces it with the caller's value when that
    /// value is nonzero, and Reset restores the COP group.
    /// </summary>
    private int _arrestGroupHash = Game.GenerateHash("COP");
    private readonly List<Ped> _pressureOfficers = new List<Ped>();
    /// <summary>
    /// Keyed by ped handle and filled only by ConfigureNearbyOfficers; an officer missing from the
    /// map is read as PerimeterCover by GetOfficerRole.
    /// </summary>
    private readonly Dictionary<int, OfficerRole> _officerRoles = new Dictionary<int, OfficerRole>();
    /// <summary>
    /// Throttle for MaintainCloseInPressure; DateTime.MinValue means the next call runs at once.
    /// </summary>
    private DateTime _nextClosePressureRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// These three maps back stuck detection: the spot an officer was last seen moving from, when
    /// it stopped moving, and until when it may not be recovered again.
    /// </summary>
    private readonly Dictionary<int, Vector3> _lastOfficerPositions = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, DateTime> _officerStuckSinceUtc = new Dictionary<int, DateTime>();
    private readonly Dictionary<int, DateTime> _officerRecoveryCooldownUtc = new Dictionary<int, DateTime>();
    /// <summary>
    /// Officer handle mapped to the companion that officer covers instead of the player.
    /// </summary>
    private readonly Dictionary<int, Ped> _companionOfficers = new Dictionary<int, Ped>();
    private readonly Random _random = new Random();

    public bool IsActive => _state != ArrestState.Idle;
    private static readonly bool EnhancedSurrenderAiEnabled = true;

    public string GetDebugStatus()
    {
        return $"{_state} Stars={_profileWantedLevel} Officers={_pressureOfficers.Count} Close={CountRole(OfficerRole.CloseCover)} Perim={CountRole(OfficerRole.PerimeterCover)} Radius={_profilePerimeterRadius:0.0}";
    }

    /// <summary>
    /// Runs the whole arrest synchronously inside the calling script, so it returns only after
    /// transport or direct booking has finished. It returns true on every path, including when an
    /// arrest is already running.
    /// </summary>
    public bool Start(
        Ped arrestingOfficer,
        int originalWantedLevel,
        IEnumerable<Ped> companions,
        SurrenderTransportSystem transport,
        Action completeBooking,
        Action runDirectBooking,
        Action disableControls,
        Action maintainCompanionCustody,
        Action<Ped> forceHandsUp,
        int arrestGroupHash = 0)
    {
        // A second call while active leaves the running arrest untouched and does not reach Reset.
        if (IsActive)
        {
            return true;
        }

        _arrestGroupHash = arrestGroupHash != 0
            ? arrestGroupHash
            : Game.GenerateHash("COP");

        Ped player = Game.Player.Character;
        // The random scale only stretches the hands-up and kneel durations; distances and the
        // approach timeout keep their star-level values.
        var profile = ArrestProfile.FromWantedLevel(originalWantedLevel)
            .WithTimingScale(GetTimingScale());
        _profileWantedLevel = profile.WantedLevel;
        _profilePerimeterRadius = profile.PerimeterRadius;
        // Null when the given officer is dead or gone and no usable cop is within 60 m; the
        // approach wait is then skipped.
        _arrestingOfficer = ReserveOfficer(arrestingOfficer, player);

        _state = ArrestState.OfficerApproaching;
        SurrenderTransportSystem.StopWantedSystemForTransport();

        _pressureOfficers.Clear();
        if (EnhancedSurrenderAiEnabled)
        {
            // Roles are assigned here, and every later step that reads roles depends on that.
            _pressureOfficers.AddRange(ConfigureNearbyOfficers(player, _arrestingOfficer, profile));
        }
        ShowOfficerLine(GetInitialSurrenderLine(profile));

        // Null or removed companions are skipped; each remaining one is set to ignore
        // non-temporary events for the rest of the arrest.
        foreach (Ped companion in companions.Where(p => p?.Exists() == true))
        {
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, companion, true);
        }

        if (_arrestingOfficer != null && _arrestingOfficer.Exists())
        {
            // A short 1.5 s aim covers the gap until the approach loop starts re-issuing 4 s aims
            // every 2.5 s.
            RefreshOfficerPressure(player, _pressureOfficers, 1500);
            WaitForOfficerPosition(player, _arrestingOfficer, _pressureOfficers, profile, disableControls);
        }

        if (EnhancedSurrenderAiEnabled)
        {
            // Runs after the approach so that up to two non-primary officers switch their aim from
            // the player to companions.
            AssignOfficersToCompanions(_pressureOfficers);
        }

        _state = ArrestState.Detaining;
        PlayDetainSequence(player, _pressureOfficers, profile, disableControls);
        ShowOfficerLine("Stay down. Do not move.");

        if (EnhancedSurrenderAiEnabled)
        {
            CloseInAfterFullSurrender(player, _pressureOfficers, profile, disableControls);
        }

        // Police transport is used only when the setting is on and the arresting group is the
        // default COP group; any other group goes straight to direct booking.
        bool usePoliceTransport = ModSettings.UsePoliceTransport && _arrestGroupHash == Game.GenerateHash("COP");
        if (usePoliceTransport)
        {
            _state = ArrestState.AwaitingTransport;
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Bed", "WastedSounds");
            MessageHub.ShowBusted("Busted", "", 4000, Color.LightBlue);
            ShowOfficerLine("Transport is on the way.");
            WaitWithOfficerPressure(player, _pressureOfficers, 750, disableControls);

            _state = ArrestState.Transporting;
            ShowOfficerLine("Move to the vehicle. Hands where we can see them.");
            // TryStart receives a per-tick hook (companion custody plus throttled close-in
            // pressure), an escort callback and a release callback that spares the arresting
            // officer. If TryStart returns false, control falls through to direct booking.
            if (transport.TryStart(
                _arrestingOfficer,
                completeBooking,
                disableControls,
                forceHandsUp,
                () =>
                {
                    maintainCompanionCustody?.Invoke();
                    if (EnhancedSurrenderAiEnabled)
                    {
                        MaintainCloseInPressure(player, _pressureOfficers, profile);
                    }
                },
                EnhancedSurrenderAiEnabled ? (Vehicle vehicle) => EscortPressureOfficersTo(vehicle, _arrestingOfficer) : (Action<Vehicle>)null,
                EnhancedSurrenderAiEnabled ? () => ReleasePressureOfficers(_arrestingOfficer) : (Action)null))
            {
                // Reset releases every pressure officer, including the arresting one that the
                // transport release callback left tasked.
                Reset();
                return true;
            }
        }

        _state = ArrestState.DirectBooking;
        runDirectBooking();
        Reset();
        return true;
    }

    /// <summary>
    /// ReleasePressureOfficers has to run before _pressureOfficers is cleared, because it walks
    /// that list to undo each officer's task flags.
    /// </summary>
    public void Reset()
    {
        ReleasePressureOfficers();
        _state = ArrestState.Idle;
        _arrestGroupHash = Game.GenerateHash("COP");
        _arrestingOfficer = null;
        _pressureOfficers.Clear();
        _officerRoles.Clear();
        _companionOfficers.Clear();
        _profileWantedLevel = 0;
        _profilePerimeterRadius = 0f;
        _nextClosePressureRefreshUtc = DateTime.MinValue;
        _lastOfficerPositions.Clear();
        _officerStuckSinceUtc.Clear();
        _officerRecoveryCooldownUtc.Clear();
    }

    /// <summary>
    /// Pairs companions in order with the first live non-primary officers, at most two pairs. For
    /// example, three companions and officers [Primary, CloseCover, CloseCover, PerimeterCover]
    /// give two pairs, and the perimeter officer keeps covering the player.
    /// </summary>
    private void AssignOfficersToCompanions(List<Ped> pressureOfficers)
    {
        _companionOfficers.Clear();
        List<Ped> companions = CompanionSurrenderSystem.Instance.Companions.ToList();
        if (companions.Count == 0)
            return;

        int assigned = 0;
        foreach (Ped officer in pressureOfficers)
        {
            if (assigned >= companions.Count || assigned >= 2)
                break;
            if (officer?.Exists() != true || !officer.IsAlive)
                continue;
            if (GetOfficerRole(officer) == OfficerRole.Primary)
                continue;

            Ped detainedCompanion = companions[assigned];
            _companionOfficers[officer.Handle] = detainedCompanion;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, officer, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, officer, true);
            // The 4 s aim is renewed by later refreshes through GetOfficerAimTarget, which keep
            // returning this companion while it lives.
            officer.Task.AimAt(detainedCompanion, 4000);
            assigned++;
        }
    }

    /// <summary>
    /// Once the paired companion no longer exists or has died, the officer goes back to covering
    /// the player.
    /// </summary>
    private Ped GetOfficerAimTarget(Ped cop, Ped player)
    {
        if (_companionOfficers.TryGetValue(cop.Handle, out Ped companion) &&
            companion?.Exists() == true &&
            companion.IsAlive)
        {
            return companion;
        }

        return player;
    }

    /// <summary>
    /// Keeps the preferred officer while it exists and is alive; otherwise picks the nearest usable
    /// cop within 60 m, or null if there is none.
    /// </summary>
    private Ped ReserveOfficer(Ped preferredOfficer, Ped player)
    {
        if (preferredOfficer != null && preferredOfficer.Exists() && preferredOfficer.IsAlive)
        {
            return preferredOfficer;
        }

        Ped replacement = null;
        float closestDistance = float.MaxValue;

        foreach (Ped cop in World.GetNearbyPeds(player, 60f))
        {
            if (!IsUsableCop(cop, player))
            {
                continue;
            }

            float distance = player.Position.DistanceTo(cop.Position);
            if (distance < closestDistance)
            {
                replacement = cop;
                closestDistance = distance;
            }
        }

        return replacement;
    }

    private List<Ped> ConfigureNearbyOfficers(Ped player, Ped arrestingOfficer, ArrestProfile profile)
    {
        // Sort key -1 puts the arresting officer first, so it lands at index 0 and becomes
        // Primary; the others follow by distance to the player.
        List<Ped> officers = World.GetNearbyPeds(player, 60f)
            .Where(cop => IsUsableCop(cop, player))
            .OrderBy(cop => cop == arrestingOfficer ? -1f : cop.Position.DistanceTo(player.Position))
            .ToList();
        _officerRoles.Clear();

        // Close-cover slots equal the star level clamped to 2..4: one star gives 2 and five stars
        // give 4. Officers beyond those slots become perimeter cover.
        int closeCoverLimit = Math.Min(4, Math.Max(2, profile.WantedLevel));
        int closeCoverAssigned = 0;
        for (int i = 0; i < officers.Count; i++)
        {
            Ped cop = officers[i];

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, cop, true);
            _officerRoles[cop.Handle] = ChooseOfficerRole(cop, arrestingOfficer, i, closeCoverLimit, ref closeCoverAssigned);
            ConfigureOfficerWeapon(cop, profile);
            // A duration of -1 keeps the aim open-ended until a later task replaces it.
            cop.Task.AimAt(player, -1);
        }

        return officers;
    }

    /// <summary>
    /// Index 0 becomes Primary even when it is not the designated officer, which happens when the
    /// arresting officer is null or is not among the usable cops.
    /// </summary>
    private static OfficerRole ChooseOfficerRole(Ped cop, Ped arrestingOfficer, int index, int closeCoverLimit, ref int closeCoverAssigned)
    {
        bool isDesignatedPrimary = arrestingOfficer != null && cop == arrestingOfficer;
        if (isDesignatedPrimary || index == 0)
        {
            return OfficerRole.Primary;
        }
        else if (closeCoverAssigned < closeCoverLimit)
        {
            closeCoverAssigned++;
            return OfficerRole.CloseCover;
        }
        else
        {
            return OfficerRole.PerimeterCover;
        }
    }

    /// <summary>
    /// At one or two stars officers hold a stun gun and cannot switch weapons. From three stars, an
    /// unarmed or stun-gun officer gets a pistol and switching is allowed.
    /// </summary>
    private static void ConfigureOfficerWeapon(Ped cop, ArrestProfile profile)
    {
        if (profile.WantedLevel <= 2)
        {
            if (cop.Weapons.Current.Hash != WeaponHash.StunGun)
            {
                cop.Weapons.Give(WeaponHash.StunGun, 10, true, true);
            }
            cop.CanSwitchWeapons = false;
        }
        else
        {
            if (cop.Weapons.Current.Hash == WeaponHash.Unarmed || cop.Weapons.Current.Hash == WeaponHash.StunGun)
            {
                cop.Weapons.Give(WeaponHash.Pistol, 60, true, true);
            }
            cop.CanSwitchWeapons = true;
        }
    }

    /// <summary>
    /// Membership is decided by relationship group hash alone, so with a caller-supplied group any
    /// human ped in that group qualifies.
    /// </summary>
    private bool IsUsableCop(Ped ped, Ped player)
    {
        return ped != null &&
               ped.Exists() &&
               ped.IsHuman &&
               ped.IsAlive &&
               ped != player &&
               ped.RelationshipGroup.Hash == _arrestGroupHash;
    }

    /// <summary>
    /// Leaves when the officer is within ApproachDistance, stops existing, or the star-level
    /// timeout passes (4.0 s at one star, 1.25 s at five). Aims of 4 s re-issued every 2.5 s
    /// overlap, and controls are disabled on every 100 ms pass.
    /// </summary>
    private void WaitForOfficerPosition(Ped player, Ped officer, List<Ped> pressureOfficers, ArrestProfile profile, Action disableControls)
    {
        DateTime timeout = DateTime.UtcNow.AddSeconds(profile.ApproachTimeoutSeconds);
        DateTime nextPressureRefresh = DateTime.MinValue;
        while (DateTime.UtcNow < timeout && officer.Exists() && officer.Position.DistanceTo(player.Position) > profile.ApproachDistance)
        {
            if (DateTime.UtcNow >= nextPressureRefresh)
            {
                RefreshOfficerPressure(player, pressureOfficers, 4000);
                nextPressureRefresh = DateTime.UtcNow.AddMilliseconds(2500);
            }
            disableControls();
            Script.Wait(100);
        }
    }

    private void PlayDetainSequence(Ped player, List<Ped> pressureOfficers, ArrestProfile profile, Action disableControls)
    {
        // The dictionary must be resident before PlayAnimation can use its clips; this call blocks
        // until it is.
        RequestAnimDict("random@arrests");
        // StayInEndFrame holds the raised-hands pose until the looping kneel animation replaces
        // it.
        player.Task.PlayAnimation("random@arrests", "idle_2_hands_up", 8f, -1, AnimationFlags.StayInEndFrame);
        CompanionSurrenderSystem.Instance.BeginDetain();
        WaitWithOfficerPressure(player, pressureOfficers, profile.HandsUpMs, disableControls);

        player.Task.PlayAnimation("random@arrests", "kneeling_arrest_idle", 1.5f, -1, AnimationFlags.Loop);
        CompanionSurrenderSystem.Instance.BeginKneel();
        WaitWithOfficerPressure(player, pressureOfficers, profile.KneelMs, disableControls);
    }

    /// <summary>
    /// Sends every live pressure officer, not only close cover, to its role hold position, then
    /// waits up to 3.5 s for arrival before switching to throttled upkeep.
    /// </summary>
    private void CloseInAfterFullSurrender(Ped player, List<Ped> pressureOfficers, ArrestProfile profile, Action disableControls)
    {
        List<Ped> closeOfficers = pressureOfficers
            .Where(p => p?.Exists() == true && p.IsAlive)
            .ToList();
        if (closeOfficers.Count == 0)
            return;

        List<Vector3> holdPositions = BuildRoleHoldPositions(player, profile, closeOfficers);
        for (int i = 0; i < closeOfficers.Count; i++)
        {
            Ped officer = closeOfficers[i];
            // holdPositions is built from the same list in the same order, so entry i belongs to
            // officer i.
            Vector3 destination = holdPositions[i];
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, officer, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, officer, true);
            // Officers already within 1.35 m only aim; the arrival check below uses a looser 1.75
            // m, so these count as arrived at once.
            if (officer.Position.DistanceTo(destination) > 1.35f)
            {
                ApproachOfficerToPositionWithWeaponDrawn(officer, player, destination);
            }
            else
            {
                officer.Task.AimAt(player, -1);
            }
        }

        DateTime timeout = DateTime.UtcNow.AddSeconds(3.5);
        while (DateTime.UtcNow < timeout)
        {
            int arrived = 0;
            for (int i = 0; i < closeOfficers.Count; i++)
            {
                Ped officer = closeOfficers[i];
                // Dead or removed officers count as arrived, so they cannot hold the loop until
                // its timeout.
                if (officer == null || !officer.Exists() || !officer.IsAlive)
                {
                    arrived++;
                    continue;
                }

                Vector3 destination = holdPositions[i];
                if (officer.Position.DistanceTo(destination) <= 1.75f)
                {
                    arrived++;
                }
            }

            if (arrived >= closeOfficers.Count)
            {
                break;
            }

            disableControls();
            Script.Wait(150);
        }
        // Clearing the throttle makes the following call rebuild positions immediately instead of
        // waiting out an earlier 2.2 s window.
        _nextClosePressureRefreshUtc = DateTime.MinValue;
        MaintainCloseInPressure(player, closeOfficers, profile);
    }

    /// <summary>
    /// Throttled to one pass per 2.2 s, since it is also invoked repeatedly from the transport
    /// hook. Positions are rebuilt from the player's current position and heading, so the rings
    /// follow the player.
    /// </summary>
    private void MaintainCloseInPressure(Ped player, List<Ped> pressureOfficers, ArrestProfile profile)
    {
        if (DateTime.UtcNow < _nextClosePressureRefreshUtc)
        {
            return;
        }

        _nextClosePressureRefreshUtc = DateTime.UtcNow.AddMilliseconds(2200);

        List<Ped> activeOfficers = pressureOfficers
            .Where(p => p?.Exists() == true && p.IsAlive)
            .ToList();
        List<Vector3> holdPositions = BuildRoleHoldPositions(player, profile, activeOfficers);

        for (int i = 0; i < activeOfficers.Count; i++)
        {
            Ped officer = activeOfficers[i];
            Vector3 destination = holdPositions[i];

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, officer, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, officer, true);
            // Beyond 2.25 m an officer is sent walking again, unless stuck tracking shows it has
            // not moved. In that case its task is cleared and it just aims.
            if (officer.Position.DistanceTo(destination) > 2.25f)
            {
                if (ShouldRecoverStuckOfficer(officer))
                {
                    RecoverStuckOfficer(officer, player);
                }
                else
                {
                    ApproachOfficerToPositionWithWeaponDrawn(officer, player, destination);
                }
            }
            else
            {
                // An officer in place drops its stuck tracking, so a later move starts counting
                // from scratch.
                ClearOfficerMovementTracking(officer);
                officer.Task.AimAt(GetOfficerAimTarget(officer, player), 4000);
            }
        }
    }

    /// <summary>
    /// Fixed-length wait with the same refresh rhythm as the approach wait: 4 s aims every 2.5 s
    /// and controls disabled every 100 ms.
    /// </summary>
    private void WaitWithOfficerPressure(Ped player, List<Ped> pressureOfficers, int durationMs, Action disableControls)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(durationMs);
        DateTime nextPressureRefresh = DateTime.MinValue;
        while (DateTime.UtcNow < until)
        {
            if (DateTime.UtcNow >= nextPressureRefresh)
            {
                RefreshOfficerPressure(player, pressureOfficers, 4000);
                nextPressureRefresh = DateTime.UtcNow.AddMilliseconds(2500);
            }
            disableControls();
            Script.Wait(100);
        }
    }

    private void RefreshOfficerPressure(Ped player, IEnumerable<Ped> pressureOfficers, int durationMs)
    {
        // Event blocking and keep-task are reasserted before each aim, so the officers keep
        // ignoring non-temporary events between refreshes.
        foreach (Ped cop in pressureOfficers.Where(p => p?.Exists() == true && p.IsAlive))
        {
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, cop, true);
            cop.Task.AimAt(GetOfficerAimTarget(cop, player), durationMs);
        }
    }

    /// <summary>
    /// Clears tasks, turns off keep-task and event blocking, and re-enables weapon switching. The
    /// excepted officer keeps its current task so transport can still use it.
    /// </summary>
    private void ReleasePressureOfficers(Ped exceptOfficer = null)
    {
        foreach (Ped cop in _pressureOfficers.Where(p => p?.Exists() == true && p.IsAlive))
        {
            if (exceptOfficer != null && cop == exceptOfficer)
                continue;

            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, cop);
            Function.Call(Hash.SET_PED_KEEP_TASK, cop, false);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop, false);
            cop.CanSwitchWeapons = true;
            ClearOfficerMovementTracking(cop);
        }
    }

    private void EscortPressureOfficersTo(Vehicle vehicle, Ped exceptOfficer = null)
    {
        if (vehicle == null || !vehicle.Exists())
            return;

        int index = 0;
        // Slot numbers follow GetEscortOfficers order, so close cover takes slots 0 to 3 nearest
        // the vehicle first.
        foreach (Ped cop in GetEscortOfficers(exceptOfficer))
        {
            Vector3 destination = GetVehicleEscortPosition(vehicle, index++);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, cop, true);
            ApproachOfficerToPositionWithWeaponDrawn(cop, Game.Player.Character, destination);
        }
    }

    private static void ApproachPlayerWithWeaponDrawn(Ped cop, Ped player, float stopDistance)
    {
        Function.Call(
            Hash.TASK_GO_TO_ENTITY_WHILE_AIMING_AT_ENTITY,
            cop,
            player,
            player,
            1.15f,
            false,
            stopDistance,
            2.0f,
            true,
            false,
            0);
    }

    /// <summary>
    /// Walks the officer to a coordinate while it keeps aiming at the given ped; the remaining
    /// native arguments are fixed for every caller.
    /// </summary>
    private static void ApproachOfficerToPositionWithWeaponDrawn(Ped cop, Ped player, Vector3 destination)
    {
        Function.Call(
            Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY,
            cop,
            destination.X,
            destination.Y,
            destination.Z,
            player,
            1.15f,
            false,
            1.0f,
            0.0f,
            true,
            0,
            false,
            0,
            false);
    }

    /// <summary>
    /// Each officer's slot is its index within its role on an evenly divided ring for that role. At
    /// three stars, three close-cover officers sit 120 degrees apart at 4 m, perimeter cover sits
    /// at 7.25 m shifted 45 degrees, and primary sits at 3.25 m shifted 180 degrees.
    /// </summary>
    private List<Vector3> BuildRoleHoldPositions(Ped player, ArrestProfile profile, List<Ped> officers)
    {
        List<Vector3> holdPositions = new List<Vector3>();
        Dictionary<OfficerRole, int> roleIndexes = new Dictionary<OfficerRole, int>();
        Dictionary<OfficerRole, int> roleCounts = officers
            .GroupBy(GetOfficerRole)
            .ToDictionary(group => group.Key, group => group.Count());

        foreach (Ped officer in officers)
        {
            OfficerRole role = GetOfficerRole(officer);
            int index = roleIndexes.TryGetValue(role, out int currentIndex) ? currentIndex : 0;
            roleIndexes[role] = index + 1;

            // The fallback of 1 keeps the angle division defined for an officer whose role is
            // somehow missing from the counts.
            int roleCount = roleCounts.TryGetValue(role, out int count) ? count : 1;
            float radius = GetRoleRadius(profile, role);
            double angleOffset = GetRoleAngleOffset(role);
            Vector3 rawPosition = GetRawPerimeterPosition(player, radius, index, roleCount, angleOffset);
            Vector3 streetPosition = World.GetNextPositionOnStreet(rawPosition, true);
            // The street-snapped point is used only when IsGoodPerimeterPosition accepts it;
            // otherwise the raw ring point is kept.
            Vector3 candidate = IsGoodPerimeterPosition(player, streetPosition, rawPosition, holdPositions) ? streetPosition : rawPosition;

            // Earlier slots are already fixed, so only the new slot is pushed away from them.
            holdPositions.Add(SpreadFromNearbyPositions(candidate, player.Position, holdPositions));
        }

        return holdPositions;
    }

    private static List<Vector3> BuildPerimeterPositions(Ped player, float radius, int count)
    {
        List<Vector3> positions = new List<Vector3>();
        count = Math.Max(1, count);

        for (int i = 0; i < count; i++)
        {
            Vector3 rawPosition = GetRawPerimeterPosition(player, radius, i, count, 0);
            Vector3 streetPosition = World.GetNextPositionOnStreet(rawPosition, true);
            Vector3 candidate = IsGoodPerimeterPosition(player, streetPosition, rawPosition, positions) ? streetPosition : rawPosition;

            positions.Add(SpreadFromNearbyPositions(candidate, player.Position, positions));
        }

        return positions;
    }

    /// <summary>
    /// Angle is the full turn split by count, plus the player heading converted to radians, plus
    /// the role offset. For example, heading 90, count 4, index 1 and offset 0 give pi, which is an
    /// offset of (-radius, 0, 0). Height stays at the player's Z.
    /// </summary>
    private static Vector3 GetRawPerimeterPosition(Ped player, float radius, int index, int count, double angleOffset)
    {
        count = Math.Max(1, count);
        double angle = (Math.PI * 2) * index / count + (player.Heading * Math.PI / 180) + angleOffset;
        Vector3 offset = new Vector3((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius, 0f);
        return player.Position + offset;
    }

    private OfficerRole GetOfficerRole(Ped officer)
    {
        if (officer != null && _officerRoles.TryGetValue(officer.Handle, out OfficerRole role))
        {
            return role;
        }

        return OfficerRole.PerimeterCover;
    }

    /// <summary>
    /// At one star, primary uses max(2.8, 4.5) = 4.5 m, close cover 5 m and perimeter 8.25 m. At
    /// five stars: 2.8 m, 3.25 m and 6.5 m.
    /// </summary>
    private static float GetRoleRadius(ArrestProfile profile, OfficerRole role)
    {
        switch (role)
        {
            case OfficerRole.Primary:
                return Math.Max(2.8f, profile.ApproachDistance);
            case OfficerRole.CloseCover:
                return profile.PerimeterRadius;
            default:
                return profile.PerimeterRadius + 3.25f;
        }
    }

    /// <summary>
    /// Different offsets stagger the roles, so the first slot of each ring lands on a different
    /// bearing from the player.
    /// </summary>
    private static double GetRoleAngleOffset(OfficerRole role)
    {
        switch (role)
        {
            case OfficerRole.Primary:
                return Math.PI;
            case OfficerRole.CloseCover:
                return 0;
            default:
                return Math.PI / 4;
        }
    }

    private IEnumerable<Ped> GetEscortOfficers(Ped exceptOfficer)
    {
        // Close cover comes first, then perimeter, then Primary; within a role, officers nearer
        // the player come first.
        return _pressureOfficers
            .Where(p => p?.Exists() == true && p.IsAlive)
            .Where(p => exceptOfficer == null || p != exceptOfficer)
            .OrderBy(p => GetEscortPriority(GetOfficerRole(p)))
            .ThenBy(p => p.Position.DistanceTo(Game.Player.Character.Position));
    }

    private static int GetEscortPriority(OfficerRole role)
    {
        switch (role)
        {
            case OfficerRole.CloseCover:
                return 0;
            case OfficerRole.PerimeterCover:
                return 1;
            default:
                return 2;
        }
    }

    private int CountRole(OfficerRole role)
    {
        return _pressureOfficers.Count(p => p?.Exists() == true && GetOfficerRole(p) == role);
    }

    private static bool IsGoodPerimeterPosition(Ped player, Vector3 street, Vector3 raw, List<Vector3> existingPositions)
    {
        // A zero vector is taken as the street lookup having found nothing.
        if (street == Vector3.Zero)
            return false;

        // Reject if street snapped too far from requested perimeter.
        if (street.DistanceTo(raw) > 5.50f)
            return false;

        // Reject if too close to player.
        if (street.DistanceTo(player.Position) < 2.40f)
            return false;

        // Reject if too close to other officers.
        return existingPositions.All(position => position.DistanceTo(street) >= 2.10f);
    }

    /// <summary>
    /// Makes up to four 1.40 m pushes whenever an existing slot is within 2.10 m. The push goes
    /// outward from origin, or away from the blocker when the candidate sits on origin, or along +X
    /// as a last resort. After four pushes it returns the point even if it is still crowded.
    /// </summary>
    private static Vector3 SpreadFromNearbyPositions(Vector3 candidate, Vector3 origin, List<Vector3> existingPositions)
    {
        Vector3 adjusted = candidate;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            Vector3 blocker = existingPositions.FirstOrDefault(position => position.DistanceTo(adjusted) < 2.10f);
            if (blocker == Vector3.Zero)
                return adjusted;

            Vector3 push = adjusted - origin;
            if (push.Length() < 0.1f)
                push = adjusted - blocker;
            if (push.Length() < 0.1f)
                push = new Vector3(1, 0, 0);

            push.Normalize();
            adjusted += push * 1.40f;
        }

        return adjusted;
    }

    /// <summary>
    /// Progresses across calls: record a position, restart whenever the officer moves more than
    /// 0.45 m from it, otherwise start a stuck timer, and report stuck once 2.8 s have passed. An
    /// officer in recovery cooldown is never reported.
    /// </summary>
    private bool ShouldRecoverStuckOfficer(Ped cop)
    {
        int handle = cop.Handle;
        DateTime now = DateTime.UtcNow;
        if (_officerRecoveryCooldownUtc.TryGetValue(handle, out DateTime cooldown) && now < cooldown)
        {
            return false;
        }

        if (!_lastOfficerPositions.TryGetValue(handle, out Vector3 lastPosition))
        {
            _lastOfficerPositions[handle] = cop.Position;
            return false;
        }

        // Movement is measured from the recorded spot, not from the previous call, so a slow creep
        // adds up until it passes 0.45 m.
        if (cop.Position.DistanceTo(lastPosition) > 0.45f)
        {
            _lastOfficerPositions[handle] = cop.Position;
            _officerStuckSinceUtc.Remove(handle);
            return false;
        }

        if (!_officerStuckSinceUtc.TryGetValue(handle, out DateTime stuckSince))
        {
            _officerStuckSinceUtc[handle] = now;
            return false;
        }

        // Called every 2.2 s, a motionless officer is recorded on the first call and timed from
        // the second. The fourth call, 4.4 s after the timer started, is the first to report it
        // stuck.
        return (now - stuckSince).TotalSeconds >= 2.8;
    }

    /// <summary>
    /// Replaces a stalled walk with an aim in place, restarts tracking from the current spot, and
    /// blocks another recovery for 5 s.
    /// </summary>
    private void RecoverStuckOfficer(Ped cop, Ped player)
    {
        Function.Call(Hash.CLEAR_PED_TASKS, cop);
        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, cop, true);
        Function.Call(Hash.SET_PED_KEEP_TASK, cop, true);
        cop.Task.AimAt(GetOfficerAimTarget(cop, player), 4000);

        int handle = cop.Handle;
        _lastOfficerPositions[handle] = cop.Position;
        _officerStuckSinceUtc.Remove(handle);
        _officerRecoveryCooldownUtc[handle] = DateTime.UtcNow.AddSeconds(5);
    }

    private void ClearOfficerMovementTracking(Ped cop)
    {
        int handle = cop.Handle;
        _lastOfficerPositions.Remove(handle);
        _officerStuckSinceUtc.Remove(handle);
        _officerRecoveryCooldownUtc.Remove(handle);
    }

    /// <summary>
    /// Slots are laid out along the vehicle's own axes, with fixed spots for indexes 0 to 3. Higher
    /// indexes alternate sides further behind: index 4 is 7.0 m back and 4.2 m to the left, index 5
    /// is 7.35 m back and 4.2 m to the right.
    /// </summary>
    private static Vector3 GetVehicleEscortPosition(Vehicle vehicle, int index)
    {
        Vector3 forward = vehicle.ForwardVector;
        Vector3 right = vehicle.RightVector;
        Vector3 center = vehicle.Position;

        switch (index)
        {
            case 0:
                return center - forward * 4.3f - right * 3.0f;
            case 1:
                return center - forward * 5.0f + right * 2.8f;
            case 2:
                return center + forward * 1.5f - right * 3.2f;
            case 3:
                return center + forward * 1.3f + right * 3.2f;
            default:
                return center - forward * (5.6f + (index * 0.35f)) + right * (index % 2 == 0 ? -4.2f : 4.2f);
        }
    }

    private static void RequestAnimDict(string dict)
    {
        Function.Call(Hash.REQUEST_ANIM_DICT, dict);
        // Yields in 10 ms steps until the game reports the dictionary loaded.
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict))
        {
            Script.Wait(10);
        }
    }

    private double GetTimingScale()
    {
        // Gives a scale from 0.93 up to, but not including, 1.07.
        return 0.93 + (_random.NextDouble() * 0.14);
    }

    private static string GetInitialSurrenderLine(ArrestProfile profile)
    {
        return profile.WantedLevel >= 4 ? "Do not move. Stay on the ground." : "Keep your hands where we can see them.";
    }

    private static void ShowOfficerLine(string text)
    {
    }

    /// <summary>
    /// Per-star arrest settings: higher stars give tighter rings, a closer approach distance, a
    /// shorter approach timeout and shorter hands-up and kneel phases.
    /// </summary>
    private readonly struct ArrestProfile
    {
        public readonly int WantedLevel;
        public readonly float PerimeterRadius;
        public readonly float ApproachDistance;
        public readonly double ApproachTimeoutSeconds;
        public readonly int HandsUpMs;
        public readonly int KneelMs;

        private ArrestProfile(
            int wantedLevel,
            float perimeterRadius,
            float approachDistance,
            double approachTimeoutSeconds,
            int handsUpMs,
            int kneelMs)
        {
            WantedLevel = wantedLevel;
            PerimeterRadius = perimeterRadius;
            ApproachDistance = approachDistance;
            ApproachTimeoutSeconds = approachTimeoutSeconds;
            HandsUpMs = handsUpMs;
            KneelMs = kneelMs;
        }

        public static ArrestProfile FromWantedLevel(int wantedLevel)
        {
            // Levels of 0 or below behave as one star, and levels above 5 behave as five stars.
            int safeLevel = Math.Max(1, Math.Min(5, wantedLevel));
            switch (safeLevel)
            {
                case 1:
                    return new ArrestProfile(safeLevel, 5f, 4.5f, 4.0, 1800, 4200);
                case 2:
                    return new ArrestProfile(safeLevel, 4.5f, 4f, 3.25, 1600, 3800);
                case 3:
                    return new ArrestProfile(safeLevel, 4f, 3.25f, 2.50, 1400, 3300);
                case 4:
                    return new ArrestProfile(safeLevel, 3.5f, 2.75f, 1.75, 1200, 2800);
                default:
                    return new ArrestProfile(safeLevel, 3.25f, 2.5f, 1.25, 1000, 2300);
            }
        }

        /// <summary>
        /// Only the two phase durations are scaled, with floors of 750 ms and 1600 ms. For example,
        /// five stars with scale 0.93 gives 930 ms hands-up and 2139 ms kneel.
        /// </summary>
        public ArrestProfile WithTimingScale(double scale)
        {
            return new ArrestProfile(
                WantedLevel,
                PerimeterRadius,
                ApproachDistance,
                ApproachTimeoutSeconds,
                Math.Max(750, (int)(HandsUpMs * scale)),
                Math.Max(1600, (int)(KneelMs * scale)));
        }
    }
}
