using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

/// <summary>
/// Saves/restores player weapons.
/// </summary>
internal static class PlayerInventoryManager
{
    private struct SavedWeapon
    {
        public WeaponHash Hash;
        public int        Ammo;
    }
    private static readonly List<SavedWeapon> _savedWeapons = new List<SavedWeapon>();
    private static WeaponHash _selectedWeapon = WeaponHash.Unarmed;

    /// <summary>
    /// Pass overwriteEmpty as true to replace an earlier save even when the ped holds no weapons,
    /// so the old loadout is not restored later. Pass strip as true to take the weapons off the ped
    /// once they are saved.
    /// </summary>
    public static void SaveCurrentWeapons(Ped ped, bool overwriteEmpty = false, bool strip = false)
    {
        if (ped == null || !ped.Exists()) return;

        var list = new List<SavedWeapon>();
        // Read before the scan, so the selection is kept as it was when the save was taken.
        var current = ped.Weapons.Current.Hash;

        // Checks every WeaponHash enum value one by one. Hashes missing from the enum are never
        // saved.
        foreach (WeaponHash hash in Enum.GetValues(typeof(WeaponHash)))
        {
            if (hash == WeaponHash.Unarmed) continue;
            if (!Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped, (uint)hash, false)) continue;

            var ammo = Function.Call<int>(Hash.GET_AMMO_IN_PED_WEAPON, ped, (uint)hash);
            list.Add(new SavedWeapon { Hash = hash, Ammo = ammo });
        }

        // By default an empty scan leaves the previous save in place rather than wiping it.
        if (list.Count == 0 && !overwriteEmpty) return;

        // The list is replaced only after the scan has finished, so a return above leaves the
        // earlier save untouched.
        _savedWeapons.Clear();
        _savedWeapons.AddRange(list);
        _selectedWeapon = current;
        if (strip) ped.Weapons.RemoveAll();
    }

    public static void RestoreSavedWeapons(Ped ped)
    {
        if (ped == null || !ped.Exists()) return;

        foreach (var w in _savedWeapons)
        {
            if (w.Hash == WeaponHash.Unarmed) continue;
            // Negative ammo is clamped to zero before the weapon is given back.
            ped.Weapons.Give(w.Hash, Math.Max(0, w.Ammo), false, true);
        }

        // Re-select the weapon only if the give actually put it on the ped. Unarmed is never
        // selected explicitly.
        if (_selectedWeapon != WeaponHash.Unarmed &&
            Function.Call<bool>(Hash.HAS_PED_GOT_WEAPON, ped, (uint)_selectedWeapon, false))
        {
            ped.Weapons.Select(_selectedWeapon, true);
        }
    }
}
