/*
 * Keeps a short list of the player's nearby group members and moves them through surrender poses
 * alongside the player. Gather fills the list once and puts each member in a looping hands-up
 * animation, and Maintain re-applies that pose and keeps them disarmed. BeginDetain and BeginKneel
 * switch them to the arrest animations. BeginCustody and MaintainCustody pull them out of vehicles
 * and the group and hold them standing and unarmed. Release, Reset and Dismiss undo the task and
 * invulnerability changes and empty the list, and Dismiss also deletes the peds.
 */
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

/// <summary>
/// Grabs up to 4 nearby player's-group members and puts them in a surrender
/// animation — hands up at first, then kneeling once the player kneels, then
/// held still and disarmed for custody.
/// Gathered once on surrender, restored on release or reset.
/// </summary>
public class CompanionSurrenderSystem
{
    public static CompanionSurrenderSystem Instance { get; } = new CompanionSurrenderSystem();

    /// <summary>
    /// Filters out dead or despawned entries on read. Count below still includes them until a
    /// pruning call runs.
    /// </summary>
    public IEnumerable<Ped> Companions =>
        _companions.Where(p => p?.Exists() == true && p.IsAlive);

    public int Count => _companions.Count;

    private readonly List<Ped> _companions = new List<Ped>();

    private CompanionSurrenderSystem() { }

    public void Gather()
    {
        _companions.Clear();

        Ped player = Game.Player.Character;
        // The group index is compared for each companion below, because IsInGroup alone only says
        // a ped is in some group.
        int playerGroup = Function.Call<int>(Hash.GET_PED_GROUP_INDEX, player);

        // Take(4) applies before the group-index check. The four nearest grouped peds within 30
        // units are chosen first, and any in another group are then dropped, which can leave fewer
        // than four.
        Ped[] nearby = World.GetNearbyPeds(player, 30f)
            .Where(p => p?.Exists() == true && p.IsHuman && p.IsAlive
                        && p != player && p.IsInGroup)
            .OrderBy(p => p.Position.DistanceTo(player.Position))
            .Take(4)
            .ToArray();

        foreach (Ped companion in nearby)
        {
            if (Function.Call<int>(Hash.GET_PED_GROUP_INDEX, companion) != playerGroup)
                continue;

            _companions.Add(companion);
            PutInHandsUp(companion);
        }
    }

    public void Maintain()
    {
        // Pruning first keeps deleted or dead peds out of the native calls in the loop.
        _companions.RemoveAll(p => p?.Exists() != true || !p.IsAlive);

        foreach (Ped comp in _companions)
        {
            if (comp.Weapons.Current.Hash != WeaponHash.Unarmed)
                DisarmPed(comp);

            // Replays the pose only when the dictionary is already loaded, so this repeated path
            // never blocks waiting for it.
            if (!IsHandsUp(comp) &&
                Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "missminuteman_1ig_2"))
            {
                Function.Call(Hash.TASK_PLAY_ANIM, comp, "missminuteman_1ig_2", "handsup_base",
                    8f, -8f, -1, 1, 0, false, false, false);
            }

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, comp, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, comp, true);
        }
    }

    public void BeginDetain()
    {
        _companions.RemoveAll(p => p?.Exists() != true || !p.IsAlive);
        if (_companions.Count == 0) return;

        // Blocks the calling script until the dictionary is loaded, checking every 10 ms.
        RequestAnimDict("random@arrests");

        foreach (Ped comp in _companions)
        {
            // Clearing first drops the hands-up task before the arrest animation is started.
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, comp);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, comp, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, comp, true);
            DisarmPed(comp);
            SetCannotPickupWeapons(comp, true);

            Function.Call(Hash.TASK_PLAY_ANIM, comp, "random@arrests", "idle_2_hands_up",
                8f, -8f, -1, 2, 0, false, false, false);
        }
    }

    public void BeginKneel()
    {
        _companions.RemoveAll(p => p?.Exists() != true || !p.IsAlive);
        if (_companions.Count == 0) return;

        RequestAnimDict("random@arrests");

        foreach (Ped comp in _companions)
        {
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, comp);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, comp, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, comp, true);

            Function.Call(Hash.TASK_PLAY_ANIM, comp, "random@arrests", "kneeling_arrest_idle",
                1.5f, -8f, -1, 1, 0, false, false, false);
        }
    }

    public void BeginCustody()
    {
        // If no surrender gathered companions first, gathering here briefly puts the peds in
        // hands-up before custody setup replaces it.
        if (_companions.Count == 0)
            Gather();

        _companions.RemoveAll(p => p?.Exists() != true || !p.IsAlive);

        foreach (Ped comp in _companions)
            SetupForCustody(comp);
    }

    public void MaintainCustody()
    {
        _companions.RemoveAll(p => p?.Exists() != true || !p.IsAlive);

        foreach (Ped comp in _companions)
        {
            // A companion found in a vehicle gets the full setup again, which warps it out and
            // clears its tasks.
            if (comp.IsInVehicle())
            {
                SetupForCustody(comp);
                continue;
            }

            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, comp, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, comp, true);
            Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, comp, false);
            SetCannotPickupWeapons(comp, true);
        }
    }

    /// <summary>
    /// Restoring doesn't put companions back in the player's group after SetupForCustody removed
    /// them.
    /// </summary>
    public void Release()
    {
        foreach (Ped comp in _companions)
            RestorePed(comp);

        _companions.Clear();
    }

    public void Dismiss()
    {
        foreach (Ped comp in _companions)
        {
            if (comp?.Exists() != true) continue;
            RestorePed(comp);
            if (comp.IsInGroup) comp.LeaveGroup();
            // Unlike Release, the peds are deleted after restoring, not just freed.
            comp.MarkAsNoLongerNeeded();
            comp.Delete();
        }

        _companions.Clear();
    }

    /// <summary>
    /// Does the same as Release: restores each ped, then empties the list.
    /// </summary>
    public void Reset()
    {
        foreach (Ped comp in _companions)
            RestorePed(comp);

        _companions.Clear();
    }

    private static void PutInHandsUp(Ped comp)
    {
        if (comp?.Exists() != true || !comp.IsAlive) return;

        // Warping out removes the ped from the vehicle without an exit animation, before its tasks
        // are cleared.
        if (comp.IsInVehicle())
            comp.Task.LeaveVehicle(LeaveVehicleFlags.WarpOut);

        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, comp);
        Function.Call(Hash.CLEAR_PED_SECONDARY_TASK, comp);
        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, comp, true);
        Function.Call(Hash.SET_PED_KEEP_TASK, comp, true);
        Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, comp, 0, false);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, comp, 17, false);

        // Invulnerability set here and in SetupForCustody is undone only by RestorePed.
        comp.IsInvincible = true;
        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, comp, false);

        RequestAnimDict("missminuteman_1ig_2");
        Function.Call(Hash.TASK_PLAY_ANIM, comp, "missminuteman_1ig_2", "handsup_base",
            8f, -8f, -1, 1, 0, false, false, false);
    }

    private static bool IsHandsUp(Ped p)
        => Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, p, "missminuteman_1ig_2",
            "handsup_base", 3);

    private static void SetupForCustody(Ped comp)
    {
        if (comp?.Exists() != true || !comp.IsAlive) return;

        if (comp.IsInVehicle())
            comp.Task.LeaveVehicle(LeaveVehicleFlags.WarpOut);

        if (comp.IsInGroup)
        {
            Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, comp, false);
            comp.LeaveGroup();
        }

        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, comp);
        Function.Call(Hash.CLEAR_PED_SECONDARY_TASK, comp);
        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, comp, true);
        Function.Call(Hash.SET_PED_KEEP_TASK, comp, true);
        // A duration of -1 keeps the stand-still task running with no time limit.
        Function.Call(Hash.TASK_STAND_STILL, comp, -1);

        comp.IsInvincible = true;
        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, comp, false);

        DisarmPed(comp);
        SetCannotPickupWeapons(comp, true);
    }

    /// <summary>
    /// Reverses the task-keeping, event-blocking, invulnerability and weapon restrictions; a ped
    /// that no longer exists is skipped.
    /// </summary>
    private static void RestorePed(Ped comp)
    {
        if (comp?.Exists() != true) return;

        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, comp);
        Function.Call(Hash.CLEAR_PED_SECONDARY_TASK, comp);
        Function.Call(Hash.SET_PED_KEEP_TASK, comp, false);
        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, comp, false);

        comp.IsInvincible = false;
        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, comp, true);
        SetCannotPickupWeapons(comp, false);
    }

    private static void DisarmPed(Ped p)
    {
        if (p.Weapons.Current.Hash == WeaponHash.Unarmed) return;
        // The current weapon is dropped as a pickup first and then removed, so it ends up on the
        // ground rather than simply vanishing.
        Function.Call(Hash.SET_PED_DROPS_INVENTORY_WEAPON, p, (uint)p.Weapons.Current.Hash, 0.4f, 0.7f, -0.1f, -1);
        Function.Call(Hash.REMOVE_WEAPON_FROM_PED, p, (uint)p.Weapons.Current.Hash, true);
        p.Weapons.Select(WeaponHash.Unarmed, true);
    }

    private static void SetCannotPickupWeapons(Ped ped, bool toggle)
        => Function.Call(Hash.SET_PED_CONFIG_FLAG, ped, 172, toggle);

    private static void RequestAnimDict(string d)
    {
        // Requests the dictionary and waits in 10 ms steps until it is loaded; the calling script
        // is blocked for that whole time.
        Function.Call(Hash.REQUEST_ANIM_DICT, d);
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, d)) Script.Wait(10);
    }
}
