/*
 * Links wanted-level handling to an optional external chase assembly through reflection. The
 * static constructor resolves three types by assembly-qualified name and caches their members
 * once. Every later getter or setter checks the availability flag and swallows reflection
 * failures, so without that assembly only the game-native calls in ApplyWantedLevel and
 * ClearWantedState have any effect. Those two methods are the composite entry points: each pushes
 * the same state natively and into the external static properties and the active chase object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GTA;
using GTA.Native;

/// <summary>
/// Reflection bridge into Better Chases +. Every BC+ call is a silent
/// no-op when _bcPlusAvailable is false, so SAS is always safe to run alone.
/// Uses reflection instead of ProjectReference so SAS builds even when BC+
/// isn't present.
/// </summary>
public static class BCPlusIntegration
{
    /// <summary>
    /// Set only when all three types resolve. Individual members can still be null, which is why
    /// each use goes through a null-conditional call.
    /// </summary>
    private static bool _bcPlusAvailable = false;
    private static Type _helpersType = null;
    private static Type _betterChasesType = null;
    private static Type _arrestWarrantsType = null;
    private static Type _chaseType = null;

    private static PropertyInfo _wantedLevelProp = null;
    private static PropertyInfo _maxWantedLevelProp = null;
    private static FieldInfo _activeChaseField = null;
    private static FieldInfo _warrantsField = null;
    private static FieldInfo _deadlyForceField = null;
    private static FieldInfo _pitAuthorizedField = null;
    private static FieldInfo _crimesField = null;
    private static MethodInfo _clearWarrantsMethod = null;

    static BCPlusIntegration()
    {
        try
        {
            _helpersType = Type.GetType("BetterChasesPlus.Helpers, Better Chases+");
            _betterChasesType = Type.GetType("BetterChasesPlus.BetterChases, Better Chases+");
            _arrestWarrantsType = Type.GetType("BetterChasesPlus.ArrestWarrants, Better Chases+");

            _bcPlusAvailable =
                _helpersType != null &&
                _betterChasesType != null &&
                _arrestWarrantsType != null;

            if (_bcPlusAvailable)
            {
                _wantedLevelProp = _helpersType.GetProperty("WantedLevel");
                _maxWantedLevelProp = _helpersType.GetProperty("MaxWantedLevel");
                _activeChaseField = _betterChasesType.GetField("ActiveChase");
                // The chase type is taken from the field's declared type. The per-chase fields and
                // ResetChase's constructor therefore come from that type, and none of them resolve
                // if the field is missing.
                _chaseType = _activeChaseField?.FieldType;

                if (_chaseType != null)
                {
                    _deadlyForceField = _chaseType.GetField("DeadlyForce");
                    _pitAuthorizedField = _chaseType.GetField("PITAuthorized");
                    _crimesField = _chaseType.GetField("Crimes");
                }

                _warrantsField = _arrestWarrantsType.GetField("Warrants");
                _clearWarrantsMethod = _arrestWarrantsType.GetMethod("ClearWarrants");
            }
        }
        catch
        {
            // Any exception during lookup turns the whole bridge off, even if some members had
            // already been cached.
            _bcPlusAvailable = false;
        }
    }

    public static bool IsAvailable => _bcPlusAvailable;

    /// <summary>
    /// Returns the current chase object itself, or null when the bridge is off or no chase is set.
    /// </summary>
    public static object ActiveChaseToken => _bcPlusAvailable ? GetActiveChase() : null;

    public static void SetWantedLevel(int level)
    {
        if (!_bcPlusAvailable) return;
        try { _wantedLevelProp?.SetValue(null, level); }
        catch { }
    }

    /// <summary>
    /// Clamps the level to the maximum, applies both natively and in BC+,
    /// then sets BC+'s deadly force flag.
    /// </summary>
    public static void ApplyWantedLevel(int level, int maxWantedLevel = 5, bool deadlyForce = true)
    {
        // Clamping examples: level 7 with max 5 gives 5. Max 0 becomes 1 first, so a level of 3
        // then becomes 1. Level -2 becomes 0.
        maxWantedLevel = Math.Max(1, maxWantedLevel);
        level = Math.Max(0, Math.Min(maxWantedLevel, level));

        // These native calls run whether or not the bridge is available.
        Function.Call(Hash.SET_MAX_WANTED_LEVEL, maxWantedLevel);
        Function.Call(Hash.SET_PLAYER_WANTED_LEVEL, Game.Player, level, false);
        Function.Call(Hash.SET_PLAYER_WANTED_LEVEL_NOW, Game.Player, false);
        if (level <= 0) Function.Call(Hash.CLEAR_PLAYER_WANTED_LEVEL, Game.Player);

        SetMaxWantedLevel(maxWantedLevel);
        SetWantedLevel(level);
        SetDeadlyForce(deadlyForce);
    }

    /// <summary>
    /// Clears the wanted level natively and in BC+, optionally clearing
    /// warrants and resetting the active chase, and turns deadly force off.
    /// </summary>
    public static void ClearWantedState(int maxWantedLevel = 5, bool resetChase = true, bool clearWarrants = true)
    {
        // Unlike ApplyWantedLevel, maxWantedLevel is not clamped here, so 0 reaches both the
        // native cap and the external property.
        Game.Player.WantedLevel = 0;
        Function.Call(Hash.CLEAR_PLAYER_WANTED_LEVEL, Game.Player);
        Function.Call(Hash.SET_MAX_WANTED_LEVEL, maxWantedLevel);

        if (clearWarrants) ClearWarrants();
        // Warrants are cleared and the chase replaced before the levels and deadly force are
        // written. When resetChase is true, the deadly-force flag therefore lands on the new chase
        // object.
        if (resetChase) ResetChase();

        SetWantedLevel(0);
        SetMaxWantedLevel(maxWantedLevel);
        SetDeadlyForce(false);
    }

    /// <summary>
    /// Passes 0 as the maximum, so the native cap is zero until a later call raises it.
    /// </summary>
    public static void SuppressWantedForCustody() => ClearWantedState(0, true, true);

    public static void SetMaxWantedLevel(int level)
    {
        if (!_bcPlusAvailable) return;
        try { _maxWantedLevelProp?.SetValue(null, level); }
        catch { }
    }

    /// <summary>
    /// Reads the static field; the result is null when the field didn't resolve, holds null, or
    /// reading it throws.
    /// </summary>
    private static object GetActiveChase()
    {
        try { return _activeChaseField?.GetValue(null); }
        catch { return null; }
    }

    public static void SetDeadlyForce(bool deadly)
    {
        if (!_bcPlusAvailable) return;
        try
        {
            object chase = GetActiveChase();
            // With no active chase, the flag is silently left unset.
            if (chase != null) _deadlyForceField?.SetValue(chase, deadly);
        }
        catch { }
    }

    public static void SetPitAuthorized(bool authorized)
    {
        if (!_bcPlusAvailable) return;
        try
        {
            object chase = GetActiveChase();
            if (chase != null) _pitAuthorizedField?.SetValue(chase, authorized);
        }
        catch { }
    }

    public static bool HasActiveWarrant()
    {
        if (!_bcPlusAvailable) return false;
        try
        {
            object warrants = _warrantsField?.GetValue(null);
            // Only a collection type can report a count here; any other value, or null, counts as
            // no warrant.
            if (warrants is ICollection collection)
                return collection.Count > 0;
        }
        catch { }
        return false;
    }

    public static List<string> GetActiveCrimeFlags()
    {
        List<string> flags = new List<string>();
        if (!_bcPlusAvailable) return flags;

        try
        {
            object chase = GetActiveChase();
            if (chase == null) return flags;

            object crimes = _crimesField?.GetValue(chase);
            if (crimes == null) return flags;

            // Each public boolean field of the crimes object that is true adds its field name, so
            // two true flags yield a two-item list. Non-boolean fields are ignored.
            FieldInfo[] fields = crimes.GetType().GetFields();
            foreach (FieldInfo field in fields)
            {
                if (field.FieldType == typeof(bool))
                {
                    object value = field.GetValue(crimes);
                    bool isTrue = value is bool b && b;
                    if (isTrue) flags.Add(field.Name);
                }
            }
        }
        catch { }

        // Names gathered before an exception are still returned.
        return flags;
    }

    public static void ClearWarrants()
    {
        if (!_bcPlusAvailable) return;
        try { _clearWarrantsMethod?.Invoke(null, null); }
        catch { }
    }

    /// <summary>
    /// Replaces BC+'s active chase with a freshly constructed Chase instance.
    /// </summary>
    public static void ResetChase()
    {
        if (!_bcPlusAvailable || _chaseType == null) return;
        // Needs a parameterless constructor on the chase type. If construction fails, the
        // exception is swallowed and the old chase stays.
        try { _activeChaseField?.SetValue(null, Activator.CreateInstance(_chaseType)); }
        catch { }
    }
}
